/*
 * Ties each segment to its id and provides default word, byte, allocate and free operations that
 * throw InvalidOperationException. The exception message names the segment as four hex digits, so
 * segment 26 reads "001a". Subclasses override only what their storage supports and must implement
 * ResetMemory.
 */
using System;

namespace Jalsanix
{
    /// <summary>
    /// One memory segment; Interpreter keeps one per segment id. Word and byte access, allocation
    /// and freeing throw unless a subclass overrides them (TypedHeap holds objects, not words).
    /// </summary>
    public abstract class HeapBase
    {
        protected HeapBase(ushort segmentId)
        {
            SegmentId = segmentId;
        }

        /// <summary>
        /// The setter is private, so the id set at construction never changes afterwards.
        /// </summary>
        public ushort SegmentId { get; private set; }

        public virtual void WriteWord(ushort address, Reg w)
        {
            throw new InvalidOperationException(string.Format("Can't write a word to segment {0:x4}.", SegmentId));
        }

        public virtual Reg ReadWord(ushort address)
        {
            throw new InvalidOperationException(string.Format("Can't read a word from segment {0:x4}.", SegmentId));
        }

        public virtual void WriteByte(ushort address, byte b)
        {
            throw new InvalidOperationException(string.Format("Can't write a byte to segment {0:x4}.", SegmentId));
        }

        public virtual byte ReadByte(ushort address)
        {
            throw new InvalidOperationException(string.Format("Can't read a byte from segment {0:x4}.", SegmentId));
        }

        /// <summary>
        /// The only abstract member, so every concrete segment supplies it while other calls fall
        /// back to throwing.
        /// </summary>
        public abstract void ResetMemory();

        /// <summary>
        /// This version throws before reading either argument, so what blankOutHeap does is left to
        /// overrides.
        /// </summary>
        public virtual void FreeMemory(ushort heapAddress, bool blankOutHeap)
        {
            throw new InvalidOperationException(string.Format("Can't free memory in segment {0:x4}.", SegmentId));
        }

        public virtual ushort AllocateMemory(ushort sizeReq)
        {
            throw new InvalidOperationException(string.Format("Can't allocate memory in segment {0:x4}.", SegmentId));
        }
    }
}
