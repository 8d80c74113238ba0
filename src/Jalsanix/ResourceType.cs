/*
 * Resource kind codes, with Max equal to the count of the ten kinds and Invalid set to -1, plus
 * version tags where SCI1 is another name for One.
 */
namespace Jalsanix
{
    internal enum ResourceType
    {
        View = 0,
        Pic = 1,
        Script = 2,
        Text = 3,
        Sound = 4,
        Memory = 5,
        Vocab = 6,
        Font = 7,
        Cursor = 8,
        Patch = 9,
        Max = 10,
        Invalid = -1,
    }

    internal enum SCIVersion
    {
        Zero,
        One,
        SCI1 = One
    }
}
