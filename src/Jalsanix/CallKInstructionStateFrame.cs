namespace Jalsanix
{
	/// <summary>
	/// Base state frame for kernel calls: gives access to the call's arguments and cleans up the stack afterwards.
	/// </summary>
	internal abstract class CallKInstructionStateFrame : OperationStateFrame
	{
		protected Interpreter interpreter;
		protected ExecutionContext context;
		private ushort numParams;
		protected Reg returnValue;

		protected abstract void _Initialize();

		protected CallKInstructionStateFrame()
		{
		}

		public void Initialize(Interpreter interpreter, ushort numParams)
		{
			this.interpreter = interpreter;
			context = interpreter.ExecutionContext;
			returnValue = context.Acc;
			this.numParams = numParams;
			_Initialize();
		}

		protected Reg GetArg(int index)
		{
			// Arguments start one word past VarParam because the first word holds the argument
			// count; each word is 2 bytes.
			return context.Get(context.VarParam + (index + 1) * 2);
		}

		protected ushort GetParamCount()
		{
			return (ushort)(numParams - 1);
		}

		public override void Uninitialize()
		{
			Cleanup();
		}

		private void Cleanup()
		{
			context.PopStackFrame();
			// Drops the arguments from the stack after the frame is popped, then restores the
			// return value into Acc.
			context.StackPtr -= (ushort)(numParams * 2);
			context.Acc = returnValue;
		}
	}
}
