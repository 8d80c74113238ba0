/*
 * Executes one send, a sequence of selector groups addressed to one object. Initialize walks the
 * pushed parameters, folds any rest modifier into the first group's count and records each group's
 * selector, count and positions. Continue then handles the groups in order, reading or writing a
 * property directly, or pushing a stack frame and an InstructionOperationFrame to run a method and
 * popping that frame on the next pass. Uninitialize resets the stack pointer to the parameter
 * start and pops the send frame pushed in Initialize.
 */
using System.Collections.Generic;

namespace Jalsanix {
	class SendOperationFrame : OperationStateFrame {
		/// <summary>
		/// One selector's part of the send: paramCountAddress holds its argument count and becomes
		/// the method's parameter base, and paramPos is its first argument.
		/// </summary>
		private struct SendGroup {
			public ushort selector;
			public ushort paramCount;
			public Reg paramCountAddress;
			/// <summary>
			/// Property index of the selector on the target, or -1 when the selector is treated as
			/// a method.
			/// </summary>
			public int variableIndex;
			public Reg paramPos;
		}

		private List<SendGroup> sendGroups = new List<SendGroup>();
		private Interpreter interpreter;
		private Reg objectAddressForMethods;
		private Reg originalObject;
		private Object obj;
		private ExecutionContext context;
		private ClassHelper classHelper;
		private Reg paramStart;
		private int sendGroupIndex;
		/// <summary>
		/// True after a method was started for the current group, so the next pass pops its frame
		/// and moves on.
		/// </summary>
		private bool needToPop;
		private Reg saveStackPtr;

		public override void Uninitialize() {
			context.StackPtr = paramStart;
			context.PopSendFrame();
		}

		public void Initialize(Interpreter interpreter, Reg objectAddressForMethods, ushort paramByteCount, Reg originalObject) {
			this.objectAddressForMethods = objectAddressForMethods;
			this.interpreter = interpreter;
			classHelper = interpreter.ClassHelper;
			this.originalObject = originalObject;

			context = interpreter.ExecutionContext;

			sendGroups.Clear();
			sendGroupIndex = 0;
			needToPop = false;
			saveStackPtr = Reg.Null;

			obj = interpreter.GetObject(originalObject);
			if(obj == null) {
				interpreter.FatalError = string.Format("Invalid send target: {0}", originalObject);
				interpreter.IsPaused = true;
			} else {
				context.PushSendFrame();
				// Counts are in 16-bit words, and rest values already sit on the stack below the
				// block: 6 bytes with rest 2 give 5 words starting 10 bytes below StackPtr.
				int paramCount = paramByteCount / sizeof(ushort);
				paramCount += context.RestModifier;
				paramStart = context.StackPtr - paramByteCount - 2 * context.RestModifier;
				Reg paramReg = paramStart;
				bool addedRests = false;
				// Parsing stops early once a fatal error has been set.
				while(paramCount > 0 && interpreter.FatalError == null) {
					ushort selector = context.Get(paramReg).GetImmediate();
					paramReg += sizeof(ushort);
					--paramCount;
					Reg paramCountAddress = paramReg;
					ushort paramCountValue = context.Get(paramCountAddress).GetImmediate();
					// Only the first group takes the rest values, since the modifier is cleared
					// once added; the stored count is rewritten so the method's parameter count
					// includes them.
					if(context.RestModifier > 0) {
						context.Set(paramCountAddress, Reg.MakeImmediate((ushort)(paramCountValue + context.RestModifier)));
						paramCountValue += context.RestModifier;
						context.RestModifier = 0;
						addedRests = true;
					}
					paramReg += sizeof(ushort);
					--paramCount;
					int variableIndex = obj.GetVariableIndex(selector);
					SendGroup group = new SendGroup();
					group.paramCount = paramCountValue;
					group.selector = selector;
					group.variableIndex = variableIndex;
					group.paramPos = paramReg;
					group.paramCountAddress = paramCountAddress;
					sendGroups.Add(group);
					// Skips this group's arguments to reach the next selector; a group with count
					// 2 spans 8 bytes in all.
					paramReg += (ushort)(sizeof(ushort) * paramCountValue);
					paramCount -= paramCountValue;
				}
			}
		}

