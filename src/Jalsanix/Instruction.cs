/*
 * Defines a bytecode instruction set: a base Instruction with one Do overload per operand count,
 * and one subclass per opcode that works on the accumulator (Acc), the value stack and the
 * instruction pointer held in a shared ExecutionContext. Register places each instance in an
 * opcode table. Initialize binds it to its interpreter, context and helpers, and also applies any
 * operand-size overrides that CalcOperandSize later reads. Binary arithmetic and comparison
 * opcodes pop the left operand from the stack, take the right operand from Acc and leave the
 * result in Acc. Calls and sends borrow a pooled state frame, push it, initialize it and let the
 * context run it, popping it if it finishes at once.
 */
using System;
using System.Reflection;

namespace Jalsanix
{
    // This is an opcode attribute used for subclasses of Instruction
    // It is needed for certain (debug) functions and has no impact on actual runtime logic/performance
    [AttributeUsage(AttributeTargets.Class)]
    internal class NameAttribute : Attribute
    {
        /// <summary>
        /// Display name read back by Instruction.ToString in place of the class name.
        /// </summary>
        string name;

        public NameAttribute(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }
    }

    // Subclasses of Instruction need to override following members: Opcode, NumberOfOperands, Do
    internal class Instruction
    {
        // Needed for certain instructions: get variable locations, get base addresses of scripts, etc
        protected Interpreter interpreter;
        // Needed for certain instructions: most of them will read/write variables, or manipulate the stack
        protected ExecutionContext context;
        /// <summary>
        /// Helpers handed in by Initialize; they stay null until it has run.
        /// </summary>
        protected ClassHelper classHelper;
        protected ScriptHelper scriptHelper;
        /// <summary>
        /// Public flag that defaults to true; nothing in this file reads it.
        /// </summary>
        public bool Profile = true;

        /// <summary>
        /// Per-operand size overrides, where -1 means no override. Subclasses set them in
        /// OverrideOperandSize, and CalcOperandSize prefers them over the size derived from the
        /// opcode byte.
        /// </summary>
        protected int operand1Size = -1;
        protected int operand2Size = -1;
        protected int operand3Size = -1;

        // Execute methods, for each type of instructions
        // Subclasses should override those, that match with their NumberOfOperands value
        public virtual StepResult Do(byte opcode, ushort operand1, ushort operand2, ushort operand3)
        {
            // Every base overload throws, so each subclass must override the overload matching its
            // NumberOfOperands; a caller that picks another overload gets NotImplementedException.
            throw new NotImplementedException();
        }
        public virtual StepResult Do(byte opcode, ushort operand1, ushort operand2)
        {
            throw new NotImplementedException();
        }
        public virtual StepResult Do(byte opcode, ushort operand1)
        {
            throw new NotImplementedException();
        }
        public virtual StepResult Do(byte opcode)
        {
            throw new NotImplementedException();
        }

        public virtual string DebugString()
        {
            return string.Empty;
        }

        // Subclasses should override those
        public virtual byte Opcode { get { return 0; } }
        /// <summary>
        /// The base returns 0 for zero-operand instructions; Instruction1, Instruction2 and
        /// Instruction3 return 1, 2 and 3.
        /// </summary>
        public virtual int NumberOfOperands { get { return 0; } }
        public virtual bool Unsigned { get { return false; } }

        // Override this, if your instruction always gets forced to jump (return) elsewhere
        public virtual bool ShouldExit
        {
            get { return false; }
        }

        // May be overridden by subclasses
        public virtual void Register(Instruction[] opcodes)
        {
            // Writes the same instance into the slot at Opcode and the one after it, so for the
            // even opcodes used here both that opcode and the next odd one dispatch to this
            // object. Opcode 0x34 (ldi) fills slots 0x34 and 0x35.
            opcodes[this.Opcode] = this;
            opcodes[this.Opcode + 1] = this;
        }

        public void Initialize(Interpreter interpreter, ExecutionContext context, ClassHelper classHelper, ScriptHelper scriptHelper)
        {
            // Runs before the fields are bound, so a subclass override may only set operandNSize
            // fields and must not rely on the interpreter or context.
            OverrideOperandSize();
            this.interpreter = interpreter;
            this.context = context;
            this.classHelper = classHelper;
            this.scriptHelper = scriptHelper;
        }

        // Override this in subclasses to override operand sizes
        protected virtual void OverrideOperandSize()
        {
        }

