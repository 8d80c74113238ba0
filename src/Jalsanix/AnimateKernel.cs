/*
 * Runs one Animate kernel call as a resumable state machine. _Initialize picks the starting stage
 * from the arguments, and Continue then works through the stages in order: send doit to each cast
 * member, build and sort the draw list, draw it, run any picture transition, update the screen,
 * and send delete to disposed members. Whenever a script send yields, Continue returns Yield and
 * the next call resumes at the same stage. Between calls the stages share kernel.castListWorker,
 * kernel.lastCast, kernel.inAnimate and kernel.picNotValid.
 */
using UnityEngine;

namespace Jalsanix
{
	internal class AnimateKernel : CallKInstructionStateFrame
	{
		private Kernel kernel;
		private GraphicsSystem graphics;
		/// <summary>
		/// Starts as kernel.picNotValid and goes up by one in PostDoits for each entry that needs
		/// the background redrawn. Any nonzero value triggers _AnimateUpdateThePic and is also
		/// passed to _UpdateScreen.
		/// </summary>
		private ushort oldPicInvalid;
		private ushort doitSelector;
		private ushort deleteSelector;
		private SCILinkedList castList;
		private enum AnimateStage
		{
			Doits,
			PostDoits,
			PicTransitionsPre,
			PicTransitions,
			PicTransitionsPost,
			RestoreAndDeletePre,
			RestoreAndDelete,
			Done
		}
		private AnimateStage stage;
		/// <summary>
		/// Cursor into the cast list, so that TheDoits can resume at the next member after a send
		/// yields.
		/// </summary>
		private System.Collections.Generic.LinkedListNode<NodeData> doitNode;
		private bool oldCursorVisible;
		/// <summary>
		/// Index into castListWorker that RestoreAndDelete walks down toward 0; it is kept across
		/// yields.
		/// </summary>
		private int iRestoreAndDelete;

		public AnimateKernel()
		{
		}

		protected override void _Initialize()
		{
			kernel = interpreter.Kernel;
			graphics = kernel.Graphics;
			// Starting at Done makes Continue skip every stage but still run its closing block,
			// which undoes the inAnimate increment below.
			stage = AnimateStage.Done;

			// Must clear these prior to every animate call, otherwise the display map system will not work.
			graphics.ClearDisplacementMaps();

			if (kernel.changeCGAEmulation)
			{
				interpreter.Settings.CGAEmulation = kernel.nextCGAEmulation;
				kernel.changeCGAEmulation = false;
			}

			// Decremented only when Continue finishes with Done, so it stays raised for the whole
			// call, yields included.
			kernel.inAnimate++;

			oldPicInvalid = kernel.picNotValid;

			// Entries kept from the previous Animate go back to the pool here, before the list
			// that holds them is cleared.
			foreach (AnimateEntry ae in kernel.lastCast)
				kernel.ReturnAnimateEntry(ae);

			kernel.lastCast.Clear();

			// Arg 0 is the cast list. Without it the call only runs a pending picture transition,
			// or nothing at all.
			if (GetParamCount() > 0 && GetArg(0) != Reg.Null)
			{
				if (!interpreter.Selectors.GetNumber("doit", out doitSelector))
					throw new System.InvalidOperationException("Can't find doit selector");
				if (!interpreter.Selectors.GetNumber("delete", out deleteSelector))
					throw new System.InvalidOperationException("Can't find delete selector");
				// to permit segment moving, it is necessary to grab the object bases now, because DoIt() can cause heap re-arranging
				castList = interpreter.GetListHeap(GetArg(0)).GetKernelObject(GetArg(0), true);
				// A nonzero arg 1 means doit is sent to every member first; otherwise drawing
				// starts at once from the current state.
				bool cycle = GetParamCount() > 1 ? GetArg(1).GetImmediate(null) != 0 : false;
				if (cycle)
				{
					doitNode = castList.First;
					stage = AnimateStage.Doits;
				}
				else
				{
					stage = AnimateStage.PostDoits;
				}
			}
			else if (kernel.picNotValid != 0)
			{
				stage = AnimateStage.PicTransitionsPre;
			}

			kernel.Graphics.RefreshBackground();
		}

