namespace Jalsanix
{
    /// <summary>
    /// Section types in a script resource; 0 means no section.
    /// </summary>
    internal enum ScriptObject
    {
        None = 0,

        Object = 1,

        Code = 2,

        SynonymList = 3,
        Saids = 4,

        Strings = 5,

        Class = 6,

        Exports = 7,

        RelocationTable = 8,

        PreloadText = 9,

        LocalVariables = 10,
    }

    internal enum SoundState
    {
        Stopped,
        Initialized,
        Paused,
        Playing,
    }

    /// <summary>
    /// Status byte values with the channel number in the low nibble; data bytes stay under 128.
    /// </summary>
    internal enum SoundCommand
    {
        NoteOff = 0x80,
        // Param1) "Key" (note)    0 <= x < 128 
        // Param2) "Velocity"      0 <= x < 128 (min key pressure)

        NoteOn = 0x90,
        // Param1) "Key" (note)    0 <= x < 128 
        // Param2) "Velocity"      0 == off 1-127 == min-max

        KeyPressure = 0xa0,
        // Param1) "Key"      0 <= x < 128
        // Param2) "Pressure" 0 <= x < 128

        Control = 0xb0,
        // Param1) "Controller"      0 <= x < 128
        // Param2) "Programm Number" 0 <= x < 128

        // Channel voice messages: 1 Parameter

        ProgramChange = 0xc0,
        // Param1) "Programm Number" 0 <= x < 128

        Pressure = 0xd0,
        // Param1) "Pressure" 0 <= x < 128 (max key pressure)

        // Channel voice messages: 2 Parameters

        PitchWheel = 0xe0,
        // Param1) "lsb" 0 <= x < 128
        // Param2) "msb" 0 <= x < 128

        // channel mode messages

        Special = 0xf0
    }
}
