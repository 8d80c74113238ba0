/*
 * Command ds resolves its one required argument with GetSymbol. It prints that address followed by
 * the string ReadString returns there, with 20 passed as ReadString's second argument.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
    internal class DumpStringPlugin : DebuggerPlugin
    {
        public override string Command { get { return "ds"; } }

        public DumpStringPlugin(Interpreter interpreter)
            : base(interpreter)
        {
            HelpString = "ds symbol - dump string at address";
        }

        public override void Do(string[] parameters, List<string> output)
        {
            Reg address = GetSymbol(parameters[0]);
            output.Add(String.Format("{0}: {1:s}", address, Interpreter.ReadString(address, 20)));
        }
    }
}
