/// <summary>
/// Said match outcomes; None, Full and Partial take codes at the top of the 16-bit range.
/// </summary>
internal enum SaidMatch
{
    Invalid = 0x0000,
    Something = 0x0001,
    None = 0xfffe,
    Full = 0xffff,
    Partial = 0xfffd
}
