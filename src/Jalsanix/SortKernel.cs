/*
 * Kernel call that sorts the elements of one list object into another. Each element is sent doit
 * on the sort code object, the signed value left in Acc is its rank, and after all are ranked the
 * elements are appended to the destination list in ascending rank order. The source's size is
 * copied to the destination. If a doit send yields, its rank is read from Acc on the next Continue
 * and the walk resumes at the following element.
 */
using System.Collections.Generic;
using System.Linq;

namespace Jalsanix {
	class SortKernel : CallKInstructionStateFrame {
		private ushort doitSelector;
		private SCILinkedList sourceList;
		private SCILinkedList destList;
		private Reg sortCode;
		private LinkedListNode<NodeData> current;
		private bool isContinuing;
		private List<ObjectAndRank> objectsAndRank = new List<ObjectAndRank>();

		private struct ObjectAndRank {
			public Reg Object;
			public short Rank;

			public ObjectAndRank(Reg obj, short rank) {
				Object = obj;
				Rank = rank;
			}
		}
		private System.Comparison<ObjectAndRank> sortComparer;

		public SortKernel() {
			sortComparer = new System.Comparison<ObjectAndRank>(CompareRank);
		}

		/// <summary>
		/// Ranks 5 and 3 give 2, so the rank 3 element goes first; equal ranks fall back to
		/// descending object Value. The rank difference is taken in int, so two shorts cannot
		/// overflow it.
		/// </summary>
		private int CompareRank(ObjectAndRank a, ObjectAndRank b) {
			// A negative IComparer will leave b before a. Reverse from C behavior to
			// get the full 0-32767 range instead of -32768 to 32767
			int diff = a.Rank - b.Rank;
			if(diff == 0) {
				// Same rank? Use original last-in-first-out order
				return b.Object.Value - a.Object.Value;
			} else {
				return diff;
			}
		}

		/// <summary>
		/// Gives a list object without elements a new kernel list, so both lists can be read and
		/// appended to.
		/// </summary>
		private void EnsureElements(Accessor list) {
			if(list.elements == Reg.Null) {
				list.elements = interpreter.Kernel.NewListHelper();
			}
		}

		protected override void _Initialize() {
			// A missing doit selector sets a fatal error, but initialization still goes on.
			if(!interpreter.Selectors.GetNumber("doit", out doitSelector)) {
				interpreter.FatalError = "Can't find doit selector";
			}

			Accessor sourceAccessor = new Accessor(GetArg(0), interpreter.ClassHelper);
			EnsureElements(sourceAccessor);
			Accessor destAccessor = new Accessor(GetArg(1), interpreter.ClassHelper);
			EnsureElements(destAccessor);
			sourceList = interpreter.GetListHeap(sourceAccessor.elements).GetKernelObject(sourceAccessor.elements);
			destList = interpreter.GetListHeap(destAccessor.elements).GetKernelObject(destAccessor.elements);
			destAccessor.size = sourceAccessor.size;

			sortCode = GetArg(2);

			current = sourceList.First;
			objectsAndRank.Clear();
			isContinuing = false;
		}

		public override StepResult Continue() {
			if(isContinuing) {
				// grab the rank one, AccValue is the rank of the previous element
				ObjectAndRank lastEntry = objectsAndRank[objectsAndRank.Count - 1];
				lastEntry.Rank = context.Acc.GetSImmediate(interpreter);
				objectsAndRank[objectsAndRank.Count - 1] = lastEntry;
			}
			isContinuing = false;
			StepResult stepResult = StepResult.Done;
			while(stepResult == StepResult.Done && current != null) {
				Reg objectToBeRanked = current.Value.Value;

				context.Push(Reg.MakeImmediate(doitSelector));
				context.Push(Reg.MakeImmediate(1));
				context.Push(objectToBeRanked);
				stepResult = Instruction.DoSend(interpreter, sortCode, sizeof(ushort) * 3, sortCode);
				// When the send yields, Acc does not yet hold the rank, so this entry is corrected
				// at the start of the next Continue.
				objectsAndRank.Add(new ObjectAndRank(objectToBeRanked, context.Acc.GetSImmediate(interpreter)));
				current = current.Next;
			}
			if(stepResult != StepResult.Yield) {
				// Sorting and appending happen only once every element has been ranked.
				objectsAndRank.Sort(sortComparer);
				foreach(ObjectAndRank i in objectsAndRank) {
					Reg node = interpreter.Kernel.NewNodeHelper(i.Object, i.Object);
					interpreter.Kernel.AddToEndHelper(destList, node);
				}
			} else {
				isContinuing = true;
			}
			return stepResult;
		}
	}
}
