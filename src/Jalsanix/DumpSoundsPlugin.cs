/*
 * Command sounds adds the sound player's DebugString to the output as a single entry and ignores
 * any parameters.
 */
using System.Collections.Generic;

namespace Jalsanix
{
    internal class DumpSoundsPlugin : DebuggerPlugin
    {
        public override string Command { get { return "sounds"; } }

        public DumpSoundsPlugin(Interpreter interpreter)
            : base(interpreter)
        {
            HelpString = "sounds - lists all currently playing sounds";
        }

        public override void Do(string[] parameters, List<string> output)
        {
            output.Add(Interpreter.SoundPlayer.DebugString());
        }
    }
}
