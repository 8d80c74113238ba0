/*
 * Pairs a handle with an array of registers and saves them to a binary stream as the handle, a
 * 16-bit element count, then each register; Deserialize reads them back in that order into a fresh
 * array.
 */
using System;

namespace Jalsanix
{
    public class LocalsHolder
    {
        public Reg Handle;
        public Reg[] Values;

        public LocalsHolder()
        {
            Handle = Reg.MakeImmediate(47789);
            Values = null;
        }
        public LocalsHolder(Reg address, Reg[] obj)
        {
            this.Handle = address;
            this.Values = obj;
        }

        public void Serialize(System.IO.BinaryWriter writer)
        {
            Handle.Serialize(writer);
            writer.Write((UInt16)Values.Length);
            for (int i = 0; i < Values.Length; ++i)
            {
                Values[i].Serialize(writer);
            }
        }
        public static LocalsHolder Deserialize(System.IO.BinaryReader reader)
        {
            Reg handle = Reg.Deserialize(reader);
            // The count read here tells how many registers follow; zero gives an empty array.
            int size = reader.ReadUInt16();
            Reg[] values = new Reg[size];
            for (int i = 0; i < values.Length; ++i)
            {
                values[i] = Reg.Deserialize(reader);
            }
            return new LocalsHolder(handle, values);
        }
    }
}
