/*
 * A heap of fixed word count whose addresses start at minValue, so byte address a maps to offset a
 * - minValue in the word array. Validate checks only the lower bound. StaticDecrement and
 * StaticWriteImmediateQuick skip it and index the array directly. ResetMemory leaves the contents
 * as they are.
 */
using System;

namespace Jalsanix
{
    public class FixedHeap : HeapBase
    {
        private ushort minValue;
        private Reg[] memory;

        public FixedHeap(ushort segmentId, ushort sizeInWords, ushort minValue)
            : base(segmentId)
        {
            this.minValue = minValue;
            memory = new Reg[sizeInWords];
        }

        public int GetWordCount()
        {
            return memory.Length;
        }

        /// <summary>
        /// Returns the backing array itself; SetMemory replaces it, which also changes MaxPointer.
        /// </summary>
        public Reg[] GetMemory()
        {
            return memory;
        }

        public void SetMemory(Reg[] memory)
        {
            this.memory = memory;
        }

        public Reg BasePointer
        {
            get
            {
                return new Reg(SegmentId, minValue);
            }
        }

        public Reg MaxPointer
        {
            get
            {
                // One past the last byte: minValue 0x100 with 0x800 words gives 0x1100. The ushort
                // cast wraps if the sum exceeds 0xFFFF.
                return new Reg(SegmentId, (ushort)(minValue + memory.Length * 2));
            }
        }

        private ushort Validate(ushort address)
        {
            // Addresses past the end are not checked here.
            if (address < minValue)
            {
                throw new InvalidOperationException("Invalid pointer for heap: " + address);
            }
            return (ushort)(address - minValue);
        }

        public override void WriteWord(ushort address, Reg w)
        {
            address = Validate(address);
            SCIHelper.WriteWord(memory, address, w);
        }

        public void StaticWriteWord(ushort address, Reg w)
        {
            address = Validate(address);
            SCIHelper.WriteWord(memory, address, w);
        }

        public void StaticDecrement(ushort address)
        {
            // No Validate call, so the word index is computed directly from the address.
            int index = (address - minValue) / 2;
            --memory[index].Value;
        }

        public void StaticWriteImmediateQuick(ushort address, ushort value)
        {
            int index = (address - minValue) / 2;
            // The value is stored with the immediate segment, which marks it as a number.
            memory[index].Segment = SegmentIds.Immediate;
            memory[index].Value = value;
        }

        public override Reg ReadWord(ushort address)
        {
            address = Validate(address);
            return SCIHelper.ReadWord(memory, address);
        }

        public Reg StaticReadWord(ushort address)
        {
            address = Validate(address);
            return SCIHelper.ReadWord(memory, address);
        }

        public override void WriteByte(ushort address, byte b)
        {
            address = Validate(address);
            SCIHelper.WriteByte(memory, address, b);
        }

        public override byte ReadByte(ushort address)
        {
            address = Validate(address);
            return SCIHelper.ReadByte(memory, address);
        }

        public override void ResetMemory()
        {
        }
    }
}
