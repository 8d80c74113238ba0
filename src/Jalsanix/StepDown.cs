namespace Jalsanix
{
    /// <summary>
    /// 256-entry colour maps for the channelMask darken and lighten operations (Accessor.adjustExisting).
    /// A visual byte holds two dithered EGA colours, one per nibble, so each map moves both nibbles
    /// one or two steps along the EGA brightness ladder: white, light grey, dark grey, black, and
    /// each bright colour to its dark one, then to black.
    /// </summary>
    static class StepDown
    {
        // One step darker and one step lighter for each of the 16 EGA colours.
        static readonly byte[] darker = { 0, 0, 0, 0, 0, 0, 0, 8, 0, 1, 2, 3, 4, 5, 6, 7 };
        static readonly byte[] lighter = { 8, 9, 10, 11, 12, 13, 14, 15, 7, 15, 15, 15, 15, 15, 15, 15 };

        public static readonly byte[] stepDownMinusMinus = Build(darker, 2);
        public static readonly byte[] stepDownMinus = Build(darker, 1);
        public static readonly byte[] stepDownPlus = Build(lighter, 1);
        public static readonly byte[] stepDownPlusPlus = Build(lighter, 2);

        static byte[] Build(byte[] step, int steps)
        {
            byte[] map = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                int low = i & 0xF;
                int high = i >> 4;
                for (int s = 0; s < steps; s++)
                {
                    low = step[low];
                    high = step[high];
                }
                map[i] = (byte)((high << 4) | low);
            }
            return map;
        }
    }
}
