using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsanix
{
    /// <summary>
    /// The debugger console, shown by Game while the interpreter is paused. A typed line is split
    /// on whitespace into a command and its parameters and handed to the plugin whose Commands
    /// holds the command; whatever the plugin writes, or the message of what it throws, is
    /// appended to the output text.
    /// </summary>
    public class Console : MonoBehaviour
    {
        /// <summary>
        /// The game whose interpreter the console inspects.
        /// </summary>
        public Game game;

        /// <summary>
        /// Every line the console prints is appended here, followed by a newline.
        /// </summary>
        public UnityEngine.UI.Text output;

        /// <summary>
        /// The stack frame that "frame" selects and that "r" and the variable commands read: 0
        /// is the current frame, higher numbers go toward the callers.
        /// </summary>
        public int CurrentStackFrameDisplay { get; set; }

        private static char[] whitespace = new char[] { ' ', '\t' };

        private List<DebuggerPlugin> plugins;

        /// <summary>
        /// Runs one typed line, echoing it first. This is what the scene's input field calls when
        /// a line is submitted.
        /// </summary>
        public void OnSubmit(string line)
        {
            AddLine("> " + line);
            Execute(line);
        }

        /// <summary>
        /// Called by Game on the frame a pause starts: prints why the game stopped, then where it
        /// stands, as "r" prints it.
        /// </summary>
        public void AddDefaultStopLine()
        {
            Interpreter interpreter = game.Interpreter;
            CurrentStackFrameDisplay = 0;
            if (interpreter.FatalError != null)
            {
                AddLine("Fatal error: " + interpreter.FatalError);
            }
            else
            {
                int hit = GetBreakpointAtInstruction(interpreter);
                if (hit != -1)
                {
                    AddLine(String.Format("Breakpoint {0} hit: {1}", hit, interpreter.Breakpoints[hit]));
                }
            }
            Execute("r");
        }

        /// <summary>
        /// The interpreter resets BreakpointHit as soon as it pauses, so an instruction or kernel
        /// breakpoint is found again by matching it against the instruction about to run. The
        /// other kinds stop after the write or send that hit them and cannot be told apart here.
        /// </summary>
        private static int GetBreakpointAtInstruction(Interpreter interpreter)
        {
            if (interpreter.Breakpoints.Count == 0)
            {
                return -1;
            }
            ExecutionContext context = interpreter.ExecutionContext;
            ushort op1, op2, op3;
            Reg nextPtr;
            Instruction instruction = interpreter.GetInstructionAt(context.GetCurrentInstructionHeap(), context.InstructionPtr, out op1, out op2, out op3, out nextPtr);
            for (int i = 0; i < interpreter.Breakpoints.Count; i++)
            {
                Breakpoint breakpoint = interpreter.Breakpoints[i];
                if (breakpoint.Active)
                {
                    if ((breakpoint.Type & BreakpointType.Instruction) != 0)
                    {
                        if (breakpoint.Address == context.InstructionPtr)
                        {
                            return i;
                        }
                    }
                    else if ((breakpoint.Type & BreakpointType.Kernel) != 0)
                    {
                        if (instruction is callk && op1 == breakpoint.Address.Value)
                        {
                            return i;
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// The plugins read the interpreter's context, helpers and selectors in their
        /// constructors, so they are built on first use, when Game.Awake has initialised the
        /// interpreter.
        /// </summary>
        private void CreatePlugins()
        {
            Interpreter interpreter = game.Interpreter;
            plugins = new List<DebuggerPlugin>();
            plugins.Add(new GoPlugin(interpreter, this));
            plugins.Add(new StepPlugin(interpreter));
            try
            {
                plugins.Add(new StackTracePlugin(interpreter));
            }
            catch (InvalidOperationException e)
            {
                // Without a name selector there is no "k"; the other commands still work.
                AddLine(e.Message);
            }
            plugins.Add(new RegisterPlugin(interpreter, this));
            plugins.Add(new DumpVariablePlugin(interpreter, this));
            plugins.Add(new DisassemblePlugin(interpreter));
            plugins.Add(new DumpMemoryPlugin(interpreter));
            plugins.Add(new DumpObjectPlugin(interpreter));
            plugins.Add(new DumpStringPlugin(interpreter));
            plugins.Add(new SelectorPlugin(interpreter));
            plugins.Add(new DumpClassesPlugin(interpreter));
            plugins.Add(new DumpScriptsPlugin(interpreter));
            plugins.Add(new DumpHeapPlugin(interpreter));
            plugins.Add(new DumpSavePixelsPlugin(interpreter));
            plugins.Add(new DumpCastPlugin(interpreter));
            plugins.Add(new DumpSoundsPlugin(interpreter));
            plugins.Add(new BreakpointPlugin(interpreter));
            plugins.Add(new DisableBreakpointPlugin(interpreter));
            plugins.Add(new ParserPlugin(interpreter));
        }

        private void Execute(string line)
        {
            if (plugins == null)
            {
                CreatePlugins();
            }

            string[] tokens = line.Split(whitespace, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                return;
            }
            string command = tokens[0];
            string[] parameters = new string[tokens.Length - 1];
            Array.Copy(tokens, 1, parameters, 0, parameters.Length);

            List<string> lines = new List<string>();
            if (command == "help")
            {
                foreach (DebuggerPlugin plugin in plugins)
                {
                    lines.AddRange(plugin.HelpString.Split('\n'));
                }
                lines.Add("help - list the commands");
            }
            else
            {
                DebuggerPlugin plugin = null;
                int commandIndex = -1;
                foreach (DebuggerPlugin p in plugins)
                {
                    commandIndex = Array.IndexOf(p.Commands, command);
                    if (commandIndex != -1)
                    {
                        plugin = p;
                        break;
                    }
                }

                if (plugin == null)
                {
                    lines.Add("Unknown command " + command + " (help lists the commands)");
                }
                else
                {
                    // What the plugin wrote before it threw is kept, and the error follows it.
                    try
                    {
                        plugin.Do(commandIndex, parameters, lines);
                    }
                    catch (IndexOutOfRangeException) when (parameters.Length == 0)
                    {
                        lines.Add(command + ": missing parameter");
                    }
                    catch (SCIException e)
                    {
                        lines.Add(e.ExtraInfo(game.Interpreter));
                    }
                    catch (Exception e)
                    {
                        lines.Add(e.Message);
                    }
                }
            }

            foreach (string s in lines)
            {
                AddLine(s);
            }
        }

        private void AddLine(string line)
        {
            output.text += line + "\n";
        }
    }
}
