/*
 * Kernel call that returns its argument after yielding that many times, at least once: 2 yields on
 * the first two Continue calls and finishes on the third, and 0 yields once.
 */
namespace Jalsanix {
	class WaitKernel : CallKInstructionStateFrame {
		private float framesToWait;
		private bool shouldYield;

		protected override void _Initialize() {
			Reg framesReg = GetArg(0);
			returnValue = framesReg;
			framesToWait = framesReg.GetImmediate();
			shouldYield = true;
		}

		public override StepResult Continue() {
			--framesToWait;
			if(shouldYield) {
				shouldYield = false;
				return StepResult.Yield;
			}
			return framesToWait >= 0 ? StepResult.Yield : StepResult.Done;
		}
	}
}
