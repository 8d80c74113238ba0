/*
 * Pairs a handle with a linked list for binary saving; the handle is written before the list and
 * read back in that order.
 */
using System.Collections.Generic;

namespace Jalsanix
{
    public class ListHolder
    {
        public Reg Handle;
        public SCILinkedList List;

        public ListHolder()
        {
            Handle = Reg.MakeImmediate(47789);
            List = null;
        }
        /// <summary>
        /// Takes the handle from the list itself, so the list must not be null.
        /// </summary>
        public ListHolder(SCILinkedList list)
        {
            this.Handle = list.Handle;
            this.List = list;
        }

        public void Serialize(System.IO.BinaryWriter writer)
        {
            Handle.Serialize(writer);
            List.Serialize(writer);
        }
        public static ListHolder Deserialize(System.IO.BinaryReader reader)
        {
            return new ListHolder()
            {
                Handle = Reg.Deserialize(reader),
                List = SCILinkedList.Deserialize(reader),
            };
        }
    }
}
