/*
 * Runs script bytecode from the shared execution context: each pass decodes the instruction at the
 * instruction pointer, advances the pointer and calls the Do overload that matches the opcode's
 * operand count. The loop goes on until an instruction yields, the interpreter is paused, an
 * invalid opcode is met, a temporary breakpoint fires, or an exit opcode leaves the stack frame
 * depth at or below the depth recorded in Initialize. Initialize must run first, since it records
 * that depth and requests a breakpoint check before the next instruction.
 */
using UnityEngine;


namespace Jalsanix {
	class InstructionOperationFrame : OperationStateFrame {
		
		private Interpreter interpreter;
		private ExecutionContext context;
		private int stackFrameCountStart;
		public static long g_instructionCount; // For profiling

		public override void Uninitialize() {
		}

		public void Initialize(Interpreter interpreter) {
			this.interpreter = interpreter;
			context = interpreter.ExecutionContext;
			stackFrameCountStart = context.StackFrameCount;
			interpreter.CheckNextBreakpointBefore = true;
		}

		public override StepResult Continue() {
			StepResult finalResult = StepResult.Done;
			bool done = false;
			while(!done && finalResult == StepResult.Done) {
				// The heap is read for each instruction, as a restore can move the pointer into
				// another script's heap.
				ScriptHeap scriptHeap = context.GetCurrentInstructionHeap();
				Reg instructionReg = context.InstructionPtr;
				byte opcode = scriptHeap.ReadByte(instructionReg.Value);
				ushort operand0, operand1, operand2;
				Reg newRead;
				
				Instruction instruction = interpreter.GetInstructionAndCheckBreakpoints(scriptHeap, instructionReg, out operand0, out operand1, out operand2, out newRead);
				if(interpreter.IsPaused) {
					finalResult = StepResult.Yield;
				} else {
					if(instruction == null) {
						interpreter.FatalError = string.Format("Invalid opcode ${0:x4} at ${1}", opcode, instructionReg);
						finalResult = StepResult.Yield;
					} else {
						// The pointer is advanced before Do runs, so an instruction that sets
						// InstructionPtr itself replaces this advance.
						context.InstructionPtr = newRead;
						g_instructionCount++;

						switch(interpreter.operandCount[opcode]) {
							case 0:
								finalResult = instruction.Do(opcode);
								break;
							case 1:
								finalResult = instruction.Do(opcode, operand0);
								break;
							case 2:
								finalResult = instruction.Do(opcode, operand0, operand1);
								break;
							case 3:
								finalResult = instruction.Do(opcode, operand0, operand1, operand2);
								break;
						}
						// An exit opcode that unwinds a frame pushed after Initialize keeps the
						// loop running: with depth 3 at start and 4 now it continues, and only at
						// depth 3 or less does it end.
						if(interpreter.shouldExits[opcode] && context.StackFrameCount <= stackFrameCountStart) {
							done = true;
						}
					}
					bool temporaryBreakpointTriggered = (interpreter.TemporaryBreakpoint != null && interpreter.TemporaryBreakpoint.ShouldBreak(false, instruction, interpreter.ExecutionContext));
					if(temporaryBreakpointTriggered) {
						interpreter.IsPaused = true;
						finalResult = StepResult.Yield;
					}
				}
			}
			return finalResult;
		}
	}
}