        public int CalcOperandSize(byte opcode, int operandIndex)
        {
            // Chooses between the override and the size from the opcode byte. For call,
            // operand2Size is 1, so index 1 always gives 1 byte, while index 0 follows
            // OperandSizeFromOpcode.
            int operandSize = SCIHelper.OperandSizeFromOpcode(opcode);
            switch (operandIndex)
            {
                case 0:
                    return operand1Size == -1 ? operandSize : operand1Size;
                case 1:
                    return operand2Size == -1 ? operandSize : operand2Size;
                case 2:
                    return operand3Size == -1 ? operandSize : operand3Size;
            }
            // Any index other than 0, 1 or 2 falls through to a size of 1.
            return 1;   // if operandIndex is invalid, return 1
        }

        public override string ToString()
        {
            string name;
            Type ourClass = GetType();
            // Reads the first attribute declared on the concrete class and casts it to
            // NameAttribute. For example, eq yields "eq?" and add, which has no attribute, yields
            // its class name "add".
            object[] customAttributes = ourClass.GetCustomAttributes(false);
            if (customAttributes.Length > 0)
                name = ((NameAttribute)customAttributes[0]).Name;
            else
                name = ourClass.Name;
            return name;
        }

        public virtual string ExtraInfo(ushort operand1, ushort operand2, ushort operand3)
        {
            return string.Empty;
        }
        public virtual string ExtraInfo(ushort operand1, ushort operand2)
        {
            return string.Empty;
        }
        public virtual string ExtraInfo(ushort operand1)
        {
            return string.Empty;
        }
        public virtual string ExtraInfo()
        {
            return string.Empty;
        }

        // This inits the object address for the frame that represents the execution of a method and calls that frame
        public static StepResult DoSend(Interpreter interpreter, Reg objectAddressForMethods, ushort paramByteCount, Reg originalObject)
        {
            var executionContext = interpreter.ExecutionContext;
            var classHelper = interpreter.ClassHelper;
            // An invalid target records a FatalError, pauses the interpreter and yields without
            // pushing any frame or changing the stack.
            if (!classHelper.IsValid(originalObject))
            {
                interpreter.FatalError = string.Format("Invalid send target: {0}", originalObject);
                interpreter.IsPaused = true;
                return StepResult.Yield;
            }

            // The frame comes from a pool and is pushed before Initialize runs, so it is already
            // the current state frame while it sets itself up. The context then runs it and pops
            // it if it completes in this step.
            var sendFrame = interpreter.poolSendOperationFrame.BorrowTyped();
            executionContext.PushStateFrame(sendFrame);
            sendFrame.Initialize(interpreter, objectAddressForMethods, paramByteCount, originalObject);
            return interpreter.ExecutionContext.ContinueAndPopCurrentStateFrameIfDone();
        }

        protected StepResult DoCall(ushort scriptNumber, ushort index, ushort paramByteCount)
        {
            DebugInfo debugInfo = new DebugInfo();
            debugInfo.ProcedureScript = scriptNumber;
            debugInfo.ProcedureIndex = index;
            debugInfo.Type = DebugInfoType.CallExport;
            // Resolves the export's code address in the loaded script, and the base of that
            // script's local variables together with their count through the out parameter.
            var script = interpreter.LoadScript(scriptNumber);
            var codeAddress = script.GetExport(index, true);
            int maxLocal;
            Reg varLocal = scriptHelper.GetLocalVarAddress(script.LoadAddress, out maxLocal);
            return DoCallWorker(interpreter, codeAddress, paramByteCount, varLocal, (ushort)maxLocal, debugInfo);
        }
       
        protected StepResult DoCall(Reg codeAddress, ushort paramByteCount)
        {
            DebugInfo debugInfo = new DebugInfo();
            debugInfo.ProcedureOffset = codeAddress;
            debugInfo.Type = DebugInfoType.CallInternal;
            // An internal call stays in the same script, so it keeps the caller's local-variable
            // base and count from the context.
            return DoCallWorker(interpreter, codeAddress, paramByteCount, context.VarLocal, context.MaxLocal, debugInfo);
        }
       
        public static StepResult DoCallWorker(Interpreter interpreter, Reg codeAddress, ushort paramByteCount, Reg varLocal, ushort maxLocal, DebugInfo debugInfo)
        {
            // Same borrow, push, initialize and continue sequence as DoSend, applied to a call
            // frame that carries the target address, parameter byte count, locals and debug info.
            var callOperationFrame = interpreter.poolCallOperationFrame.BorrowTyped();
            interpreter.ExecutionContext.PushStateFrame(callOperationFrame);
            callOperationFrame.Initialize(interpreter, codeAddress, paramByteCount, varLocal, maxLocal, debugInfo);
            return interpreter.ExecutionContext.ContinueAndPopCurrentStateFrameIfDone();
        }
    }

