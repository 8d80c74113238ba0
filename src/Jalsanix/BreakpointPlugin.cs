/*
 * Turns a "bp" or "bpw" target into one Breakpoint and appends it to Interpreter.Breakpoints. For
 * "bp" a kernel function name is tried first, then an address symbol, and only if that fails a
 * Class:method whose class is not loaded. For "bpw" an object:property target is tried first,
 * otherwise the target is a memory address with an optional value. Any exception goes up to
 * Console, which prints it.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
    /// <summary>
    /// Adds to Interpreter.Breakpoints. "bp" stops before code runs, "bpw" after a write. The
    /// new breakpoint is listed with its number, the one "bd" and "be" take.
    /// </summary>
    internal class BreakpointPlugin : DebuggerPlugin
    {
        /// <summary>
        /// Do dispatches on the index Console finds here, so 0 must stay "bp" and 1 "bpw".
        /// </summary>
        private string[] commands = { "bp", "bpw" };

        public BreakpointPlugin(Interpreter interpreter)
            : base(interpreter)
        {
            HelpString = "bp target - break before the code at target runs: a kernel function name, an address,\n" +
                         "     proc_script_export or Class:method (a class that isn't loaded yet breaks on sends to it)\n" +
                         "bpw target [value] - break after a write to memory at target (only of value, if given),\n" +
                         "     or to a property, as object:property";
        }

        public override string[] Commands { get { return commands; } }

        public override void Do(int commandIndex, string[] parameters, List<string> output)
        {
            // With no parameters this throws IndexOutOfRangeException, which Console reports as a
            // missing parameter.
            string target = parameters[0];
            Breakpoint breakpoint = new Breakpoint();

            if (commandIndex == 0)
            {
                int kernelIndex;
                // A target that matches a kernel name never reaches GetSymbol.
                if (Interpreter.Kernel.MatchName(target, out kernelIndex))
                {
                    // The interpreter compares Address.Value with callk's kernel number.
                    breakpoint.Type = BreakpointType.Kernel;
                    breakpoint.Address = Reg.MakeImmediate((ushort)kernelIndex);
                }
                else
                {
                    try
                    {
                        breakpoint.Type = BreakpointType.Instruction;
                        breakpoint.Address = GetSymbol(target);
                    }
                    catch (DebuggerException)
                    {
                        // A Class:method whose class has no code loaded yet is matched by name
                        // when something is sent the method.
                        ProvisionalSymbol ps;
                        // The original error is rethrown when the target is not Class:method or
                        // when its class can be found, since then a provisional breakpoint would
                        // not explain the failure.
                        if (!GetProvisionalSymbol(target, out ps) || Interpreter.SearchForClassAddress(ps.ClassName) != Reg.Null)
                        {
                            throw;
                        }
                        breakpoint.Type = BreakpointType.Provisional;
                        breakpoint.ProvisionalSymbol = ps;
                    }
                }
            }
            else
            {
                ProvisionalSymbol ps;
                if (GetProvisionalSymbol(target, out ps))
                {
                    // A target in object:property form that names no findable object fails here
                    // instead of being tried as a memory address.
                    Reg objectAddress = Interpreter.SearchForClassAddress(ps.ClassName);
                    if (objectAddress == Reg.Null)
                    {
                        throw new DebuggerException("Can't find object " + ps.ClassName);
                    }
                    Object o = Interpreter.GetObject(objectAddress, true);
                    // -1 means the selector is not one of the object's variables, such as a
                    // method.
                    int propIndex = o.GetVariableIndex(ps.Selector);
                    if (propIndex == -1)
                    {
                        throw new DebuggerException("Not a property: " + target);
                    }
                    breakpoint.Type = BreakpointType.PropertyWrite;
                    breakpoint.Object = o;
                    breakpoint.PropIndex = propIndex;
                }
                else
                {
                    breakpoint.Type = BreakpointType.Memory;
                    breakpoint.Address = GetSymbol(target);
                    if (parameters.Length > 1)
                    {
                        // Value is added to Memory, so ToString shows "address = value".
                        breakpoint.Type |= BreakpointType.Value;
                        breakpoint.Value = GetSymbol(parameters[1]);
                    }
                }
            }

            // The breakpoint is added only after every lookup succeeded, so a failed command
            // leaves the list unchanged. With two breakpoints already present, this one is printed
            // as 2.
            Interpreter.Breakpoints.Add(breakpoint);
            output.Add(String.Format("{0} {1}", Interpreter.Breakpoints.Count - 1, breakpoint.ToString()));
        }
    }
}
