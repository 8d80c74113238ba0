/*
 * Enters a script function. Initialize works out where the arguments start, folds any pending rest
 * arguments into the argument count and sets the new frame's variable bases. Continue pushes a
 * single instruction frame the first time it runs. Uninitialize drops the arguments.
 */
namespace Jalsanix
{
	/// <summary>
	/// State frame for a call into script code.
	/// </summary>
	internal class CallOperationFrame : OperationStateFrame
	{
		private Interpreter interpreter;
		private ExecutionContext context;
		private Reg paramStart;
		private bool madeTheCall;

		public CallOperationFrame()
		{
		}

		public override void Uninitialize()
		{
			context.PopStackFrame();
			// Restoring the pointer to paramStart removes the arguments and the count slot.
			context.StackPtr = paramStart;
		}

		public void Initialize(Interpreter interpreter, Reg codeAddress, ushort paramByteCount, Reg varLocal, ushort maxLocal, DebugInfo debugInfo)
		{
			// The extra 2 bytes cover the argument-count slot.
			paramByteCount += 2;
			this.interpreter = interpreter;
			context = interpreter.ExecutionContext;
			madeTheCall = false;

			// For example, 4 bytes of arguments plus that slot with RestModifier 1 gives
			// paramStart = StackPtr - 8. The count stored there goes up by 1, and MaxParam becomes
			// 6/2 + 1 = 4.
			paramStart = context.StackPtr - paramByteCount - 2 * context.RestModifier;
			context.Set(paramStart, context.Get(paramStart) + context.RestModifier);
			ushort restModifier = context.RestModifier;
			// Reset so that rest arguments apply only to this call.
			context.RestModifier = 0;

			context.PushStackFrame(false);
			if (interpreter.FatalError != null)
			{
				// After a fatal error, marking the call as made makes Continue return Done without
				// running any code.
				madeTheCall = true;
				return;
			}

			context.SetInstructionPtr(codeAddress);
			context.VarLocal = varLocal;
			context.MaxLocal = maxLocal;
			context.VarParam = paramStart;
			context.MaxParam = (ushort)(paramByteCount / 2 + restModifier);
			context.VarTemp = context.StackPtr;
			context.MaxTemp = 0;
			debugInfo.FunctionAddress = codeAddress;
			context.DebugInfo = debugInfo;
		}

		public override StepResult Continue()
		{
			StepResult result = StepResult.Done;
			if (!madeTheCall)
			{
				madeTheCall = true;
				InstructionOperationFrame frame = interpreter.poolInstructionOperationFrame.BorrowTyped();
				context.PushStateFrame(frame);
				frame.Initialize(interpreter);
				result = context.ContinueAndPopCurrentStateFrameIfDone();
			}
			return result;
		}
	}
}