    internal class Instruction1 : Instruction
    {
        public override int NumberOfOperands
        {
            get { return 1; }
        }
    }

    /// <summary>
    /// One-operand instruction that reports its operand as unsigned.
    /// </summary>
    internal class Instruction1U : Instruction1
    {
        public override bool Unsigned
        {
            get { return true; }
        }
    }

    internal class Instruction2 : Instruction
    {
        public override int NumberOfOperands
        {
            get { return 2; }
        }
    }

    internal class Instruction3 : Instruction
    {
        public override int NumberOfOperands
        {
            get { return 3; }
        }
    }

    internal class bnot : Instruction
    {
        public override byte Opcode
        {
            get { return 0x00; }
        }

        public override StepResult Do(byte opcode)
        {
            // Flips all 16 bits; for example 0x00F0 becomes 0xFF0F.
            context.Acc = context.Acc ^ 0xFFFF;
            return StepResult.Done;
        }
    }

    internal class add : Instruction
    {
        public override byte Opcode
        {
            get { return 0x02; }
        }

        public override StepResult Do(byte opcode)
        {
            context.Acc = context.Pop() + context.Acc;

            return StepResult.Done;
        }
    }

    internal class sub : Instruction
    {
        public override byte Opcode
        {
            get { return 0x04; }
        }

        public override StepResult Do(byte opcode)
        {
            // Order matters: the popped value is the minuend. With 10 pushed and Acc 3, Acc
            // becomes 7.
            context.Acc = context.Pop() - context.Acc;
            return StepResult.Done;
        }
    }

    internal class mul : Instruction
    {
        public override byte Opcode
        {
            get { return 0x06; }
        }

        public override StepResult Do(byte opcode)
        {
            // Pops the left operand and multiplies it by Acc, leaving the product in Acc.
            context.Acc = context.Pop() * context.Acc;
            return StepResult.Done;
        }
    }

    internal class div : Instruction
    {
        public override byte Opcode
        {
            get { return 0x08; }
        }

        public override StepResult Do(byte opcode)
        {
            // When the divisor is zero the dividend is still popped and Acc keeps its value.
            Reg dividend = context.Pop();
            if (context.Acc.Value != 0)     // SCI does "safe" division by zero
                context.Acc = dividend / context.Acc;
            return StepResult.Done;
        }
    }

    internal class mod : Instruction
    {
        public override byte Opcode
        {
            get { return 0x0a; }
        }

        public override StepResult Do(byte opcode)
        {
            // Unlike div, a zero divisor records a FatalError and yields before anything is
            // popped, so the stack keeps the dividend.
            if (context.Acc.Value == 0)
            {
                interpreter.FatalError = "Divide by zero error.";
                return StepResult.Yield;
            }
            context.Acc = context.Pop() % context.Acc;
            return StepResult.Done;
        }
    }

    internal class shr : Instruction
    {
        public override byte Opcode
        {
            get { return 0x0c; }
        }

        public override StepResult Do(byte opcode)
        {
            // The popped value is shifted by the amount held in Acc; with 0x0010 pushed and Acc 2,
            // shr gives 0x0004.
            context.Acc = context.Pop() >> (int)context.Acc.Value;
            return StepResult.Done;
        }
    }

    internal class shl : Instruction
    {
        public override byte Opcode
        {
            get { return 0x0e; }
        }

        public override StepResult Do(byte opcode)
        {
            // Same operand order as shr: the popped value is shifted left by Acc, so 1 pushed with
            // Acc 4 gives 16.
            context.Acc = context.Pop() << (int)context.Acc.Value;
            return StepResult.Done;
        }
    }

    internal class xor : Instruction
    {
        public override byte Opcode
        {
            get { return 0x10; }
        }

        public override StepResult Do(byte opcode)
        {
            // The operation is symmetric, so compound assignment with the popped value gives the
            // same result as popping first.
            context.Acc ^= context.Pop();
            return StepResult.Done;
        }
    }

    internal class and : Instruction
    {
        public override byte Opcode
        {
            get { return 0x12; }
        }

        public override StepResult Do(byte opcode)
        {
            context.Acc &= context.Pop();
            return StepResult.Done;
        }
    }

