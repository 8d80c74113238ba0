/*
 * Manages a heap segment as an array of word-sized Reg cells addressed by byte offset, with byte
 * address a held in memory[a / 2]. Blocks are handed out first-fit from a free list and recorded
 * in a used list. FreeMemory moves them back into the free list, which is kept sorted by position,
 * merging a block with a neighbour. The read and write overrides report an interpreter fatal error
 * when an address falls inside a free block. Both lists are null until ResetMemory or Deserialize
 * runs, so one of them must come before any allocation. Serialize and Deserialize save and restore
 * both lists and the words of the used blocks.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Jalsanix
{
    /// <summary>
    /// Position and Size are byte values. The same node object moves from the used list to the free
    /// list when freed.
    /// </summary>
    class MemHandle
    {
        public ushort Position;
        public ushort Size;

        public MemHandle(ushort position, ushort size)
        {
            Position = position;
            Size = size;
        }
    }

    public class DynamicHeap : HeapBase
    {
        private Interpreter interpreter;
        /// <summary>
        /// 0x8000 words cover byte addresses 0 to 0xFFFF.
        /// </summary>
        private Reg[] memory = new Reg[0x8000];
        /// <summary>
        /// Allocation starts at offset 1000, so no block begins at 0; this lets AllocateMemory use
        /// 0 for failure and lets endTag end a saved list.
        /// </summary>
        Reg heapStart;
        const ushort endTag = 0;

        public DynamicHeap(Interpreter interpreter, ushort segmentId)
            : base(segmentId)
        {
            this.interpreter = interpreter;
            heapStart = new Reg(this.SegmentId, 1000);
        }

        /// <summary>
        /// Scans every free block. On a hit it only records a fatal error, and the caller's read or
        /// write still goes ahead; addresses below the heap start are in no free block and pass.
        /// </summary>
        void ValidateAddress(ushort address)
        {
            foreach (var freeBlock in freeBlocks)
            {
                if (address >= freeBlock.Position && address < freeBlock.Position + freeBlock.Size)
                {
                    //Any attempt to of this is a bug
                    interpreter.FatalError = string.Format("Attempting to access invalid memory at {0:x4}.", address);
                    return;
                }
            }
        }

        public override void WriteWord(ushort address, Reg w)
        {
            ValidateAddress(address);
            SCIHelper.WriteWord(memory, address, w);
        }

        public override Reg ReadWord(ushort address)
        {
            ValidateAddress(address);
            return SCIHelper.ReadWord(memory, address);
        }

        public override void WriteByte(ushort address, byte b)
        {
            ValidateAddress(address);
            SCIHelper.WriteByte(memory, address, b);
        }

        public override byte ReadByte(ushort address)
        {
            ValidateAddress(address);
            return SCIHelper.ReadByte(memory, address);
        }

        public Reg HeapBase
        {
            get
            {
                return heapStart;
            }
        }

        public override void ResetMemory()
        {
            freeBlocks = new LinkedList<MemHandle>();
            usedBlocks = new LinkedList<MemHandle>();
            // A single free block from 1000 up, of 0xFFFF - 1000 = 64535 bytes.
            freeBlocks.AddFirst(new MemHandle(heapStart.Value, (ushort)(0xFFFF - heapStart.Value)));
        }
        internal LinkedList<MemHandle> FreeBlocks
        {
            get { return freeBlocks; }
        }
        internal LinkedList<MemHandle> UsedBlocks
        {
            get { return usedBlocks; }
        }
        /// <summary>
        /// Writes position/size pairs for each free block, then endTag, then for each used block
        /// its position, its size, and the segment and value of each of its words, then endTag.
        /// Used sizes are even, so stepping by 2 covers each block exactly.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            for (var freeBlockNode = freeBlocks.First; freeBlockNode != null; freeBlockNode = freeBlockNode.Next)
            {
                writer.Write(freeBlockNode.Value.Position);
                writer.Write(freeBlockNode.Value.Size);
            }
            writer.Write(endTag);
            for (var usedBlockNode = usedBlocks.First; usedBlockNode != null; usedBlockNode = usedBlockNode.Next)
            {
                writer.Write(usedBlockNode.Value.Position);
                writer.Write(usedBlockNode.Value.Size);
                ushort endPointer = (ushort)(usedBlockNode.Value.Position + usedBlockNode.Value.Size);

                for (ushort walk = usedBlockNode.Value.Position; walk < endPointer; walk += 2)
                {
                    writer.Write(memory[walk / 2].Segment);
                    writer.Write(memory[walk / 2].Value);
                }
            }
            writer.Write(endTag);
        }

        /// <summary>
        /// Reads the layout that Serialize writes. Only words inside used blocks are restored;
        /// cells in free areas keep whatever they held before.
        /// </summary>
        public void Deserialize(BinaryReader reader)
        {
            freeBlocks = new LinkedList<MemHandle>();
            usedBlocks = new LinkedList<MemHandle>();
            ushort position;
            while ((position = reader.ReadUInt16()) != endTag)
            {
                ushort size = reader.ReadUInt16();
                freeBlocks.AddLast(new MemHandle(position, size));
            }
            while ((position = reader.ReadUInt16()) != endTag)
            {
                ushort size = reader.ReadUInt16();
                MemHandle usedBlock = new MemHandle(position, size);
                usedBlocks.AddLast(usedBlock);
                ushort endPtr = (ushort)(usedBlock.Position + usedBlock.Size);
                for (int walk = usedBlock.Position; walk < endPtr; walk += 2)
                {
                    memory[walk / 2] = new Reg(reader.ReadUInt16(), reader.ReadUInt16());
                }
            }
        }

        /// <summary>
        /// Compares only the offset; the segment of the address is not checked.
        /// </summary>
        internal bool IsAddressInAllocatedMemory(Reg address)
        {
            var pUsedBlockInfo = usedBlocks.First;
            while (pUsedBlockInfo != null)
            {
                if (pUsedBlockInfo.Value.Position <= address.Value && address.Value < pUsedBlockInfo.Value.Position + pUsedBlockInfo.Value.Size)
                {
                    return true;
                }
                pUsedBlockInfo = pUsedBlockInfo.Next;
            }
            return false;
        }

        /// <summary>
        /// Calls back once per used block in used-list order, which is allocation order, not
        /// address order.
        /// </summary>
        internal void EnumerateHeapBlocks(DynamicHeap.HeapBlockInfo blockInfo)
        {
            var pUsedBlockInfo = usedBlocks.First;
            while (pUsedBlockInfo != null)
            {
                blockInfo(pUsedBlockInfo.Value.Position, pUsedBlockInfo.Value.Size);
                pUsedBlockInfo = pUsedBlockInfo.Next;
            }
        }

        LinkedList<MemHandle> freeBlocks;
        LinkedList<MemHandle> usedBlocks;

        /// <summary>
        /// True only when the lower block ends exactly where the higher one begins.
        /// </summary>
        bool AreMemoryNodesAdjacent(LinkedListNode<MemHandle> lower, LinkedListNode<MemHandle> higher)
        {
            return lower.Value.Position + lower.Value.Size == higher.Value.Position;
        }

        /// <summary>
        /// The free list is kept sorted by position. A freed block is merged with the next free
        /// block or the one before it, or else inserted before the first free block that follows
        /// it, or at the end of the list.
        /// </summary>
        public override void FreeMemory(ushort heapAddress, bool blankOutHeap)
        {
            //find the node with the address 
            var pUsedBlockInfo = usedBlocks.First;
            // Only the exact start of a used block matches. An address inside a block, or one
            // already freed, falls through to the exception.
            while (pUsedBlockInfo != null)
            {
                if (pUsedBlockInfo.Value.Position == heapAddress)
                {
                    var size = pUsedBlockInfo.Value.Size;

                    if (blankOutHeap)
                    {
                        // Each word of the block is overwritten with the immediate 0x4E.
                        Reg fillVal = Reg.MakeImmediate(0x4E);
                        for (int i = pUsedBlockInfo.Value.Position; i < pUsedBlockInfo.Value.Position + pUsedBlockInfo.Value.Size; i += 2)
                        {
                            memory[i / 2] = fillVal;
                        }
                    }

                    //first try to put it back into the freeBlocks list
                    var pFreeBlockInfo = freeBlocks.First;
                    while (pFreeBlockInfo != null)
                    {
                        // The first free block above the freed one is where the block belongs in
                        // the sorted list.
                        if (pFreeBlockInfo.Value.Position > heapAddress)
                        {
                            //check if the unallocated memory block is adjacent
                            if (AreMemoryNodesAdjacent(pUsedBlockInfo, pFreeBlockInfo))
                            {
                                // The following free block grows downward to take in the freed
                                // bytes: a used block at 1000 of size 10 and a free block at 1010
                                // of size 50 become one free block at 1000 of size 60.
                                pFreeBlockInfo.Value.Position -= size;
                                pFreeBlockInfo.Value.Size += size;
                                //don't need to do anything else, pFreeBlockInfo turned into
                                //the new pUsedBlockInfo and that represents the current memory block
                                usedBlocks.Remove(pUsedBlockInfo);
                            }
                            else if (pFreeBlockInfo.Previous != null && AreMemoryNodesAdjacent(pFreeBlockInfo.Previous, pUsedBlockInfo))
                            {
                                pFreeBlockInfo.Previous.Value.Size += size;
                                //we can throw away this used memory block 
                                usedBlocks.Remove(pUsedBlockInfo);
                            }
                            else
                            {
                                //place the now-free memory handle back in the free memory list and remove it from the used list
                                usedBlocks.Remove(pUsedBlockInfo);
                                // The node is removed from the used list first, because a
                                // LinkedListNode can belong to only one list.
                                freeBlocks.AddBefore(pFreeBlockInfo, pUsedBlockInfo);
                            }
                            return;
                        }
                        pFreeBlockInfo = pFreeBlockInfo.Next;
                    }

                    // No free block lies after the freed one. It ends the free list, unless the
                    // last free block ends where it begins, which then takes its size.
                    LinkedListNode<MemHandle> lastFree = freeBlocks.Last;
                    if (lastFree == null || !AreMemoryNodesAdjacent(lastFree, pUsedBlockInfo))
                    {
                        usedBlocks.Remove(pUsedBlockInfo);
                        freeBlocks.AddLast(pUsedBlockInfo);
                        return;
                    }
                    lastFree.Value.Size += size;
                    //don't need to do anything else, lastFree turned into
                    //the new pUsedBlockInfo and that represents the current memory block
                    usedBlocks.Remove(pUsedBlockInfo);
                    return;
                }
                pUsedBlockInfo = pUsedBlockInfo.Next;
            }

            // Nothing in the used list starts at this address.
            throw new InvalidOperationException("Trying to free invalid heap pointer");
        }

        public override ushort AllocateMemory(ushort sizeReq)
        {
            // Adds two bytes and rounds up to even: a request of 5 becomes 7, then 8.
            sizeReq += 2;
            if (sizeReq % 2 != 0)
            {
                ++sizeReq;
            }

            ushort heapAddress = 0;

            var pFreeBlockInfo = freeBlocks.First;
            while (pFreeBlockInfo != null)
            {
                // First fit. The block is cut from the front of the free block, whose start moves
                // up by the same amount.
                if (pFreeBlockInfo.Value.Size >= sizeReq)
                {
                    heapAddress = pFreeBlockInfo.Value.Position;
                    pFreeBlockInfo.Value.Size -= sizeReq; 
                    pFreeBlockInfo.Value.Position += sizeReq;

                    // A remainder under 4 bytes is dropped from the free list. Those bytes then
                    // sit in neither list and are not counted as free.
                    if (pFreeBlockInfo.Value.Size < 4)
                    {
                        freeBlocks.Remove(pFreeBlockInfo);
                    }
                    // Appended, so the used list stays in allocation order.
                    usedBlocks.AddLast(new MemHandle(heapAddress, sizeReq));
                    break;
                }
                pFreeBlockInfo = pFreeBlockInfo.Next;
            }

            // Zero means no free block was large enough, since a real block never starts at 0.
            if (heapAddress == 0)
            {
                throw new OutOfMemoryException("No heap memory");
            }

            return heapAddress;
        }

        /// <summary>
        /// Sums the sizes of all free blocks; right after ResetMemory this is 64535.
        /// </summary>
        public ushort GetTotalFreeHeap()
        {
            ushort total = 0;
            foreach (var freeBlock in freeBlocks)
            {
                total += freeBlock.Size;
            }
            return total;
        }

        /// <summary>
        /// Returns the largest free block size. A request fits only if its size plus 2, rounded up
        /// to even, is no larger than this.
        /// </summary>
        public ushort GetSizeOfLargestHeapBlock()
        {
            ushort best = 0;
            foreach (var freeBlock in freeBlocks)
            {
                best = Math.Max(best, freeBlock.Size);
            }
            return best;
        }

        /// <summary>
        /// Callback type used by EnumerateHeapBlocks, receiving a block's start and length in
        /// bytes.
        /// </summary>
        internal delegate void HeapBlockInfo(ushort start, ushort length);
    }
}
