/*
 * Generates pseudo-random numbers from a 624-word state in the MT19937 layout. Reset seeds it,
 * ExtractNumber tempers one word at a time and regenerates the whole table whenever index wraps to
 * 0, and Next and NextSingle scale the result. Serialize and Deserialize save and restore the
 * index and table so the sequence can continue exactly.
 */
namespace Jalsanix
{
	/// <summary>
	/// Seedable Mersenne Twister style random number generator whose state can be saved.
	/// </summary>
	public class Mersenne
	{
		private int index;
		private const byte Version = 0;
		private uint[] mt = new uint[624];

		public Mersenne(uint seed)
		{
			Reset(seed);
		}

		public void Reset(uint seed)
		{
			mt[0] = seed;
			for (int i = 1; i < 624; i++)
			{
				mt[i] = (uint)(1812433253u * (mt[i - 1] ^ (mt[i - 1] >> 30)) + i);
			}
			// Index 0 makes the first ExtractNumber regenerate the table before reading it.
			index = 0;
		}

		public void Serialize(System.IO.BinaryWriter writer)
		{
			writer.Write(Version);
			writer.Write(index);
			for (int i = 0; i < mt.Length; i++)
			{
				writer.Write(mt[i]);
			}
		}

		public void Deserialize(System.IO.BinaryReader reader)
		{
			reader.ReadByte(); // version
			// The version byte is read but ignored; the fields follow in the order Serialize
			// writes them.
			index = reader.ReadInt32();
			for (int i = 0; i < mt.Length; i++)
			{
				mt[i] = reader.ReadUInt32();
			}
		}

		public uint ExtractNumber()
		{
			if (index == 0)
			{
				GenerateNumbers();
			}

			uint y = mt[index];
			y ^= y >> 11;
			y ^= (y << 7) & 0x9D2C5680u;
			y ^= (y << 15) & 0xEFC60000u;
			y ^= y >> 18;

			// Wrapping to 0 triggers the next regeneration.
			index = (index + 1) % 624;
			return y;
		}

		public float NextSingle()
		{
			return ExtractNumber() / (float)uint.MaxValue;
		}

		public int Next(int first, int last)
		{
			int range = last - first;
			// The result falls in first up to, but not including, last; for example, Next(1, 7)
			// yields 1 to 6.
			int value = (int)(ExtractNumber() % range);
			return value + first;
		}

		public void GenerateNumbers()
		{
			for (int i = 0; i < 624; i++)
			{
				uint y = (0x80000000u & mt[i]) + (0x7FFFFFFFu & mt[(i + 1) % 624]);
				mt[i] = mt[(i + 397) % 624] ^ (y >> 1);
				if ((y % 2u) != 0u)
				{
					mt[i] = mt[i] ^ 0x9908B0DFu;
				}
			}
		}
	}
}
