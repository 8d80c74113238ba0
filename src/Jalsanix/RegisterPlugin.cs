/*
 * Command r first prints the source line for the selected stack frame's instruction pointer. It
 * then prints the accumulator, stack pointer, instruction pointer and prev, then the current
 * object and the variable base addresses, and ends with the disassembly of the current
 * instruction.
 */
using System;
using System.Collections.Generic;


namespace Jalsanix
{
    internal class RegisterPlugin : DebuggerPlugin
    {
        private Console console;

        public override string Command { get { return "r"; } }

        public RegisterPlugin(Interpreter interpreter, Console console)
            : base(interpreter)
        {
            this.console = console;
            HelpString = "r - show register values";
        }

        public override void Do(string[] parameters, List<string> output)
        {
            // Only the source line follows the console's selected frame; the register lines and
            // the disassembly always use the live context.
            Reg currentInstructionPtr = Context.GetFrameAtIndex(console.CurrentStackFrameDisplay).InstructionPtr;
            output.Add(Interpreter.GetDebugSettings().GetSourceLine(currentInstructionPtr));
            output.Add(String.Format("acc:{0} sp:{1} ip:{2} pv:{3}", Interpreter.GetFriendlyName(Context.Acc, true, false), Interpreter.GetFriendlyName(Context.StackPtr, true, false), Context.InstructionPtr, Interpreter.GetFriendlyName(Context.Prev, true, false)));
            output.Add(String.Format("object:{0}  lv:{1} tv:{2} pv:{3} gv:{4}", Interpreter.GetFriendlyName(Context.CurrentObject, true, false), Context.VarLocal, Context.VarTemp, Context.VarParam, Context.VarGlobal));

            Reg nextPtr;
            output.Add(DisassembleInstruction(Context.InstructionPtr, out nextPtr));
        }
    }
}
