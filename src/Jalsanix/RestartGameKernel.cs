namespace Jalsanix {
	/// <summary>
	/// Marks the game for restart and yields forever; the restart takes over the running frame.
	/// </summary>
	class RestartGameKernel : CallKInstructionStateFrame {

		protected override void _Initialize() {
			interpreter.IsGameRestarting = true;
			// kernel history isn't cleared when restarting because the commandLog isn't used in
			//    subsequent restores - it is only relevant for the current 'session'
			interpreter.Kernel._ResetStateBeforeLoading(false);
			interpreter.MarkForRestart();
		}

		public override StepResult Continue() {
			return StepResult.Yield;
		}
	}
}