    internal class or : Instruction
    {
        public override byte Opcode
        {
            get { return 0x14; }
        }

        public override StepResult Do(byte opcode)
        {
            context.Acc |= context.Pop();
            return StepResult.Done;
        }
    }

    internal class neg : Instruction
    {
        public override byte Opcode
        {
            get { return 0x16; }
        }

        public override StepResult Do(byte opcode)
        {
            // Relies on the unary minus defined for Reg.
            context.Acc = -context.Acc;
            return StepResult.Done;
        }
    }

    internal class not : Instruction
    {
        public override byte Opcode
        {
            get { return 0x18; }
        }

        public override StepResult Do(byte opcode)
        {
            // Logical negation: 0 becomes 1 and any nonzero value becomes 0.
            context.Acc = Reg.MakeImmediate((ushort)(context.Acc.Value == 0 ? 1 : 0));
            return StepResult.Done;
        }
    }

    [Name("eq?")]
    internal class eq : Instruction
    {
        public override byte Opcode
        {
            get { return 0x1a; }
        }

        public override StepResult Do(byte opcode)
        {
            // Prev keeps the Acc from before the comparison, because Acc is overwritten with the
            // 0/1 result.
            context.Prev = context.Acc;
            // Compares raw Value, so signedness makes no difference for equality.
            context.Acc = Reg.MakeImmediate((ushort)(context.Acc.Value == context.Pop().Value ? 1 : 0));
            return StepResult.Done;
        }
    }

    [Name("ne?")]
    internal class ne : Instruction
    {
        public override byte Opcode
        {
            get { return 0x1c; }
        }

        public override StepResult Do(byte opcode)
        {
            // Stores the pre-comparison Acc in Prev, then sets Acc to 1 when the popped value
            // differs from it and to 0 otherwise.
            context.Prev = context.Acc;
            context.Acc = Reg.MakeImmediate((ushort)(context.Acc.Value != context.Pop().Value ? 1 : 0));
            return StepResult.Done;
        }
    }

    [Name("gt?")]
    internal class gt : Instruction
    {
        public override byte Opcode
        {
            get { return 0x1e; }
        }

        public override StepResult Do(byte opcode)
        {
            context.Prev = context.Acc;
            // Signed comparison through AsSigned. If 0xFFFF is popped and Acc is 1, 0xFFFF counts
            // as -1, so the result is 0, whereas ugt on the same inputs gives 1.
            context.Acc = Reg.MakeImmediate((ushort)(context.Pop().AsSigned() > context.Acc.AsSigned() ? 1 : 0));
            return StepResult.Done;
        }
    }

    [Name("ge?")]
    internal class ge : Instruction
    {
        public override byte Opcode
        {
            get { return 0x20; }
        }

        public override StepResult Do(byte opcode)
        {
            context.Prev = context.Acc;
            // Signed greater-or-equal of the popped left operand against Acc; equal values give 1.
            context.Acc = Reg.MakeImmediate((ushort)(context.Pop().AsSigned() >= context.Acc.AsSigned() ? 1 : 0));
            return StepResult.Done;
        }
    }

    [Name("lt?")]
    internal class lt : Instruction
    {
        public override byte Opcode
        {
            get { return 0x22; }
        }

        public override StepResult Do(byte opcode)
        {
            context.Prev = context.Acc;
            // Signed less-than of the popped left operand against Acc; for example -2 (0xFFFE)
            // against 1 gives 1.
            context.Acc = Reg.MakeImmediate((ushort)(context.Pop().AsSigned() < context.Acc.AsSigned() ? 1 : 0));
            return StepResult.Done;
        }
    }

    [Name("le?")]
    internal class le : Instruction
    {
        public override byte Opcode
        {
            get { return 0x24; }
        }

        public override StepResult Do(byte opcode)
        {
            context.Prev = context.Acc;
            // Signed less-or-equal of the popped left operand against Acc, storing 1 or 0 in Acc.
            context.Acc = Reg.MakeImmediate((ushort)(context.Pop().AsSigned() <= context.Acc.AsSigned() ? 1 : 0));
            return StepResult.Done;
        }
    }

    [Name("ugt?")]
	internal class ugt : Instruction
	{
		public override byte Opcode
		{
            get { return 0x26; }
		}

	    public override StepResult Do(byte opcode)
	    {
		    context.Prev = context.Acc;
		    // Unsigned counterpart of gt: it compares raw Value, so 0xFFFF is larger than 1.
		    context.Acc = Reg.MakeImmediate((ushort)(context.Pop().Value > context.Acc.Value ? 1 : 0));
            return StepResult.Done;
        }
	}

