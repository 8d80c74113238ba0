/*
 * Command scripts lists the loaded scripts sorted by load address, one line each with the script
 * number and the address range it occupies.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
    internal class DumpScriptsPlugin : DebuggerPlugin
    {
        public override string Command { get { return "scripts"; } }

        public DumpScriptsPlugin(Interpreter interpreter)
            : base(interpreter)
        {
            HelpString = "scripts - lists all loaded scripts";
        }

        public override void Do(string[] parameters, List<string> output)
        {
            List<Script> scripts = new List<Script>();

            Interpreter.GetLoadedScripts(scripts);

            // Sort in order of address
            scripts.Sort((Script t1, Script t2) => { return t1.LoadAddress.CompareTo(t2.LoadAddress); });

            foreach (Script script in scripts)
            {
                // The number is padded to three digits, so script 5 shows as n005. The end shown
                // is LoadAddress plus Length, one past the script's last byte.
                output.Add(String.Format("n{0:d3}:   {1} -> {2}", script.Number, script.LoadAddress, script.LoadAddress + script.Length));
            }
        }
    }
}
