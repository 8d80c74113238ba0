/*
 * Base class for console debugger commands. A subclass names one command through Command or
 * several through Commands, and Do(int, ...) receives a command index that multi-command
 * subclasses compare with positions in their Commands array. The constructor caches the
 * interpreter's execution context and helpers for subclasses. Shared helpers turn typed text into
 * numbers, class/selector pairs or addresses, reporting bad input as DebuggerException, and
 * disassemble a single instruction.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
    internal abstract class DebuggerPlugin
    {
        private static char[] delimiterCM = new char[] {':'};

        public string HelpString { get; protected set; }
        /// <summary>
        /// Single-command plugins override Command, and Commands wraps it in a one-element array. A
        /// subclass that overrides neither throws NotSupportedException when Commands is read.
        /// </summary>
        public virtual string Command { get { throw new NotSupportedException(); } }
        public virtual string[] Commands { get { return new string[] { Command }; } }

        protected ClassHelper ClassHelper;
        protected Interpreter Interpreter { get; set; }
        protected ScriptHelper ScriptHelper;
        protected Selectors Selectors;
        protected ExecutionContext Context { get; set; }

        public DebuggerPlugin(Interpreter interpreter)
        {
            Interpreter = interpreter;
            Context = Interpreter.ExecutionContext;
            ClassHelper = Interpreter.ClassHelper;
            ScriptHelper = Interpreter.ScriptHelper;
            this.Selectors = Interpreter.Selectors;
        }

        public virtual void Do(string[] parameters, List<string> output)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The default dispatch ignores the index. Multi-command plugins override this overload
        /// instead and branch on the index.
        /// </summary>
        public virtual void Do(int commandIndex, string[] parameters, List<string> output)
        {
            Do(parameters, output);
        }

        protected ushort GetNumber(string text)
        {
            try
            {
                // Parses decimal text, and the cast keeps the low 16 bits: "65537" yields 1 and
                // "-1" yields 65535. Only FormatException becomes a DebuggerException; text
                // outside the Int32 range raises OverflowException, which is not caught here.
                return (ushort)Int32.Parse(text, System.Globalization.NumberStyles.Integer);
            }
            catch (FormatException)
            {
                throw new DebuggerException("Invalid number " + text);
            }
        }

        protected ushort GetHexNumber(string text)
        {
            try
            {
                // Same as GetNumber, but the text is read as hexadecimal without a prefix, so "1A"
                // yields 26.
                return (ushort)Int32.Parse(text, System.Globalization.NumberStyles.HexNumber);
            }
            catch (FormatException)
            {
                throw new DebuggerException("Invalid number " + text);
            }
        }

        /// <summary>
        /// Splits "Class:selector" at the colon. ps is cleared first so it is always assigned. The
        /// result is true only when there are exactly two parts and the second is a known selector
        /// name, so "Foo:init" gives ClassName "Foo" when init is a selector.
        /// </summary>
        protected bool GetProvisionalSymbol(string text, out ProvisionalSymbol ps)
        {
            ps.ClassName = String.Empty;
            ps.Selector = 0;

            string[] tokens = text.Split(delimiterCM);

            if (tokens.Length == 2)
            {
                ps.ClassName = tokens[0];
                return Selectors.GetNumber(tokens[1], out ps.Selector);
            }

            return false;
        }

        /// <summary>
        /// Resolves text to an address by trying these forms in order: a class name, an export
        /// written as proc_script_export, a bare hex number as an immediate, a hex pair separated
        /// by a colon, and finally Class:selector for a method's code address. The first form that
        /// matches wins, so a class whose name is also valid hex resolves to the class.
        /// </summary>
        protected Reg GetSymbol(string text)
        {

            Reg reg = Interpreter.SearchForClassAddress(text);
            if (reg != Reg.Null)
            {
                return reg;
            }

            // Is it an export?
            if (text.StartsWith("proc"))
            {
                // Any text starting with "proc" is committed to the export form. "proc_12_3" means
                // script 12, export 3; a different part count or non-numeric parts throw instead
                // of trying the later forms.
                string[] tokens = text.Split('_');
                if (tokens.Length == 3)
                {
                    int scriptNumber, exportNumber;
                    if (Int32.TryParse(tokens[1], out scriptNumber) && Int32.TryParse(tokens[2], out exportNumber))
                    {
                        try
                        {
                            return Interpreter.GetLoadedScript((ushort)scriptNumber).GetExport(exportNumber, true);
                        }
                        catch (InvalidOperationException e)
                        {
                            // GetLoadedScript's or GetExport's InvalidOperationException is
                            // rethrown as a DebuggerException with the same message.
                            throw new DebuggerException(e.Message);
                        }
                    }
                    else
                    {
                        throw new DebuggerException(String.Format("Invalid script/export number: {0}/{1}", tokens[1], tokens[2]));
                    }
                }

                throw new DebuggerException(String.Format("Invalid script/export number: {0}", text));
            }

            try
            {
                // A hex literal such as "1f" becomes the immediate 0x001F. Non-hex text lands in
                // the catch, where the colon forms are tried.
                return Reg.MakeImmediate((ushort)Int32.Parse(text, System.Globalization.NumberStyles.HexNumber));
            }
            catch (FormatException)
            {
                // Maybe it's a reg
                string[] tokens = text.Split(':');
                if (tokens.Length == 2)
                {
                    try
                    {
                        // Both halves must parse as hex to build a Reg from the two values. A
                        // FormatException here is swallowed, so Class:selector is tried next.
                        return new Reg((ushort)Int32.Parse(tokens[0], System.Globalization.NumberStyles.HexNumber), (ushort)Int32.Parse(tokens[1], System.Globalization.NumberStyles.HexNumber));
                    }
                    catch (FormatException)
                    {

                    }
                }

                // Maybe it's a property of an object
                tokens = text.Split(delimiterCM);

                if (tokens.Length == 2)
                {
                    ushort selector;
                    if (Selectors.GetNumber(tokens[1], out selector))
                    {
                        reg = Interpreter.SearchForClassAddress(tokens[0]);

                        if (reg != Reg.Null)
                        {
                            string varName;
                            // Property selectors are rejected because only a method has a code
                            // address to return.
                            int index = ClassHelper.IsVariableSelector(reg, selector, out varName);
                            if (index != -1)
                                throw new DebuggerException("Can't set bp on properties");

                            Reg methodAddress;
                            reg = ClassHelper.GetCodeAddressForMethod(reg, selector, out methodAddress);
                            return reg;
                        }
                        throw new DebuggerException("Can't find class " + tokens[0]);
                    }
                    throw new DebuggerException("Invalid selector " + tokens[1]);
                }

                throw new DebuggerException("Invalid symbol " + text);
            }
        }

        /// <summary>
        /// Formats one instruction as "address: name $op1 $op2 ...", printing as many operands as
        /// NumberOfOperands says, plus ExtraInfo for that operand count. An undecodable instruction
        /// prints ??? and moves nextInstructionPtr forward by one, so a caller stepping through
        /// memory still advances. Instructions are read from the current instruction heap whatever
        /// the address.
        /// </summary>
        public static string DisassembleInstruction(Interpreter interpreter, Reg instructionPtr, out Reg nextInstructionPtr)
        {
            ushort op1, op2, op3;

            Instruction instruction = interpreter.GetInstructionAt(interpreter.ExecutionContext.GetCurrentInstructionHeap(), instructionPtr, out op1, out op2, out op3, out nextInstructionPtr);
            string instructionString;
            if (instruction != null)
            {
                instructionString = instruction.ToString();

                if (instruction.NumberOfOperands >= 1)
                {
                    // Operands print as four hex digits with a $ prefix, so an op1 of 0x12 appears
                    // as " $0012 ".
                    instructionString += String.Format(" ${0:x4} ", op1);
                }

                if (instruction.NumberOfOperands >= 2)
                {
                    instructionString += String.Format("${0:x4} ", op2);
                }

                if (instruction.NumberOfOperands >= 3)
                {
                    instructionString += String.Format("${0:x4} ", op3);
                }

                if (instruction.NumberOfOperands == 1)
                {
                    instructionString += instruction.ExtraInfo(op1);
                }
                else if (instruction.NumberOfOperands == 2)
                {
                    instructionString += instruction.ExtraInfo(op1, op2);
                }
                else if (instruction.NumberOfOperands == 3)
                {
                    instructionString += instruction.ExtraInfo(op1, op2, op3);
                }
            }
            else
            {
                instructionString = "???";
                nextInstructionPtr = instructionPtr + 1;
            }

            return String.Format("{0}: {1:s}", instructionPtr, instructionString);
        }

        /// <summary>
        /// Instance wrapper that passes the plugin's own interpreter to the static version.
        /// </summary>
        protected string DisassembleInstruction(Reg instructionPtr, out Reg nextPtr)
        {
            return DisassembleInstruction(Interpreter, instructionPtr, out nextPtr);
        }
    }
}
