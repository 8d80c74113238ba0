namespace Jalsanix
{
    // SCI0 keyboard codes, as Interpreter's key map sends them in an event's message: plain
    // characters are their own code, other keys are a BIOS scan code in the high byte. The three
    // enums below name SCIHelper's key constants as their callers use them.

    /// <summary>
    /// Keys the menu bar (MenuSelect) compares.
    /// </summary>
    internal enum SCIKey : ushort
    {
        Tab = SCIHelper.KeyTab,
        Enter = SCIHelper.KeyReturn,
        Esc = SCIHelper.KeyEscape,
        Upward = SCIHelper.KeyUp,
        Left = SCIHelper.KeyLeft,
        Right = SCIHelper.KeyRight,
        Downward = SCIHelper.KeyDown,
    }

    /// <summary>
    /// Keys the edit control compares.
    /// </summary>
    internal enum SCIEditControlKeyCode : ushort
    {
        Backspace = SCIHelper.KeyBackspace,
        Tab = SCIHelper.KeyTab,
        F5 = 0x3f00,
        Home = SCIHelper.KeyHome,
        Up = SCIHelper.KeyUp,
        Left = SCIHelper.KeyLeft,
        Right = SCIHelper.KeyRight,
        End = SCIHelper.KeyEnd,
        Down = SCIHelper.KeyDown,
        Delete = SCIHelper.KeyDelete,
    }

    /// <summary>
    /// Keys the autocomplete compares (they are key codes, not event types).
    /// </summary>
    internal enum SCIEventType : ushort
    {
        Tab = SCIHelper.KeyTab,
        Return = SCIHelper.KeyReturn,
    }
}
