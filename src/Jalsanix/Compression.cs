using	Jalsanix;


namespace Jalsanix {
/// <summary>
/// All decoder state for decrypt3 lives in static fields, so two decompressions must not run at
/// once.
/// </summary>
class Compression {
	private static ushort numbits	= 0, bitstring = 0, lastbits = 0;
	private static ushort decryptstart;
	private static uint tmp = 0;	// bit position of gbits in the source
	private static short curtoken, endtoken;

	// LZW stacknode
	private struct tokenlist	{
		public byte data;
		public short next;
 	}
	// Actual Static Variables
	private static tokenlist[] tokens = new tokenlist[4100];
	private static byte[] stak = new byte[4100+16];
	private static sbyte lastchar = 0;
	private static short stakptr = 0;
	private static short token = 0;

    private static int SCI_ERROR_DECOMPRESSION_OVERFLOW = -1;

	// Internal LZW functions

	static uint gbits(int numbits, byte[] data, int dataIndex, int dlen)	{
		int off;
		uint retVal = 0;
		int i;

		if (numbits == 0) {
			tmp = 0;
			return 0;
		}

		off = (int)(tmp >> 3);

		retVal = 0;
        for (i = (numbits >> 3) + 1; i >= 0; i--)
        {
            if (i + off < dlen)
                retVal |= (((uint)data[dataIndex + off + i])<<(8 * (2 - i)));
        }


		i = 24 - ((int) tmp & 7) - numbits;
		retVal >>= i;
		retVal &= uint.MaxValue >> (32 - numbits);

		tmp += (uint)numbits;
		return retVal;
	}

	private static void decryptinit3()	{
		lastbits = bitstring = 0;		// initialise to 0
		stakptr = 0; lastchar = 0;
		numbits = 9;
		tmp = 0;
		// Codes 0x100 (reset) and 0x101 (end) are reserved, so new entries start at 0x102; 9-bit
		// codes end at 0x1FF.
		curtoken = 0x102; endtoken = 0x1ff;		// 16-bit signed
		decryptstart = 0;

		for (int i = 0; i < 4100; i++)	{
			tokens[i].next = 0;
			tokens[i].data = 0;
		}
	}

	private static int decryptComp3Helper(byte[] dest, byte[] src, int length, int complength, ref short token)	{
		int desIndex = 0;
		int srcIndex = 0;
		while (length >= 0) {
			switch (decryptstart)	{
			case 0:
				goto case 1;
			case 1:
				bitstring = (ushort)gbits(numbits, src, srcIndex, complength);
				
				if (bitstring == 0x101) {	
					decryptstart = 4;	
					return 0;
				}

				if (decryptstart == 0) {
					decryptstart = 1;
					lastbits = bitstring;
					lastchar = (sbyte)(bitstring & 255);
					dest[desIndex++] = (byte)lastchar;
					if ((--length) == 0)	{
						return 0;
					}
					break;
				} else if (bitstring == 0x100) {
					numbits = 9;
					endtoken = 0x1ff;
					curtoken = 0x102;
					decryptstart = 0;
				} else {
					token = (short)bitstring;
					// A code not yet defined decodes as the previous string followed by that
					// string's first byte.
					if (token >= curtoken) {
						token = (short)lastbits;
						stak[stakptr] = (byte)lastchar;
						stakptr++;
					}
					
					// The chain yields bytes last-first; case 2 pops the stack to restore order.
					// The 0x1004 bound keeps indexes inside tokens.
					while (token > 0xff && token < 0x1004) {
						stak[stakptr] = tokens[token].data;
						stakptr++;
						token = tokens[token].next;
					}
					stak[stakptr] = (byte)(token & 255);
					stakptr++;
					lastchar = (sbyte)(token & 255);					
					goto case 2;
				}
				break;
			case 2:
				while (stakptr > 0)	{
					dest[desIndex++] = stak[--stakptr];
					length--;
					if (length == 0) {
						decryptstart = 2;
						return 0;
					}
				}
				decryptstart = 1;
				if (curtoken <= endtoken) {
					tokens[curtoken].data = (byte)lastchar;
					tokens[curtoken].next = (short)lastbits;
					curtoken++;
					
					// Width grows when the table reaches endtoken, up to 12 bits: 0x1FF, 0x3FF,
					// 0x7FF, 0xFFF.
					if (curtoken == endtoken && numbits != 12) { 
						numbits++; 
						endtoken = (short)(endtoken << 1);
						endtoken = (short)(endtoken + 1);
					}
				}
				lastbits = bitstring;
				break;
			case 4:
				return 0;
			}
		}
		return 0;
	}

	private static int decrypt3(byte[] dest, byte[] src, int length, int complength)	{
		decryptinit3();
		token = 0;
		return decryptComp3Helper(dest, src, length, complength, ref token);
	}

