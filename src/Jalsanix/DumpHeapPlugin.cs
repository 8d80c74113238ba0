/*
 * Lists every object the interpreter returns as its handle and name, marks clones with a trailing
 * *, and ends with a total line. Commands holds only "h", and only index 0 produces output.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
    internal class DumpHeapPlugin : DebuggerPlugin
    {
        private string[] commands = { "h" };

        public DumpHeapPlugin(Interpreter interpreter)
            : base(interpreter)
        {
            HelpString = "h - lists all objects on the heap\n" +
                         "hf - lists heap free blocks\n" +
                         "hu - lists heap used blocks";
        }

        public override string[] Commands { get {return commands;} }

        public override void Do(int commandIndex, string[] parameters, List<string> output)
        {
            if (commandIndex == 0)
            {
                int count = 0;
                foreach (ObjectHolder o in Interpreter.GetAllObjects())
                {
                    // ReadString turns the object's name reference into text; the handle is
                    // printed through Reg's own formatting.
                    string s = String.Format("{0}: {1:s}", o.Handle, Interpreter.ReadString(o.Object.GetName()));

                    if (o.Object.IsClone())
                        s += "*";

                    count++;

                    output.Add(s);
                }

                output.Add(String.Format("{0} total objects in memory.", count));
            }
        }
    }
}
