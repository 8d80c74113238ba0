namespace Jalsanix
{
    // SCI0 keyboard codes, as Interpreter's key map sends them in an event's message: plain
    // characters are their own code, other keys are a BIOS scan code in the high byte. The three
    // enums below are one table under the names their callers use.

    /// <summary>
    /// Keys the menu bar (MenuSelect) compares.
    /// </summary>
    internal enum SCIKey : ushort
    {
        Tab = 0x09,
        Enter = 0x0d,
        Esc = 0x1b,
        Upward = 0x4800,
        Left = 0x4b00,
        Right = 0x4d00,
        Downward = 0x5000,
    }

    /// <summary>
    /// Keys the edit control compares.
    /// </summary>
    internal enum SCIEditControlKeyCode : ushort
    {
        Backspace = 0x08,
        Tab = 0x09,
        F5 = 0x3f00,
        Home = 0x4700,
        Up = 0x4800,
        Left = 0x4b00,
        Right = 0x4d00,
        End = 0x4f00,
        Down = 0x5000,
        Delete = 0x5300,
    }

    /// <summary>
    /// Keys the autocomplete compares (they are key codes, not event types).
    /// </summary>
    internal enum SCIEventType : ushort
    {
        Tab = 0x09,
        Return = 0x0d,
    }
}
