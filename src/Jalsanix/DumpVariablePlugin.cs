/*
 * Commands global, local, temp and param read or write one kind of variable slot, and frame
 * chooses the stack frame used by local, temp and param, storing the choice on the console. Each
 * kind is a run of 2-byte slots from a start address with a maximum count, taken from the
 * execution context for globals and from the selected frame otherwise. No argument lists every
 * slot, a hex index picks one, and a second hex value writes it.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
    internal class DumpVariablePlugin : DebuggerPlugin
    {
        private Console console;

        private string[] commands = { "global", "local", "temp", "param", "frame" };

        public DumpVariablePlugin(Interpreter interpreter, Console console)
            : base(interpreter)
        {
            this.console = console;
            HelpString = "global n [value] - get or set global variable n\n" +
                         "local n [value] - get or set script local variable n\n" +
                         "temp n [value] - get or set temp variable n\n" +
                         "param n [value] - get or set param n\n" +
                         "frame n - set debugger stack frame to n";
        }

        public override string[] Commands { get { return commands; } }

        public override void Do(int commandIndex, string[] parameters, List<string> output)
        {
            if (commandIndex == 4)
            {
                // frame takes a decimal number through GetNumber, while the variable commands
                // below take hex through GetHexNumber.
                console.CurrentStackFrameDisplay = GetNumber(parameters[0]);
                return;
            }

            Reg start = Reg.Null;
            int count = 0;
            int parameter = 0;

            StackFrame frame = Context.GetFrameAtIndex(console.CurrentStackFrameDisplay);

            switch (commandIndex)
            {
                case 0:
                    start = Context.VarGlobal;
                    count = Context.MaxGlobal;
                    break;
                case 1:
                    start = frame.VarLocal;
                    count = frame.MaxLocal;
                    break;
                case 2:
                    start = frame.VarTemp;
                    count = frame.MaxTemp;
                    break;
                // Index 3 (param) is the only one that reaches default, because frame returned
                // earlier.
                default:
                    start = frame.VarParam;
                    count = frame.MaxParam;
                    break;
            }

            if (parameters.Length > 0)
            {
                parameter = GetHexNumber(parameters[0]);
                // Slots are 2 bytes, so index 0x3 lies 6 bytes past start. The check compares with
                // count before count is narrowed to 1, so an index equal to the maximum throws.
                start += (2 * parameter);
                if (parameter >= count)
                    throw new InvalidOperationException("Index out of bounds");

                count = 1;
            }

            if (parameters.Length > 1)
            {
                // Writes the value as an immediate, then reads it back for the confirmation line;
                // "global 5 10" stores 0x0010 in global 5.
                Context.Set(start, Reg.MakeImmediate(GetHexNumber(parameters[1])));
                output.Add(String.Format("Set {0:s} to {1}", commands[commandIndex], Context.Get(start)));
            }
            else
                for (int i = 0; i < count; i++)
                {
                    // Each line shows the slot address, its index in two hex digits (offset by the
                    // chosen index when one was given), and the friendly value.
                    Reg address = start + (i * 2);
                    output.Add(String.Format("{0}({1:x2}): {2}", address, parameter + i, Interpreter.GetFriendlyName(Context.Get(address), true, false)));
                }
        }
    }
}
