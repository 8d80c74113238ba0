/*
 * Command classes copies the class table into a list of (class number, address) pairs through
 * Save. It sorts them by address and prints each as address, class name and number.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
    internal class DumpClassesPlugin : DebuggerPlugin
    {
        public override string Command { get { return "classes"; } }

        public DumpClassesPlugin(Interpreter interpreter)
            : base(interpreter)
        {
            HelpString = "classes - lists all loaded classes";
        }

        public override void Do(string[] parameters, List<string> output)
        {
            List<KeyValuePair<ushort, Reg>> classes = new List<KeyValuePair<ushort, Reg>>();

            Interpreter.ClassTable.Save(classes);

            // Sort in order of address
            classes.Sort((KeyValuePair<ushort, Reg> t1, KeyValuePair<ushort, Reg> t2) => { return t1.Value.CompareTo(t2.Value); });

            foreach (KeyValuePair<ushort, Reg> c in classes)
            {
                // A class whose name lookup throws InvalidOperationException prints the exception
                // message in its place, so one bad entry does not stop the listing.
                try
                {
                    output.Add(String.Format("{0}:   {1} ({2})", c.Value, Interpreter.ClassHelper.GetName(c.Value), c.Key));
                }
                catch (InvalidOperationException e)
                {
                    output.Add(e.Message);
                }
            }
        }
    }
}
