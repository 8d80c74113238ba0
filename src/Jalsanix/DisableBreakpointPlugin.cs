/*
 * Three breakpoint commands share one plugin. Index 0 (bd) disables, 1 (be) enables and 2 (bl)
 * lists the breakpoints with their positions in Interpreter.Breakpoints; those positions are the
 * numbers bd and be take.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
    internal class DisableBreakpointPlugin : DebuggerPlugin
    {
        private string[] commands = { "bd", "be", "bl" };

        public DisableBreakpointPlugin(Interpreter interpreter)
            : base(interpreter)
        {
            HelpString = "bd n - disable breakpoint n (* for all)\n" +
                         "be n - enable breakpoing n (* for all)\n" +
                         "bl - list breakpoints";
        }

        public override string[] Commands { get { return commands; } }

        public override void Do(int commandIndex, string[] parameters, List<string> output)
        {
            if (commandIndex == 2)
            {
                for (int i = 0; i < Interpreter.Breakpoints.Count; i++)
                {
                    output.Add(String.Format("{0} {1}", i, Interpreter.Breakpoints[i].ToString()));
                }
                return;
            }

            // Enable or disable comes only from the index, so the code below serves both. "*"
            // applies to every breakpoint, and bd or be with no argument throws
            // IndexOutOfRangeException when reading parameters[0].
            bool active = commandIndex == 1;

            if (parameters[0] == "*")
            {
                foreach (Breakpoint b in Interpreter.Breakpoints)
                {
                    b.Active = active;
                }
                return;
            }

            int breakpointNumber = GetNumber(parameters[0]);

            // GetNumber yields 0..65535, so only the upper bound needs checking; a number past the
            // list throws.
            if (breakpointNumber < Interpreter.Breakpoints.Count)
            {
                Interpreter.Breakpoints[breakpointNumber].Active = active;
                return;
            }

            throw new InvalidOperationException("Invalid breakpoint number");
        }
    }
}
