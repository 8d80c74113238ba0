/*
 * Represents a VM value as a segment id plus a 16-bit value, where the immediate segment marks
 * plain numbers and other segments mark references. Arithmetic and bitwise operators work on the
 * value part as a signed or unsigned 16-bit number and keep the left operand's segment, so a
 * pointer plus an offset stays a pointer. Registers are written to and read from binary streams in
 * a compact form where a zero value drops the segment. Callers that need a plain number use
 * GetImmediate or GetSImmediate, which report a non-immediate register either to an interpreter or
 * by throwing.
 */
using System;


using System.IO;
using UnityEngine;

namespace Jalsanix {

/** SCI Register u for 16-bit segmented references */
public struct Reg
{
	public static Reg Invalid = new Reg(SegmentIds.Invalid, 9876);

	/** null */
	public static Reg Null = new Reg(SegmentIds.Immediate, 0);
	/** true */
	public static Reg True = new Reg(SegmentIds.Immediate, 1);
	/** false */
	public static Reg False = new Reg(SegmentIds.Immediate, 0);

	public enum RegSegment { SegmentImmediate = SegmentIds.Immediate }

	/// <summary>
	/// Segment part of register
	/// </summary>
	public ushort Segment;
	/// <summary>
	/// Value part of regiter
	/// </summary>
	public ushort Value;

	/// <summary>
	/// Creates new register.
	/// </summary>
	/// <param name="segment">segment id</param>
	/// <param name="value">value</param>
	public Reg(ushort segment, ushort value)
	{
		Segment = segment;
		Value = value;
	}

	/// <summary>
	/// Equals implementation
	/// </summary>
	/// <param name="obj">Reigster to compare to</param>
	public override bool Equals(object obj) { return obj is Reg && this == (Reg)obj; }

	/// <summary>
	/// Sums the two parts, so registers such as 0001:0002 and 0002:0001 share a hash code, while
	/// equality still tells them apart.
	/// </summary>
	public override int GetHashCode()
	{
		return Segment.GetHashCode() + Value.GetHashCode();
	}

	/// <summary>
	/// Deserialize a register from binary reader
	/// </summary>
	/// <param name="reader">Binary reader</param>
	/// <returns>register</returns>
	public static Reg Deserialize(BinaryReader reader)
	{
		// The value comes first on the stream; a zero value is followed by no segment word and
		// reads back as the immediate zero, matching Serialize.
		ushort value = reader.ReadUInt16();
		if (value == 0)
			return Reg.MakeImmediate(value);

		return new Reg(value: value, segment: reader.ReadUInt16());
	}

	/// <summary>
	/// Serialize a register with a binary writer
	/// </summary>
	/// <param name="writer">Writer to use</param>
	public void Serialize(BinaryWriter writer)
	{
		// Because the segment is omitted for zero, any zero-valued register, whatever its segment,
		// comes back from Deserialize as the immediate zero.
		writer.Write(Value);
		if (Value != 0)
			writer.Write(Segment);
	}

	public ushort GetSegment() { return Segment; }

	public static Reg MakeImmediate(ushort value) { return new Reg(SegmentIds.Immediate, value); }

	public ushort GetImmediate(Interpreter interpreter = null)
	{
		if (Segment != SegmentIds.Immediate)
		{
            // With an interpreter the error is recorded in FatalError and the raw value is still
            // returned; without one the call throws.
            if(interpreter != null)
            {
                interpreter.FatalError = string.Format("Variable index is not an immediate: {0}", this);
            }
            else
            {
                throw new InvalidOperationException("variable index is not an immediate value");
            }
		}
		return Value;
	}

	public short GetSImmediate(Interpreter interpreter = null)
	{
		if (Segment != SegmentIds.Immediate)
		{
			if (interpreter != null)
			{
				interpreter.FatalError = string.Format("Variable index is not an immediate: {0}", this);
			}
			else
			{
				throw new InvalidOperationException("variable index is not an immediate value");
			}
		}

		return (short)Value;
	}

	public short AsSigned() { return (short)Value; }

