/*
 * Kernel call that fetches one event matching a type mask, copies its modifiers, position, type
 * and message into the script's event object, and returns true unless the event is null. A null
 * result while peeking makes Continue yield once before finishing.
 */
using UnityEngine;

namespace Jalsanix {
	class GetEventKernel : CallKInstructionStateFrame {
		private bool shouldYield;

		protected override void _Initialize() {
			shouldYield = false;
			EventType mask = (EventType)GetArg(0).GetImmediate();
			bool peek = false;
			if((mask & EventType.Peek) != EventType.Null) {
				peek = true;
				// The Peek bit only selects peek mode, so it is stripped before the mask reaches
				// GetEventHelper.
				mask &= ~EventType.Peek;
			}
			Accessor eventObject = new Accessor(GetArg(1), interpreter.ClassHelper);
			Event e = new Event();
			returnValue = interpreter.Kernel.GetEventHelper(mask, peek, ref e) ? Reg.True : Reg.False;
			eventObject.modifiers = e.Modifiers;
			eventObject.PosX = e.x;
			eventObject.PosY = e.y;
			eventObject.type = e.Type;
			eventObject.message = e.Message;
			eventObject.claimed = 0;
			if(peek && e.Type == EventType.Null) {
				// Keep asking Peek instead of freezing the game until we get something non-null.
				shouldYield = true;
			}
			returnValue = e.Type == EventType.Null ? Reg.False : Reg.True;
		}

		public override StepResult Continue() {
			if(shouldYield) {
				shouldYield = false;
				return StepResult.Yield;
			}
			return StepResult.Done;
		}
	}
}
