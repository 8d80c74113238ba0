/*
 * Debugger command "g" clears the interpreter's pause flag so execution continues. It ignores any
 * parameters and writes no output.
 */
using System;
using System.Collections.Generic;
using Jalsanix;

internal class GoPlugin : DebuggerPlugin
{
    public override string Command { get { return "g"; } }

    public GoPlugin(Interpreter interpreter, Jalsanix.Console console)
        : base(interpreter)
    {
        HelpString = "g - continue execution";
    }

    public override void Do(string[] parameters, List<string> output)
    {
        Interpreter.IsPaused = false;
    }
}
