/*
 * Builds a 256-entry lookup table once, before the class is first used, and Compute folds each
 * input byte through it with one lookup.
 */
namespace Jalsanix
{
    /// <summary>
    /// Standard CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320, initial value and final xor
    /// 0xFFFFFFFF), so "123456789" gives 0xCBF43926.
    /// </summary>
    static class Crc32
    {
        private static readonly uint[] table = CreateTable();

        private static uint[] CreateTable()
        {
            uint[] result = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    // Eight steps process one byte: each low bit shifted out xors in the reflected
                    // polynomial.
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                result[i] = c;
            }
            return result;
        }

        public static uint Compute(byte[] data)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in data)
            {
                crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            // An empty array returns 0, since 0xFFFFFFFF xored with 0xFFFFFFFF cancels.
            return crc ^ 0xFFFFFFFFu;
        }
    }
}
