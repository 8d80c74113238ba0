/*
 * Debugger stepping commands. Each command resets the interpreter's single temporary breakpoint,
 * sets its phase, opcode filter and stack depth limit, and then unpauses the interpreter so that
 * it runs until the breakpoint fires. The depth limit is what lets a step run through calls or
 * stop only after a return.
 */
using System.Collections.Generic;

namespace Jalsanix
{

    class StepPlugin : DebuggerPlugin
    {
        static string [] callOpcodes = new string[]{ "call", "callk", "calle", "self", "send", "super" };
        static string [] branchOpcodes = new string[]{ "bnt", "bt", "jmp" };
        /// <summary>
        /// The order matches the case indices in Do and the lines of the help text.
        /// </summary>
        string[] commands = new string [] { "p", "t", "pc", "pb", "gu" };
        
        public StepPlugin(Interpreter interpreter)
            : base(interpreter)
        {
            HelpString = 
                    "p - single step (skip function calls)\n" +
                    "t - single step (enter function calls)\n" +
                    "pc - step until the next function call\n" + 
                    "pb - step until the next branch instruction\n" + 
                    "gu - go up (step until after the next ret instruction)"
                    ;
        }

        public override string [] Commands 
        {
            get 
            {
                return commands;
            }
        }

        public override void Do(int commandIndex, string[] parameters, List<string> output)
        {
            TemporaryBreakpoint bkpt = Interpreter.GetTemporaryBreakpoint();
            bkpt.Reset();
            switch (commandIndex)
            {
                case 0: // p
                    // Stops after the next instruction that finishes at the current depth or
                    // shallower, so called functions run through without stopping.
                    bkpt.All = true;
                    bkpt.Before = false;
                    bkpt.StackDepthMustBeLessThenOrEqual = Context.StackDepth;
                    break;
                case 1: // t
                    bkpt.All = true;
                    bkpt.Before = false;
                    // -1 removes the depth limit, so the next instruction at any depth stops.
                    bkpt.StackDepthMustBeLessThenOrEqual = -1;
                    break;
                case 2: // pc
                    bkpt.Before = true;
                    bkpt.OpcodesToStopOn = callOpcodes;
                    bkpt.StackDepthMustBeLessThenOrEqual = Context.StackDepth;
                    break;
                case 3: // pb
                    bkpt.Before = true;
                    bkpt.OpcodesToStopOn = branchOpcodes;
                    bkpt.StackDepthMustBeLessThenOrEqual = Context.StackDepth;
                    break;
                case 4: // gu
                    bkpt.Before = true;
                    bkpt.All = true;
                    // Stops before the first instruction at least one level shallower; from depth
                    // 3 that means depth 2, back in the caller.
                    bkpt.StackDepthMustBeLessThenOrEqual = Context.StackDepth - 1;
                    break;
            }
            Interpreter.IsPaused = false;
        }
    }
}