		private void CollectParseAnalytics(SendGroup group) {
			if(interpreter.GetDebugSettings().CollectParseAnalytics) {
				ParseFailType type = ParseFailType.None;
				string line = interpreter.Vocabulary.LastUserInput;
				if(group.selector == interpreter.wordFailSelector) {
					type = ParseFailType.Word;
					line = interpreter.ReadString(context.Get(group.paramPos)) + ": " + line;
				} else if(group.selector == interpreter.pragmaFailSelector) {
					type = ParseFailType.Pragma;
				} else if(group.selector == interpreter.syntaxFailSelector) {
					type = ParseFailType.Syntax;
				}
				if(type != ParseFailType.None) {
					interpreter.GetDebugSettings().ReportFailedInput((int)context.GetGlobal(Kernel.CurrentRoomGlobalIndex).Value, type, line);
				}
			}
		}

		public override StepResult Continue() {
			// A fatal error from Initialize or from a missing method keeps this frame yielding.
			if(interpreter.FatalError != null) {
				return StepResult.Yield;
			}

			StepResult stepResult = StepResult.Done;
			while(stepResult != StepResult.Yield && sendGroupIndex < sendGroups.Count) {
				if(needToPop) {
					needToPop = false;
					context.PopStackFrame();
					context.StackPtr = saveStackPtr;
					++sendGroupIndex;
				} else {
					SendGroup group = sendGroups[sendGroupIndex];
					if(group.variableIndex != -1) {
						// With no arguments the property is read into Acc; otherwise the first
						// argument is written to it.
						if(group.paramCount == 0) {
							context.Acc = obj.GetProperty(group.variableIndex);
						} else {
							obj.SetProperty(group.variableIndex, context.Get(group.paramPos), interpreter);
						}
						++sendGroupIndex;
					} else {
						// Saved so the method's stack use is undone when its frame is popped.
						saveStackPtr = context.StackPtr;

						CollectParseAnalytics(group);

						Reg localObjectAddress;
						// Method lookup starts at objectAddressForMethods, which may differ from
						// the target; localObjectAddress receives the object the code is found on.
						Reg functionAddress = classHelper.CheckCodeAddressForMethod(objectAddressForMethods, group.selector, out localObjectAddress);
						if(functionAddress == Reg.Null) {
							interpreter.FatalError = string.Format("Object: {0} doesn't have selector ${1:x4}", objectAddressForMethods, group.selector);
							interpreter.IsPaused = true;
							stepResult = StepResult.Yield;
						}
						if(stepResult != StepResult.Yield) {
							context.PushStackFrame(true);
							needToPop = true;
							context.SetInstructionPtr(functionAddress);

							DebugInfo debugInfo = new DebugInfo();
							debugInfo.CodeObject = localObjectAddress;
							debugInfo.MethodSelector = group.selector;
							debugInfo.Type = DebugInfoType.Send;
							debugInfo.FunctionAddress = functionAddress;
							context.DebugInfo = debugInfo;

							// The method runs with the original target as current object but with
							// locals taken from the object the code was found on.
							context.CurrentObject = originalObject;
							context.VarLocal = classHelper.GetLocalVarAddress(localObjectAddress);
							context.MaxLocal = interpreter.GetNumberOfLocalVars(context.VarLocal);
							context.VarParam = group.paramCountAddress;
							// Parameters are addressed from the count word, so there are count + 1
							// slots.
							context.MaxParam = (ushort)(group.paramCount + 1);
							context.VarTemp = context.StackPtr;
							context.MaxTemp = context.GetCurrentSendFrameMaxTempVarIndices();

							InstructionOperationFrame instructionState = interpreter.poolInstructionOperationFrame.BorrowTyped();
							context.PushStateFrame(instructionState);
							instructionState.Initialize(interpreter);
							bool breakpointOnSend = false;
							// A provisional breakpoint that matches this selector and the name of
							// the lookup class stops before the method's first instruction runs.
							if(interpreter.Breakpoints.Count > 0) {
								foreach(Breakpoint breakpoint in interpreter.Breakpoints) {
									if(breakpoint.Active &&
										(breakpoint.Type & BreakpointType.Provisional) != 0) {
										if(breakpoint.ProvisionalSymbol.Selector == sendGroups[sendGroupIndex].selector) {
											if(breakpoint.ProvisionalSymbol.ClassName == classHelper.GetName(objectAddressForMethods)) {
												breakpointOnSend = true;
												interpreter.BreakpointHit = interpreter.Breakpoints.IndexOf(breakpoint);
											}
										}
									}
								}
							}
							if(breakpointOnSend) {
								stepResult = StepResult.Yield;
							} else {
								// Runs the method now; when it finishes without yielding, the next
								// pass pops its frame.
								stepResult = context.ContinueAndPopCurrentStateFrameIfDone();
							}
						}
					}
				}
			}
			return stepResult;
		}
	}
}
