/*
 * Codes for menu settings; each value is a distinct code, not a bit flag.
 */
namespace Jalsanix
{
    internal enum SetMenuOptions
    {
        NoSaid = 32,
        Said = 109,
        Text = 110,
        ShortcutKey = 111,
        Enable = 112,
        Tag = 113,
        Option133 = 133,
    }
}
