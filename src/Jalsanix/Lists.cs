/*
 * Keeps nodes of value, key and handle registers in a linked list that can be indexed by position
 * and saved to a binary stream. Serialize writes a 16-bit node count, then each node's three
 * registers; Deserialize reads the count, rebuilds that many nodes in order and wraps them in a
 * new list.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
    public class SCILinkedList : LinkedList<NodeData>
    {
        public SCILinkedList() : base() { }
        public SCILinkedList(IEnumerable<NodeData> nodes) : base(nodes) { }

        /// <summary>
        /// Walks Next from First index times, so a lookup costs index steps; index 2 returns
        /// First.Next.Next, and index must be from 0 to Count-1.
        /// </summary>
        public NodeData this[int index]
        {
            get
            {
                LinkedListNode<NodeData> node = this.First;
                while (index != 0)
                {
                    index--;
                    node = node.Next;
                }
                return node.Value;
            }
            set 
            {
            }
        }


        public Reg Handle { get; set; }

        public void Serialize(System.IO.BinaryWriter writer)
        {
            NodeData[] nodes = new NodeData[this.Count];
            this.CopyTo(nodes, 0);
            writer.Write((UInt16)nodes.Length);
            for (int i = 0; i < nodes.Length; ++i)
            {
                nodes[i].Serialize(writer);
            }
        }
        public static SCILinkedList Deserialize(System.IO.BinaryReader reader)
        {
            int size = reader.ReadUInt16();
            NodeData[] nodes = new NodeData[size];
            for (int i = 0; i < nodes.Length; ++i)
            {
                nodes[i] = NodeData.Deserialize(reader);
            }
            return new SCILinkedList(nodes);
        }
    }
    public class NodeData
    {
        public Reg Value;
        public Reg Key;
        public Reg Handle = Reg.Invalid;

        public NodeData() { }
        public NodeData(Reg value, Reg key)
        {
            this.Value = value;
            this.Key = key;
        }

        public void Serialize(System.IO.BinaryWriter writer)
        {
            Value.Serialize(writer);
            Key.Serialize(writer);
            Handle.Serialize(writer);
        }
        public static NodeData Deserialize(System.IO.BinaryReader reader)
        {
            // C# evaluates the two constructor arguments left to right before the initializer
            // runs, so value, key and handle are read in the order Serialize wrote them.
            return new NodeData(Reg.Deserialize(reader), Reg.Deserialize(reader))
            {
                Handle = Reg.Deserialize(reader),
            };
        }
    }
}
