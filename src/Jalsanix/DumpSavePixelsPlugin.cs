/*
 * Command sp prints each save-pixels entry the interpreter enumerates as its key in four hex
 * digits and the value's ToString. It ends with a count line, which reads "0 save pixels" when
 * there are none.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
    internal class DumpSavePixelsPlugin : DebuggerPlugin
    {
        public override string Command { get { return "sp"; } }

        public DumpSavePixelsPlugin(Interpreter interpreter)
            : base(interpreter)
        {
            HelpString = "sp - show the current save pixels";
        }

        public override void Do(string[] parameters, List<string> output)
        {
            int count = 0;
            foreach (var kvp in Interpreter.EnumerateSavePixels())
            {
                count++;
                output.Add(String.Format("{0:x4}: {1}", kvp.Key, kvp.Value.ToString()));
            }
            output.Add(String.Format("{0} save pixels", count));
        }
    }
}
