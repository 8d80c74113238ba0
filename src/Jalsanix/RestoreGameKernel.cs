/*
 * Kernel call that resets kernel state, opens the save file named by the second argument as three
 * digits, so 7 becomes 007.save, and loads the game from it. On a successful load each clone's
 * script is loaded, referenced and recorded against the clone, and Continue marks the interpreter
 * for restore and yields; otherwise the call returns false at once.
 */
using System.Collections.Generic;

namespace Jalsanix {
	class RestoreGameKernel : CallKInstructionStateFrame {
		private Kernel kernel;
		private bool restore;

		protected override void _Initialize() {
			kernel = interpreter.Kernel;
			restore = false;
			kernel._ResetStateBeforeLoading(true);
			int saveId = GetArg(1).GetImmediate();
			string filename = string.Format("{0:d3}.save", saveId);
			ushort fileHandle = kernel.fileSystem.FOpen(filename, FileModes.Open, true);
			// Handle 0 means the file could not be opened.
			if(fileHandle != 0) {
				if(interpreter.LoadGame(kernel.fileSystem.GetStream(fileHandle))) {

					foreach(KeyValuePair<Reg, Object> entry in interpreter.GetCloneHeap().EnumerateObjects()) {
						ushort segment = entry.Value.FunctionTableAddress.Segment;
						Script script = interpreter.LoadScript(segment);
						script.AddRef();
						kernel.cloneToScriptDependency[entry.Key] = script;
					}

					restore = true;
				}
				kernel.fileSystem.FClose(fileHandle);
			}
			returnValue = Reg.False;
		}

		public override StepResult Continue() {
			// Have to delay a tick because script fns are still running and needed.
			if(restore) {
				interpreter.MarkForRestore();
				return StepResult.Yield;
			}
			return StepResult.Done;
		}
	}
}