		public override StepResult Continue()
		{
			StepResult doRes = StepResult.Done;
			// Each finished stage jumps straight to the next within the same Continue. A stage
			// that yields breaks out with stage unchanged, so the next Continue re-enters that
			// stage.
			switch (stage)
			{
				case AnimateStage.Doits:
					doRes = TheDoits();
					if (doRes != StepResult.Yield)
					{
						stage = AnimateStage.PostDoits;
						goto case AnimateStage.PostDoits;
					}
					break;

				case AnimateStage.PostDoits:
					doRes = PostDoits();
					if (doRes != StepResult.Yield)
					{
						stage = AnimateStage.PicTransitionsPre;
						goto case AnimateStage.PicTransitionsPre;
					}
					break;

				case AnimateStage.PicTransitionsPre:
					// Reads the current picNotValid rather than the value saved in oldPicInvalid.
					if (kernel.picNotValid != 0)
					{
						PicTransitionsPre();
						stage = AnimateStage.PicTransitions;
						goto case AnimateStage.PicTransitions;
					}
					else
					{
						stage = AnimateStage.RestoreAndDeletePre;
						goto case AnimateStage.RestoreAndDeletePre;
					}

				case AnimateStage.PicTransitions:
					doRes = PicTransitions();
					if (doRes != StepResult.Yield)
					{
						stage = AnimateStage.RestoreAndDeletePre;
						goto case AnimateStage.RestoreAndDeletePre;
					}
					break;

				case AnimateStage.RestoreAndDeletePre:
					RestoreAndDeletePre();
					stage = AnimateStage.RestoreAndDelete;
					goto case AnimateStage.RestoreAndDelete;

				case AnimateStage.RestoreAndDelete:
					doRes = RestoreAndDelete();
					if (doRes != StepResult.Yield)
					{
						stage = AnimateStage.Done;
						doRes = StepResult.Done;
					}
					break;

				default:
					break;
			}

			// Yield leaves both the display flag and inAnimate untouched until the call really
			// ends.
			if (doRes == StepResult.Done)
			{
				graphics.DisplayDirty = true;

				kernel.inAnimate--;
			}

			return doRes;
		}

		private StepResult TheDoits()
		{
			StepResult theDoitsRes = StepResult.Done;
			// doitNode has already moved on when a send yields, so resuming continues with the
			// following member.
			while (theDoitsRes != StepResult.Yield && doitNode != null)
			{
				theDoitsRes = StepResult.Done;
				Accessor o = new Accessor(doitNode.Value.Value, interpreter.ClassHelper);
				// Frozen members get no doit.
				if ((o.signal & SignalBits.Frozen) == 0)
				{
					// Pushes the selector and an argument count of 0, which is the 4 bytes passed
					// to DoSend.
					context.Push(Reg.MakeImmediate(doitSelector));
					context.Push(Reg.MakeImmediate(0));
					theDoitsRes = Instruction.DoSend(interpreter, o.HeapPtr, 4, o.HeapPtr);
				}
				doitNode = doitNode.Next;
			}

			// Fetches the list again once all sends finish, so later stages see it as the sends
			// left it.
			if (theDoitsRes == StepResult.Done)
				castList = interpreter.GetListHeap(GetArg(0)).GetKernelObject(GetArg(0), false);

			return theDoitsRes;
		}

		/// <summary>
		/// Returns the old entries to the pool, then borrows one entry per cast node. Each entry's
		/// index is its position in the script list and serves as the final sort tie-break.
		/// </summary>
		private void FillCastList(System.Collections.Generic.List<AnimateEntry> list, SCILinkedList castList)
		{
			foreach (AnimateEntry ae in list)
				kernel.ReturnAnimateEntry(ae);

			list.Clear();

			if (castList != null)
			{
				for (System.Collections.Generic.LinkedListNode<NodeData> node = castList.First; node != null; node = node.Next)
				{
					Accessor theO = new Accessor(node.Value.Value, interpreter.ClassHelper);
					list.Add(kernel.BorrowAnimateEntry(theO, list.Count));
				}
			}
		}

		/// <summary>
		/// Orders by PosY, then z, then original index. For example, y 40 comes before y 50, and
		/// two entries with y 40 and z 0 keep their list order.
		/// </summary>
		private static int CastListSort(AnimateEntry one, AnimateEntry two)
		{
			int ret = one.accessor.PosY - two.accessor.PosY;
			if (ret == 0)
			{
				// The sort here must  be stable, and so must consider the original order of the objects in the kernel list if
				// they are at the same y and z.
				ret = one.accessor.z_Optional - two.accessor.z_Optional;
				if (ret == 0)
				{
					ret = one.Index - two.Index;
				}
			}

			return ret;
		}

