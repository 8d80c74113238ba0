/*
 * Command s parses its argument as hex and prints the name at that position in Selectors.Strings.
 * The label repeats the argument text as typed, because an x4 format has no effect on a string.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
    internal class SelectorPlugin : DebuggerPlugin
    {
        public override string Command { get { return "s"; } }

        public SelectorPlugin(Interpreter interpreter)
            : base(interpreter)
        {
            HelpString = "s number - show name of selector number";
        }

        public override void Do(string[] parameters, List<string> output)
        {
            int s = GetHexNumber(parameters[0]);
            output.Add(String.Format("selector {0:x4}: {1:s}", parameters[0], Selectors.Strings[s]));
        }
    }
}
