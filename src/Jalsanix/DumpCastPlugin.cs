/*
 * Command cast prints the friendly name of each entry in the interpreter's castDrawOrder, one line
 * per entry in list order, and takes no parameters.
 */
using System.Collections.Generic;

namespace Jalsanix
{
    internal class DumpCastPlugin : DebuggerPlugin
    {
        public override string Command { get { return "cast"; } }

        public DumpCastPlugin(Interpreter interpreter)
            : base(interpreter)
        {
            HelpString = "cast - show the cast in the order drawn.";
        }

        public override void Do(string[] parameters, List<string> output)
        {
            foreach (Reg r in Interpreter.castDrawOrder)
            {
                output.Add(Interpreter.GetFriendlyName(r, true, false));
            }
        }
    }
}
