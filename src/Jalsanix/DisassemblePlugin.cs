/*
 * Command u lists ten instructions. It starts at the given symbol, or else where the previous u
 * stopped, or at the current instruction pointer on first use.
 */
using System.Collections.Generic;

namespace Jalsanix
{
    internal class DisassemblePlugin : DebuggerPlugin
    {
        public override string Command { get { return "u"; } }

        public DisassemblePlugin(Interpreter interpreter)
            : base(interpreter)
        {
            HelpString = "u [address] - disassemble code at current address (or address provided)";
        }

        /// <summary>
        /// Holds the address after the last listed instruction, so a repeated bare u pages forward;
        /// Reg.Null means nothing has been listed yet.
        /// </summary>
        private Reg instructionPtr = Reg.Null;
        public override void Do(string[] parameters, List<string> output)
        {
            instructionPtr = parameters.Length > 0 ? GetSymbol(parameters[0]) : instructionPtr == Reg.Null ? Context.InstructionPtr : instructionPtr;
            const int count = 10;

            for (int i = 0; i < count; i++)
            {
                Reg nextPtr;
                output.Add(DisassembleInstruction(instructionPtr, out nextPtr));
                instructionPtr = nextPtr;
            }
        }
    }
}
