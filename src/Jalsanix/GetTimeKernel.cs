/*
 * With a non-null first argument, returns the local seconds since midnight at once; otherwise
 * Continue returns interpreter ticks, yielding instead once more than 20 calls have been counted
 * in the current update cycle.
 */
namespace Jalsanix {
	class GetTimeKernel : CallKInstructionStateFrame {
		private bool done;
		private const int MaxNumberOfGetTimesInAnUpdateCycle = 20;

		protected override void _Initialize() {
			done = false;

			if(GetParamCount() > 0 && GetArg(0) != Reg.Null) {
				// SCI0/1: get system time
				// Seconds since midnight, taken from the current local time.
				System.DateTime time = System.DateTime.Now;
				ushort timeInSeconds = (ushort) (time.Second + time.Minute * 60 + time.Hour * 3600);
				returnValue = Reg.MakeImmediate(timeInSeconds);
				done = true;
			}
		}

		public override StepResult Continue() {
			if(done) {
				return StepResult.Done;
			}

			interpreter.Kernel.numberOfTimesGetTimeCalledThisCycle++;
			// The counter lives on the kernel and this class never resets it, so the 21st and
			// later calls keep yielding and are counted again each time Continue runs.
			if(interpreter.Kernel.numberOfTimesGetTimeCalledThisCycle > MaxNumberOfGetTimesInAnUpdateCycle) {
				return StepResult.Yield;
			}
			returnValue = Reg.MakeImmediate(interpreter.Ticks);
			return StepResult.Done;
		}
	}
}
