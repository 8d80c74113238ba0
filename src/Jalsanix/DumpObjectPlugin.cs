/*
 * Command do dumps an object's name and kind, then its variables, then its local method names when
 * it is not a clone. With no argument it uses the current object; otherwise the first argument
 * goes through GetSymbol and each further argument names a property to follow. An address that is
 * not a valid object is still shown when it lies in the list segment (its nodes) or is a disposed
 * clone; anything else throws DebuggerException.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
    // do [id/string]
    internal class DumpObjectPlugin : DebuggerPlugin
    {
        public override string Command { get { return "do"; } }

        public DumpObjectPlugin(Interpreter interpreter)
            : base(interpreter)
        {
            HelpString = "do [symbol] - dump an object (or current object if no symbol provided)";
        }

        public override void Do(string[] parameters, List<string> output)
        {
            Reg address = Context.CurrentObject;

            // A symbol can be followed by a chain of property references
            if (parameters.Length > 0)
            {
                address = GetSymbol(parameters[0]);
                // "do Obj a b" resolves Obj, reads property a from it, then reads property b from
                // that result. If a link along the way is not a valid object, the next name is
                // reported as unparsable and the rest are skipped.
                for (int i = 1; i < parameters.Length; i++)
                {
                    if(Interpreter.IsValidObject(address) == true)
                    {
                        address = Interpreter.ClassHelper.GetVariable(address, parameters[i]);
                    }
                    else
                    {
                        output.Add(String.Format("Unable to parse '{0}'", parameters[i]));
                        break;
                    }
                }
            }

            if (Interpreter.IsValidObject(address))
            {
                Object o = Interpreter.GetObject(address, true);
                string s = ClassHelper.GetName(address); // Can't use o.GetName, as we need the ObjectHandle if this is a clone object

                // GetInfo's value is matched against the class and clone sentinels; anything else
                // is reported as an instance.
                switch (o.GetInfo())
                {
                    case ClassHelper.ClassSentinel:
                        s += " (class)";
                        break;

                    case ClassHelper.CloneSentinel:
                        s += " (clone)";
                        break;

                    default:
                        s += " (instance)";
                        break;
                }

                output.Add(s);

                int varSelectorCount = ClassHelper.GetVarSelectorCount(address);

                // Each variable prints as its selector name and a friendly value, in the object's
                // own slot order.
                for (int i = 0; i < varSelectorCount; i++)
                {
                    ushort selector = ClassHelper.GetVariableSelector(address, i);
                    output.Add(String.Format("{0:s}: {1}", Selectors.GetName(selector), Interpreter.GetFriendlyName(ClassHelper.GetVariable(address, i), true, false)));
                }

                // Local method names are listed only when the object is not a clone.
                if (o.IsClone() == false)
                {
                    int lmSelectorCount = ClassHelper.GetLocalMethodCount(address);

                    for (int i = 0; i < lmSelectorCount; i++)
                    {
                        ushort selector = ClassHelper.GetLocalMethodSelector(address, i);
                        output.Add(String.Format("{0:s}()", Selectors.GetName(selector)));
                    }
                }
            }
            else if (address.Segment == SegmentIds.Lists)
            {
                bool disposed = false;
                // The list heap can return a list that has been disposed. It is still printed,
                // with each node tagged "(disposed)".
                SCILinkedList sciList = Interpreter.GetListHeap().GetDebugKernelObject(address, out disposed);
                if (sciList != null)
                {
                    for (int i = 0; i < sciList.Count; i++)
                    {
                        NodeData data = sciList[i];
                        // Each node prints its key as four hex digits, then its value's friendly
                        // name.
                        string s = String.Format("[{0:x4}]: {1} {2}", data.Key, Interpreter.GetFriendlyName(data.Value, true, false), disposed ? "(disposed)" : string.Empty);
                        output.Add(s);
                    }
                } else
                    throw new DebuggerException($"Invalid list {address}");
            }
            else if(address.Segment == SegmentIds.Clones)
            {
                Object obj = null;
                // Only a disposed clone is recognized here, and it prints the name read from that
                // object.
                if((obj = Interpreter.GetCloneHeap().GetDisposedKernelObject(address)) != null)
                {
                    string s = String.Format("Disposed object: {0}", Interpreter.ReadString(obj.GetName()));
                    output.Add(s);
                }
                else
                    throw new DebuggerException($"Not an object: {address}");
            }
            else
                throw new DebuggerException($"Not an object: {address}");
        }
    }
}