	public static int decrypt1(byte[] dest, byte[] src, int length, int complength) {

		// Initialise the bit reading stuff, and the variables used for the LZW dictionary
		// _numbits = num. of bits to extract, _bits = mask for the extracted bits
		// bitstring = what's read
		ushort _numbits = 9;
		ushort _bits = 511, _bitsfilled = 0, bitstring;	// 16-bit unsigned

		ushort tableend = 512;	// activates "larger table" code

		// start position in dest and size of every string in the dictionary
		ushort[]	_stack = new ushort[4096], _stacksize = new ushort[4096];

		ushort curtoken = 258;
		ushort _tokenlength = 0;
		ushort _bytesfilled = 0;
		ushort srcPos = 0;

		while (srcPos < complength) {
			// Get next token
			uint tmp = ((uint)src[srcPos++] >> _bitsfilled);

			if (srcPos < complength)
				tmp |= (uint)(src[srcPos]) << (8 - _bitsfilled);

			if (srcPos + 1 < complength)
				tmp |= (uint)(src[srcPos + 1]) << (16 - _bitsfilled);

			// Codes are packed low bit first across up to three bytes; shifting by _bitsfilled
			// drops bits already used.
			bitstring = (ushort)(tmp & _bits);
			// srcPos already moved 8 bits; the extra numbits - 8 carry over, so 9-bit codes skip
			// an extra byte every eighth code.
			_bitsfilled += (ushort)(_numbits - 8);
			while (_bitsfilled >= 8) {
				_bitsfilled -= 8;
				srcPos++;
			}

			if (bitstring == 0x101)				// End of Data
				return 0;				// EOD token

			if (bitstring == 0x100) {			// New table
				tableend = 512;
				_numbits = 9;
				_bits = 511;
				curtoken = 258;
				continue;
			}

			if (bitstring > 0xff) {
				// a string from the dictionary: copy it from the already decoded output
				if (bitstring < curtoken) {
					// Entries are an offset into dest and a stored length; one extra byte, the
					// next string's first, is copied.
					_tokenlength = (ushort)(_stacksize[bitstring] + 1);
					if (_bytesfilled + _tokenlength > length)
					{
						int i = 0;
						for (; _bytesfilled < length; i++)
						{
							dest[_bytesfilled++] = dest[_stack[bitstring] + i];
						}
					}
					else
					{
						int i = 0;
						for(; i < _tokenlength; i++)
						{
							dest[_bytesfilled++] = dest[_stack[bitstring] + i];
						}
					}
				}
			} else {
				// a raw character
				_tokenlength = 1;
				if (_bytesfilled < length)
					dest[_bytesfilled++] = (byte)bitstring;
			}

			// update the string table
			if (curtoken == tableend) {
				// extend the amount of bits needed to extract
				if (_numbits < 12) {
					_numbits++;
					_bits <<= 1;
					_bits |= 1;
					tableend <<= 1;
				}
				else
					continue;
			}

			// store start position of the depacked bytes
			_stack[curtoken] = (ushort)(_bytesfilled - _tokenlength);

			// put into dictionary
			_stacksize[curtoken++] = _tokenlength;
		}
		return 0;
	}

	// used for [LZ2]
	private static short getInt16(byte[] d, int index) {
		return (short)((d[index]) | (d[index + 1]) << 8);
	}

	private static short getc2(byte[] node, int nodeIndex, byte[] src, ref ushort bytectr, ref ushort bitctr, int complength) {

		// Nodes are two bytes; a zero second byte marks a leaf, whose first byte is returned.
		while (node[nodeIndex + 1] != 0) {
			ushort swnode;

			// Read one bit from source and advance counters
			short currbit = (short)((src[(int)bytectr] << (int)bitctr));
			bitctr ++;
			if (bitctr == 8) { bitctr = 0; bytectr++; }

			if ((currbit & 0x80) != 0) {
				swnode = (ushort)(node[nodeIndex + 1] & 0x0f);
				// A 1 bit with a zero low nibble escapes to a literal: the next 8 bits are
				// returned with 0x100 set.
				if (swnode == 0) {
					ushort bit;

					bit = (ushort)(src[(int)bytectr] << (int)bitctr); bytectr++;
					if (bytectr > complength)
						return -1;

					if (bytectr < complength)
						bit |= (ushort)((src[(int)bytectr]) >> (8 - bitctr));

					bit &= 0xff;

					return (short)(bit | 0x100);
				}
			} else
				swnode = (ushort)(node[nodeIndex + 1] >> 4);

			nodeIndex += (swnode << 1);
		}

		return getInt16(node, nodeIndex);
	}

	// Used for LZ2
	public static int decrypt2(byte[] dest, byte[] src, int length, int complength) {
		byte numbits, xorval;

		int srcPos = 0 ;
		short curbit;
		ushort bytectr = 0, bitctr = 0;
		int destPos = 0;

		// Header is node count, then end marker; the tree follows and data starts after it, so 5
		// nodes put data at byte 12.
		numbits = src[0];
		xorval = src[1];
		bytectr = (ushort)(2 + (numbits << 1)) ;
		srcPos = 2;			// srcpos points to tree
		// Skip the tree for now

		// Read and unpack bytes
		for (;;) {
			curbit = getc2(src, srcPos, src, ref bytectr, ref bitctr, complength);

			if (curbit == (0x100 | xorval)) break;
			if (curbit < 0) break;

			// check for possible overflow, if that's the case, we are finished
			if (length-- == 0) {
				return SCI_ERROR_DECOMPRESSION_OVERFLOW;
			}

			dest[destPos] = (byte)curbit;
			destPos++;
		}

		return (curbit == -1) ? SCI_ERROR_DECOMPRESSION_OVERFLOW : 0;
	}

}

}