    [Name("uge?")]
    internal class uge : Instruction
	{
		public override byte Opcode
		{
            get { return 0x28; }
		}

	    public override StepResult Do(byte opcode)
	    {
		    context.Prev = context.Acc;
		    // Unsigned greater-or-equal on raw Value.
		    context.Acc = Reg.MakeImmediate((ushort)(context.Pop().Value >= context.Acc.Value ? 1 : 0));
            return StepResult.Done;
        }
	}

    [Name("ult?")]
    internal class ult : Instruction
	{
		public override byte Opcode
		{
            get { return 0x2a; }
		}

	    public override StepResult Do(byte opcode)
	    {
		    context.Prev = context.Acc;
		    // Unsigned less-than on raw Value, so 0xFFFE is not less than 1 here, although it is
		    // under lt.
		    context.Acc = Reg.MakeImmediate((ushort)(context.Pop().Value < context.Acc.Value ? 1 : 0));
            return StepResult.Done;
        }
	}

    [Name("ule?")]
    internal class ule : Instruction
	{
		public override byte Opcode
		{
            get { return 0x2c; }
		}

	    public override StepResult Do(byte opcode)
	    {
		    context.Prev = context.Acc;
		    // Unsigned less-or-equal on raw Value.
		    context.Acc = Reg.MakeImmediate((ushort)(context.Pop().Value <= context.Acc.Value ? 1 : 0));
            return StepResult.Done;
        }
	}

    internal class bt : Instruction1	// bt <rel>
    {
        public override byte Opcode
        {
            get { return 0x2e; }
        }

        public override StepResult Do(byte opcode, ushort operand1)
        {
            if (context.Acc.Value != 0)
                context.InstructionPtr = context.InstructionPtr + (short)operand1;
            return StepResult.Done;
        }
    }

    internal class bnt : Instruction1	// bnt <rel>
    {
        public override byte Opcode
        {
            get { return 0x30; }
        }

        public override StepResult Do(byte opcode, ushort operand1)
        {
            if (context.Acc.Value == 0)
                context.AdjustInstructionPtr(operand1);
			return StepResult.Done;
        }
    }

    internal class jmp : Instruction1	// jmp <rel>
    {
        public override byte Opcode
        {
            get { return 0x32; }
        }

        public override StepResult Do(byte opcode, ushort operand1)
        {
            // Unconditional signed relative jump using the same short cast as bt.
            context.InstructionPtr = context.InstructionPtr + (short)operand1;
			return StepResult.Done;
        }
    }

    internal class ldi : Instruction1	// ldi <imm>
    {
        public override byte Opcode
        {
            get { return 0x34; }
        }

        public override StepResult Do(byte opcode, ushort operand1)
        {
            // Loads the operand into Acc as an immediate value; the stack is not touched.
            context.Acc = Reg.MakeImmediate(operand1);
			return StepResult.Done;
        }
    }

    internal class push : Instruction	// push
    {
        public override byte Opcode
        {
            get { return 0x36; }
        }

        public override StepResult Do(byte opcode)
        {
            // Pushes a copy of Acc; Acc itself is unchanged.
            context.Push(context.Acc);
			return StepResult.Done;
        }
    }

    internal class pushi : Instruction1	// pushi <imm>
    {
        public override byte Opcode
        {
            get { return 0x38; }
        }

        public override StepResult Do(byte opcode, ushort operand1)
        {
            // Pushes the operand as an immediate without going through Acc.
            context.Pushi(operand1);
			return StepResult.Done;
        }
    }

    internal class toss : Instruction	// toss
    {
        public override byte Opcode
        {
            get { return 0x3a; }
        }

        public override StepResult Do(byte opcode)
        {
            // Pops the top value and discards it.
            context.Pop();
			return StepResult.Done;
        }
    }

    internal class dup : Instruction	// dup
    {
        public override byte Opcode
        {
            get { return 0x3c; }
        }

        public override StepResult Do(byte opcode)
        {
            // Duplicates the top of the stack without popping it.
            context.Push(context.PeekStack());
			return StepResult.Done;
        }
    }

    internal class link : Instruction1	// link <imm>
    {
        public override byte Opcode
        {
            get { return 0x3e; }
        }

        public override bool Unsigned
        {
            get { return true; }
        }