		private StepResult PostDoits()
		{
			// A non-empty worker list means another Animate has not finished, so the call records
			// a fatal error and stops.
			if (kernel.castListWorker.Count != 0)
			{
				interpreter.FatalError = "Recursive Animate";
				return StepResult.Yield;
			}

			// Fill cast list
			FillCastList(kernel.castListWorker, castList);

			// Sort it
			kernel.castListWorker.Sort(CastListSort);

			for (int i = 0; i < kernel.castListWorker.Count; ++i)
			{
				AnimateEntry ae = kernel.castListWorker[i];
				ae.celRect = kernel.SetNowSeenHelper(ae.accessor, out ae.celRectF);
				// Entries without FixedPri get a priority derived from their y position.
				if (!ae.signal.IsSet(SignalBits.FixedPri))
				{
					ae.accessor.SetPriority(graphics.PriorityFromYCoord(ae.accessor.PosY));
					ae.priority = ae.accessor.priority;
				}

				// For NoUpdate entries, a pending update, forced update, AlwaysUpdate, or a
				// Hidden/Remove mismatch requires a background redraw. Updated is then cleared.
				if (ae.signal.IsSet(SignalBits.NoUpdate))
				{
					if (ae.signal.IsAny(SignalBits.Updated | SignalBits.ForceUpdate) ||
						(ae.signal.IsSet(SignalBits.Hidden) && !ae.signal.IsSet(SignalBits.Remove)) ||
						(!ae.signal.IsSet(SignalBits.Hidden) && ae.signal.IsSet(SignalBits.Remove)) ||
						ae.signal.IsSet(SignalBits.AlwaysUpdate))
					{
						oldPicInvalid++;
					}
					ae.signal &= ~SignalBits.Updated;
				}
				else
				{
					if (ae.signal.IsAny(SignalBits.StopUpdate | SignalBits.AlwaysUpdate))
					{
						oldPicInvalid++;
					}
					SignalBits oldsig = ae.signal;
					ae.signal = ae.signal & ~SignalBits.ForceUpdate;
					ae.signal = ae.signal & ~SignalBits.ForceUpdate;
					if (ae.signal.IsSet(SignalBits.ForceUpdate))
						Debug.Log($"went from {(ushort)oldsig:x4} to {(ushort)ae.signal:x4}");
				}
			}

			if (oldPicInvalid != 0)
			{
				kernel._AnimateUpdateThePic(kernel.castListWorker, graphics.Port);
			}

			// Entries that are neither Hidden nor AlwaysUpdate are drawn and kept in lastCast,
			// where they stay borrowed until the next Animate. The rest are marked so
			// RestoreAndDelete returns them to the pool.
			foreach (AnimateEntry ae in kernel.castListWorker)
			{
				if (!ae.signal.IsAny(SignalBits.Hidden | SignalBits.AlwaysUpdate))
				{
					kernel._DrawCelWorker(ae);
					ae.showBitsFlag = true;
					ae.signal &= ~SignalBits.DelayedUpdate;
					kernel.lastCast.Add(ae);
				}
				else
				{
					ae.MarkForRemoval = true;
				}
			}

			return StepResult.Done;
		}

		private void PicTransitionsPre()
		{
			// Saved so that the cursor's visibility can be restored once the transition completes.
			oldCursorVisible = kernel.IsCursorVisible;
		}

		private StepResult PicTransitions()
		{
			StepResult ret = graphics.DoTransition(context);
			if (ret == StepResult.Done)
			{
				// picNotValid is cleared only when the transition reports Done.
				kernel.picNotValid = 0;
				kernel.IsCursorVisible = oldCursorVisible;
			}
			return ret;
		}

		private void RestoreAndDeletePre()
		{
			// The screen is updated first, and only then is each entry's working signal written
			// back to its object.
			kernel._UpdateScreen(kernel.castListWorker, oldPicInvalid);
			// Put old signal back
			foreach (AnimateEntry ae in kernel.castListWorker)
				ae.accessor.signal = ae.signal;

			iRestoreAndDelete = kernel.castListWorker.Count - 1;
		}

		private StepResult RestoreAndDelete()
		{
			// Deletes dead objects, by getting their delete method invoked.
			StepResult callback = StepResult.Done;
			// Walks from last to first, sending delete to entries with DisposeMe, and stops early
			// on a yield.
			while (iRestoreAndDelete >= 0 && callback != StepResult.Yield)
			{
				Accessor o = kernel.castListWorker[iRestoreAndDelete].accessor;
				SignalBits signal = o.signal;
				if (signal.IsSet(SignalBits.DisposeMe))
				{
					context.Push(Reg.MakeImmediate(deleteSelector));
					context.Push(Reg.MakeImmediate(0));
					callback = Instruction.DoSend(interpreter, o.HeapPtr, 4, o.HeapPtr);
				}

				iRestoreAndDelete--;
			}

			// Once every delete has completed, this copies the cast info, returns the marked
			// entries and empties the worker list, which lets the next Animate pass its recursion
			// check.
			if (callback == StepResult.Done)
			{
				interpreter.CopyCastInfo(kernel.castListWorker);

				for (int i = kernel.castListWorker.Count - 1; i >= 0; --i)
				{
					if (kernel.castListWorker[i].MarkForRemoval)
					{
						kernel.ReturnAnimateEntry(kernel.castListWorker[i]);
					}
				}

				kernel.castListWorker.Clear();
			}
			return callback;
		}
	}
}
