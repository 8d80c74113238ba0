/*
 * Command k prints one line per stack frame, numbered from 0 in the order StackFrames yields them.
 * Each line holds the frame's parameter address and a description built from its debug info:
 * object name and method for a send, the kernel function name, script and export for an exported
 * procedure, or the offset of an internal one, followed by its parameter values. GetStackTrace is
 * static and takes every dependency as an argument rather than reading plugin fields.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
    internal class StackTracePlugin : DebuggerPlugin
    {
        /// <summary>
        /// Selector number of the name property, looked up once; construction throws when Selectors
        /// has no such entry.
        /// </summary>
        ushort nameSelector;

        public override string Command { get { return "k"; } }

        public StackTracePlugin(Interpreter interpreter)
            : base(interpreter)
        {
            HelpString = "k - show callstack";

            if (!Selectors.GetNumber("name", out nameSelector))
            {
                throw new InvalidOperationException("Can't find name selector");
            }
        }

        static string AddStackString(int index, ClassHelper classHelper, Interpreter interpreter, ushort nameSelector, Selectors selectors, ExecutionContext context, DebugInfo debugInfo, Reg codeAddress, Reg paramStart, int paramCount, Reg stackBase)
        {
            // Offset of the instruction from the function's start, so code at 0x1234 in a function
            // at 0x1200 prints +34.
            ushort offset = (codeAddress - debugInfo.FunctionAddress).Value;
            string stPart;
            switch (debugInfo.Type)
            {
                case DebugInfoType.Send:
                    {
                        Reg codeObject = debugInfo.CodeObject;
                        ushort method = (ushort)debugInfo.MethodSelector;
                        string varName;
                        // The object's name comes from its name property when it has one;
                        // otherwise "Unknown" is shown.
                        int varSelectorIndex = classHelper.IsVariableSelector(codeObject, nameSelector, out varName);

                        string name;
                        if (varSelectorIndex == -1)
                        {
                            name = "Unknown";
                        }
                        else
                        {
                            name = interpreter.ReadString(classHelper.GetVariable(codeObject, varSelectorIndex));
                        }
                        stPart = string.Format("{0:s}:{1:s}+{2:x}", name, selectors.Strings[method], offset);
                    }
                    break;
                case DebugInfoType.Kernel:
                    stPart = interpreter.Kernel.Strings[debugInfo.KernelCall];
                    break;
                case DebugInfoType.CallExport:
                    stPart = string.Format("proc#{0:x3}({1:x})+{2:x}", debugInfo.ProcedureScript, debugInfo.ProcedureIndex, offset);
                    break;
                case DebugInfoType.CallInternal:
                    stPart = string.Format("proc_{0}+{1:x}", debugInfo.ProcedureOffset, offset);
                    break;
                default:
                    // Any other debug info type throws, which ends the whole trace.
                    throw new InvalidOperationException();
            }
            stPart += "(";
            // Reads paramCount - 1 slots starting 2 bytes past paramStart, so the first slot is
            // skipped. With paramCount 3 it prints the slots at +2 and +4, separated by a space.
            for (int j = 0; j < paramCount - 1; j++)
            {
                stPart += string.Format(j == 0 ? "{0:x4}" : " {0:x4}", context.Get(paramStart + ((j + 1) * 2)));
            }
            stPart += ")";

            return string.Format("{0}-{1}: {2}", index, stackBase, stPart);
        }

        public static void GetStackTrace(ClassHelper classHelper, Interpreter interpreter, ushort nameSelector, Selectors selectors, ExecutionContext context, List<string> output)
        {
            int frames = 0;

            foreach (StackFrame frame in context.StackFrames())
            {
                // VarParam serves both as the start of the parameters and as the address printed
                // before each line.
                output.Add(AddStackString(frames, classHelper, interpreter, nameSelector, selectors, context, frame.DebugInfo, frame.InstructionPtr, frame.VarParam, frame.MaxParam, frame.VarParam));
                frames++;
            }
        }

        public override void Do(string[] parameters, List<string> output)
        {
            GetStackTrace(ClassHelper, Interpreter, nameSelector, Selectors, Context, output);
        }
    }
}