        public override StepResult Do(byte opcode, ushort spots)
        {
            // The context records the link and returns the number of temporaries. The stack
            // pointer moves by two bytes per slot, so a size of 3 reserves 6 bytes, and MaxTemp is
            // set to that slot count.
            ushort size = context.UpdateSendFrameLink(spots);
            context.StackPtr += (ushort)(size * 2);
            context.MaxTemp = size;
			return StepResult.Done;
        }
    }

    internal class call : Instruction2 // call <rel>
    {
        public override byte Opcode
        {
            get { return 0x40; }
        }

        protected override void OverrideOperandSize()
        {
            // The parameter byte count of call is always one byte wide, whatever the opcode's
            // operand size.
            operand2Size = 1;
        }

        public override StepResult Do(byte opcode, ushort relpos, ushort paramByteCount)
        {
            // The target is InstructionPtr plus the signed 16-bit offset, and the call runs
            // through the internal path that keeps the current locals.
            return DoCall(context.InstructionPtr + (short)relpos, paramByteCount);
        }
    }

    internal class callk : Instruction2	// call <kcall_index> <param byte count>
    {
        public override byte Opcode
        {
            get { return 0x42; }
        }

        public override bool Unsigned
        {
            get { return true; }
        }

        public override StepResult Do(byte opcode, ushort index, ushort paramByteCount)
        {
			ushort restModifier = context.RestModifier;
			// The total span covers the parameters, the argument-count slot and any rest
			// arguments. With paramByteCount 4 and RestModifier 0, byteCount is 4 + 2 * 1 = 6.
			ushort byteCount = (ushort)(paramByteCount + (2 * (restModifier + 1)));
			// Reads the argument-count slot that sits byteCount bytes below the stack pointer.
			Reg calculatedMax = context.StackGet(context.StackPtr - byteCount);

			// if kernel function is called in-line, check if stack contains correct base marker
			if (byteCount != (ushort)((calculatedMax.Value + 1 + restModifier) * 2))
				throw new InvalidOperationException("Stack corruption detected...");

			// Counts two-byte slots, including the count slot itself; in the example that is 4/2 +
			// 1 + 0 = 3.
			ushort totalArgumentCount = (ushort)((paramByteCount / 2) + 1 + restModifier);

			// Prepare for callk execution
			context.RestModifier = 0;
			context.PushStackFrame(false);
			// VarParam points at the count slot, 3 * 2 = 6 bytes below the stack pointer in the
			// example.
			context.VarParam = context.StackPtr - (totalArgumentCount * 2);

			// for exception stack trace purposes
			var dbg = context.DebugInfo;
			// DebugInfo is copied out, changed and assigned back as a whole, so the kernel index
			// and type are recorded on the context before the invoke.
			dbg.KernelCall = index;
			dbg.Type = DebugInfoType.Kernel;
			context.DebugInfo = dbg;

			// might not return, if we are doing state transitions
			var kernelCallOperationFrame = interpreter.Kernel.Invoke(index, totalArgumentCount, context);
			// A null result means the kernel finished inline. The stack frame is popped and all
			// argument slots, including the count slot, are dropped: 6 bytes in the example.
			if (kernelCallOperationFrame == null)
			{
				// done already, clean-up, continue
				context.PopStackFrame();
				context.StackPtr -= (ushort)(totalArgumentCount * 2);
                return StepResult.Done;
			}
			// Otherwise the returned frame is pushed, given the argument count, and run like the
			// call and send frames.
			context.PushStateFrame(kernelCallOperationFrame);
			kernelCallOperationFrame.Initialize(interpreter, totalArgumentCount);
			return context.ContinueAndPopCurrentStateFrameIfDone();
        }

        protected override void OverrideOperandSize()
        {
            // As with call, the parameter byte count is one byte wide.
            operand2Size = 1;
        }

        public override string ExtraInfo(ushort index, ushort paramByteCount)
        {
            // Looks up the kernel function name by index for debug output; paramByteCount is not
            // used.
            return "// " + interpreter.Kernel.Strings[index];
        }
    }

    internal class callb : Instruction2 // special call <export_index> <param byte count>
    {
        public override byte Opcode
        {
            get { return 0x44; }
        }

        protected override void OverrideOperandSize()
        {
            operand2Size = 1;
        }

        public override bool Unsigned
        {
            get { return true; }
        }

        public override StepResult Do(byte opcode, ushort index, ushort paramByteCount)
        {
            // Calls export index of script 0 through the export path, which loads the script and
            // uses its own locals.
            return DoCall((ushort)0, index, paramByteCount);
        }
    }
}
