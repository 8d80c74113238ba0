/*
 * Memory inspection commands d, db, dv, mem and dyn, chosen by index. The first three read from a
 * symbol when one is given, or else from lastAddress. After any command the pointer reached is
 * stored back, so repeating d or db without an argument continues where the last dump ended. mem
 * sums script lengths, stack use and estimated clone sizes; dyn lists the blocks of the
 * interpreter's memory heap.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
    internal class DumpMemoryPlugin : DebuggerPlugin
    {
        /// <summary>
        /// Updated at the end of every Do. After mem or dyn it holds the given symbol, or stays
        /// unchanged when none was given.
        /// </summary>
        Reg lastAddress;
        private string[] commands = { "d", "db", "dv", "mem", "dyn"};

        public DumpMemoryPlugin(Interpreter interpreter)
            : base(interpreter)
        {
            HelpString = "d [symbol] - dump memory at address\n" +
                         "db [symbol] - dump memory at address in byte form\n" +
                         "dv [symbol] - dump 2-byte value at address\n" +
                         "mem - dump memory statistics\n"  + 
                         "dyn - dump dynamic heap blocks";
        }

        public override string[] Commands { get { return commands; } }

        public override void Do(int commandIndex, string[] parameters, List<string> output)
        {
            Reg ptr = lastAddress;
            if (parameters.Length > 0)
            {
                ptr = GetSymbol(parameters[0]);
            }

            if (commandIndex == 0)
            {
                // d prints four lines of eight 2-byte values, 64 bytes in all. Starting at offset
                // 0x100, the lines begin at 0x100, 0x110, 0x120 and 0x130.
                for (int i = 0; i < 4; i++)
                {
                    string s = String.Format("{0}:", ptr);
                    for (int j = 0; j < 16; j += 2)
                    {
                        s += String.Format(" {0}", Context.Get(ptr));
                        ptr += 2;
                    }

                    output.Add(s);
                }
            }

            if (commandIndex == 1)
            {
                // db prints four lines of sixteen single bytes, also 64 bytes, each as two hex
                // digits.
                for (int i = 0; i < 4; i++)
                {
                    string s = String.Format("{0}:", ptr);
                    for (int j = 0; j < 16; j++)
                    {
                        s += String.Format(" {0:x2}", Context.GetSingle(ptr, true));
                        ptr += 1;
                    }

                    output.Add(s);
                }
            }

            if (commandIndex == 2)
            {
                string s = String.Format("{0}: {1:x4}", ptr, Context.Get(ptr).Value);
                output.Add(s);
                // dv advances two bytes, so a bare dv next time shows the following value.
                ptr += 2;
            }

            if (commandIndex == 3)
            {
                var scripts = new List<Script>();
                Interpreter.GetLoadedScripts(scripts);
                string s = String.Format("Scripts loaded: {0}\n", scripts.Count);
                int iscriptMem = 0;
                foreach (var script in scripts)
                {
                    iscriptMem += script.Length;
                }

                // Integer division rounds down, so 3000 bytes of script shows as 2KB.
                s += String.Format("Script memory: {0}KB\n", iscriptMem/1024);

                // Stack use is the distance from StackBase to the current StackPtr; the available
                // stack is the distance from StackBase to StackTop.
                int istackMem = (Interpreter.ExecutionContext.StackPtr.Value - Interpreter.StackBase.Value);
                int istackAvailable = (Interpreter.StackTop.Value - Interpreter.StackBase.Value);

                s += String.Format("Stack memory: {0} bytes of {1} bytes\n",istackMem, istackAvailable);

                int iCloneMem = 0;
                int iCloneCount = 0;

                var clones = Interpreter.GetCloneHeap();
                foreach (KeyValuePair<Reg, Object> clone in clones.EnumerateObjects())
                {
                    // Each clone counts 2 bytes per variable selector plus a fixed 10, so a clone
                    // with 20 variables counts 50 bytes.
                    iCloneMem += clone.Value.GetVarSelectorCount() * 2;
                    iCloneMem += (10); // std reserved bytes
                    iCloneCount++;
                }

                s += String.Format("Clone count: {0}  and bytes: {1} bytes\n", iCloneCount, iCloneMem);
                // The total adds script, stack and clone bytes, not the rounded KB figure.
                s += String.Format("Total memory used: {0}", iscriptMem + istackMem + iCloneMem);

                output.Add(s);
            }

            if (commandIndex == 4)
            {
                var dynamicHeap = Interpreter.GetMemoryHeap();
                // The callback writes straight into output, one line per block, with the start in
                // four hex digits.
                dynamicHeap.EnumerateHeapBlocks((ushort start, ushort length) => 
                    {
                        output.Add(String.Format("Block at ${0:x4} of length {1}", start, length)); 
                    }
                );
            }
            lastAddress = ptr;
        }
    }
}
