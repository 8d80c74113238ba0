/*
 * Pairs a handle with an object and saves them to a binary stream, handle first, then object;
 * Deserialize reads them back in that order.
 */
using System;

namespace Jalsanix
{
    public class ObjectHolder
    {
        public Reg Handle;
        public Object Object;

        public ObjectHolder()
        {
            Handle = Reg.MakeImmediate(47789);
            Object = null;
        }
        public ObjectHolder(Reg address, Object obj)
        {
            this.Handle = address;
            this.Object = obj;
        }

        public void Serialize(System.IO.BinaryWriter writer)
        {
            Handle.Serialize(writer);
            Object.Serialize(writer);
        }
        public static ObjectHolder Deserialize(System.IO.BinaryReader reader)
        {
            // The type name is qualified because inside this class Object names the field.
            return new ObjectHolder(Reg.Deserialize(reader), Jalsanix.Object.Deserialize(reader));
        }
    }
}