	public void SetSigned(short value) { Value = (ushort)value; }

	public override string ToString()
	{
		if (Segment == SegmentIds.Immediate)
			return String.Format("{0} (${0:x4})", Value);

		return String.Format("{0:x4}:{1:x4}", Segment, Value);
	}

	public static Reg operator -(Reg one, Reg two) { return one - two.AsSigned(); }

	/// <summary>
	/// Subtracts as a signed 16-bit number and keeps the segment of one.
	/// </summary>
	public static Reg operator -(Reg one, int two)
	{
		one.SetSigned((short)(one.AsSigned() - two));
		return one;
	}

	public static Reg operator +(Reg one, Reg two)
	{
		// Swaps so a non-immediate operand comes first and its segment survives, e.g. immediate 5
		// plus 0003:0010 gives 0003:0010 + 5 = 0003:0015.
		if (one.GetSegment() == SegmentIds.Immediate && two.GetSegment() != SegmentIds.Immediate)
		{
			Reg temp = one;
			one = two;
			two = temp;
		}
		return one + (int)two.AsSigned();
	}
	/// <summary>
	/// The cast to short wraps, so 0x7FFF plus 1 gives 0x8000, which reads back as -32768.
	/// </summary>
	public static Reg operator +(Reg one, int two)
	{
		one.SetSigned((short)(one.AsSigned() + two));
		return one;
	}

	public static Reg operator -(Reg one, ushort two)
	{
		one.Value -= two;
		return one;
	}

	public static Reg operator +(Reg one, ushort two)
	{
		one.Value += two;
		return one;
	}

	public static Reg operator -(Reg one)
	{
		one.SetSigned((short)(-one.AsSigned()));
		return one;
	}

	/// <summary>
	/// Only the value moves, as unsigned with wraparound, and the segment is unchanged.
	/// </summary>
	public static Reg operator ++(Reg one)
	{
		one.Value++;
		return one;
	}

	public static Reg operator --(Reg one)
	{
		one.Value--;
		return one;
	}

	public static bool operator ==(Reg one, Reg two) { return one.Value == two.Value && one.Segment == two.Segment; }

	public static bool operator !=(Reg one, Reg two) { return !(one.Value == two.Value && one.Segment == two.Segment); }

	public static Reg operator /(Reg one, Reg two)
	{
		// Integer division truncates toward zero, and a divisor whose value is zero throws
		// DivideByZeroException.
		one.SetSigned((short)(one.AsSigned() / two.AsSigned()));
		return one;
	}

	public static Reg operator %(Reg one, Reg two)
	{
		one.SetSigned((short)(one.AsSigned() % two.AsSigned()));
		return one;
	}

	public static Reg operator *(Reg one, Reg two)
	{
		one.SetSigned((short)(one.AsSigned() * two.AsSigned()));
		return one;
	}

	public static Reg operator *(Reg one, int two)
	{
		one.SetSigned((short)(one.AsSigned() * two));
		return one;
	}

	public static Reg operator >>(Reg one, int two)
	{
		one.SetSigned((short)(one.AsSigned() >> two));
		return one;
	}

	public static Reg operator <<(Reg one, int two)
	{
		one.SetSigned((short)(one.AsSigned() << two));
		return one;
	}

    public static Reg operator ^(Reg one, Reg negateBits)
    {
        return one ^ negateBits.Value;
    }

    public static Reg operator ^(Reg one, ushort negateBits)
    {
        one.Value ^= negateBits;
        return one;
    }

    public static Reg operator &(Reg one, Reg two)
	{
		one.Value &= two.Value;
		return one;
	}

	public static Reg operator |(Reg one, Reg two)
	{
		one.Value |= two.Value;
		return one;
	}

    public int CompareTo(Reg two)
    {
        // Orders by segment first and by value only within one segment, so registers of the same
        // segment sort together.
        int segmentComparison = this.Segment.CompareTo(two.Segment);
        if (segmentComparison == 0)
        {
            return this.Value.CompareTo(two.Value);
        }
        return segmentComparison;
    }
}

}
