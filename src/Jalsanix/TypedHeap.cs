/*
 * A fixed table of 1000 slots maps handles 1000 to 1999 in one segment to kernel objects, and each
 * allocation takes the lowest free slot. lowestFreeKO is the shared cursor. Allocation, placement
 * at a given handle and freeing all move it, and FindNewLowest walks it forward past occupied
 * slots. A freed slot is set to null. If debugging was on at construction, the freed object is
 * also kept in a side dictionary so debugger lookups can still find it. EnumerateObjects yields
 * the live entries in handle order.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
    // The typed heap contains pure kernel objects that can't be exposed into
    // Jalsanix's type system.
    public class TypedHeap<T> : HeapBase where T : class
    {
        /// <summary>
        /// A handle is the slot index plus hunkBase, so slot 0 is handle 1000, and valid handles
        /// stop below hunkTop.
        /// </summary>
        const ushort hunkBase = 1000;
        const ushort hunkTop = 2000;    // exclusive
        /// <summary>
        /// Created only when debugging is enabled. Otherwise it stays null, and the disposed-object
        /// lookups return null.
        /// </summary>
        Dictionary<ushort, T> debugDisposedObjects;

        public TypedHeap(ushort segmentId, DebugSettings debugSettings) : base(segmentId)
        {
            if (debugSettings.EnabledDebug)
            {
                debugDisposedObjects = new Dictionary<ushort, T>();
            }
        }

        /// <summary>
        /// Slot i holds the object for handle i + hunkBase, and null marks a free slot.
        /// </summary>
        T[] kernelObject = new T[hunkBase];
        /// <summary>
        /// Holds a handle value, not a slot index. It equals hunkBase plus Length once every slot
        /// above it is filled.
        /// </summary>
        int lowestFreeKO = hunkBase;

        /// <summary>
        /// Clears every slot and resets the cursor, but leaves debugDisposedObjects as it is.
        /// </summary>
        public override void ResetMemory()
        {
            lowestFreeKO = hunkBase;
            for (int i = 0; i < kernelObject.Length; i++)
            {
                kernelObject[i] = null;
            }
        }

        /// <summary>
        /// Only moves forward from the current cursor. A caller that frees a lower slot must lower
        /// the cursor itself, as FreeKernelObject does.
        /// </summary>
        private void FindNewLowest()
        {
            while (lowestFreeKO - hunkBase < kernelObject.Length && kernelObject[lowestFreeKO - hunkBase] != null)
            {
                lowestFreeKO++;
            }
        }

        /// <summary>
        /// Takes the cursor's slot and then skips past occupied slots. For example, with 1000 and
        /// 1002 in use and the cursor at 1001, this returns handle 1001 and leaves the cursor at
        /// 1003.
        /// </summary>
        public Reg AllocateKernelObject(T o)
        {
            ushort freeKOHandle = 0;

            if (lowestFreeKO - hunkBase < kernelObject.Length)
            {
                freeKOHandle = (ushort)lowestFreeKO;
                kernelObject[lowestFreeKO - hunkBase] = o;
                lowestFreeKO++;
                FindNewLowest();
            }
            else
            {
                // Reached once all 1000 slots are in use.
                throw new OutOfMemoryException("Out of typed object space");
            }

            return new Reg(SegmentId, freeKOHandle);
        }

        // Used to restore all kernel objects during savegame restore.
        public void AllocateKernelObjectAt(Reg reg, T o)
        {
            // Rejects a handle below hunkBase, past the table, or on an occupied slot, so a
            // restore cannot overwrite a live object.
            ushort value = reg.Value;

            if (value < hunkBase)
            {
                throw new InvalidOperationException("Invalid typed heap handle: " + reg);
            }

            if (value - hunkBase >= kernelObject.Length)
            {
                throw new InvalidOperationException("Typed heap handle is too large: " + reg);
            }

            if (kernelObject[value - hunkBase] != null)
            {
                throw new InvalidOperationException("Corrupt typed heap.");
            }

            kernelObject[value - hunkBase] = o;
            // The cursor moves only when the filled slot was its own. Filling a slot above it
            // leaves the cursor on a free slot that is still lower.
            if (lowestFreeKO == value)
            {
                lowestFreeKO++;
                FindNewLowest();
            }
        }

        /// <summary>
        /// A handle outside the table yields null instead of an index error. With throwIfNotFound
        /// false, an empty slot also returns null.
        /// </summary>
        public T GetKernelObject(Reg handle, bool throwIfNotFound = true)
        {
            T o = null;
            if (handle.Value >= hunkBase && handle.Value - hunkBase < kernelObject.Length)
            {
                o = kernelObject[handle.Value - hunkBase];
            }

            if (throwIfNotFound && o == null)
            {
                throw new InvalidOperationException("Invalid typed handle " + handle);
            }

            return o;
        }

        // When state is disposed we can snoop the table to see historically if
        // it had a reference.
        public T GetDisposedKernelObject(Reg handle)
        {
            // Returns the last object freed at this handle. It gives null when debugging is off or
            // nothing was freed there; reallocating the handle does not remove the entry.
            T o = null;
            if (debugDisposedObjects != null)
            {
                debugDisposedObjects.TryGetValue(handle.Value, out o);
            }
            return o;
        }

        /// <summary>
        /// Tries the live table first and falls back to the disposed record, setting isDisposed
        /// only when the object came from that record.
        /// </summary>
        public T GetDebugKernelObject(Reg handle, out bool isDisposed)
        {
            isDisposed = false;
            T o = GetKernelObject(handle, throwIfNotFound: false);
            if (o == null)
            {
                o = GetDisposedKernelObject(handle);
                if (o != null)
                {
                    isDisposed = true;
                }
            }

            return o;
        }

        public void FreeKernelObject(Reg handle)
        {
            if (handle.Value == 0)
            {
                // Backwards compatibility: freeing 0 is an ignored noop.
                return;
            }
            T o = null;
            if (handle.Value - hunkBase < kernelObject.Length)
            {
                o = kernelObject[handle.Value - hunkBase];
            }

            // Freeing a slot that is already empty throws, so a double free is caught here.
            if (o == null)
            {
                throw new InvalidOperationException("Invalid typed handle " + handle);
            }

            // Recorded before the slot is cleared; a later free at the same handle replaces the
            // earlier record.
            if (debugDisposedObjects != null)
            {
                debugDisposedObjects[handle.Value] = o;
            }
            kernelObject[handle.Value - hunkBase] = null;
            // Pulls the cursor down so the next allocation reuses the lowest gap; for example,
            // with the cursor at 1005, freeing 1002 sets it to 1002.
            if (lowestFreeKO > handle.Value)
            {
                lowestFreeKO = handle.Value;
            }
        }

        /// <summary>
        /// Yields lazily, so changes to the table made between steps show up in later results.
        /// </summary>
        public IEnumerable<KeyValuePair<Reg, T>> EnumerateObjects()
        {
            for (int i = 0; i < kernelObject.Length; i++)
            {
                if (kernelObject[i] != null)
                {
                    yield return new KeyValuePair<Reg, T>(
                      new Reg(SegmentId, (ushort)(i + hunkBase)), kernelObject[i]);
                }
            }
        }
    }
}
