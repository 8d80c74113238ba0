/*
 * Resolves methods and properties on interpreted objects for the interpreter. It walks an object's
 * species and superclass chain to find the code address of a method selector. It maps selector
 * names to property indexes and reads or writes property slots. Name-based access converts the
 * name to a selector number through interpreter.Selectors, finds its index with IsVariableSelector
 * on the object's class, then uses that index on the object itself. Most failures set
 * interpreter.FatalError and return Reg.Null or -1. GetCodeAddressForMethod, GetLocalVarAddress
 * and GetVariableSelector throw instead.
 */
using System;
using System.IO;

namespace Jalsanix
{
    internal class ClassHelper
    {
        Interpreter interpreter;
        /// <summary>
        /// Used only where raw words are read from an address: method counts, method selectors and
        /// class selector tables.
        /// </summary>
        ExecutionContext context;

        public const ushort CloneSentinel = 0x1;
        public const ushort ClassSentinel = 0x8000;

        public ClassHelper(Interpreter interpreter, ExecutionContext context)
        {
            this.interpreter = interpreter;
            this.context = context;
        }

        /// <summary>
        /// Records a fatal error naming the address when it is not a valid object, then returns
        /// false.
        /// </summary>
        public bool AssertClassOrObj(Reg classAddress)
        {
            bool valid = IsValid(classAddress);
            if (!valid)
            {
                interpreter.FatalError = (string.Format("Invalid class at {0}", classAddress));
            }
            return valid;
        }

        public bool IsValid(Reg classAddress)
        {
            return interpreter.IsValidObject(classAddress);
        }

        /// <summary>
        /// Throws SelectorNotFound when no class in the chain defines the selector;
        /// CheckCodeAddressForMethod returns Reg.Null in that case instead.
        /// </summary>
        public Reg GetCodeAddressForMethod(Reg classAddress, ushort selector, out Reg resultingClass)
        {
            Reg val = CheckCodeAddressForMethod(classAddress, selector, out resultingClass);
            if (val == Reg.Null)
            {
                throw new SelectorNotFound(selector, classAddress);
            }
            return val;
        }

        public Reg CheckCodeAddressForMethod(Reg classAddress, ushort selector, out Reg resultingClass)
        {
            return GetCodeAddressForMethodHelper(classAddress, selector, out resultingClass);
        }

        /// <summary>
        /// Searches the given class, then recurses up the chain. resultingClass is overwritten at
        /// each level, so on success it names the class that defined the method. For example, if an
        /// instance misses, its species A misses, and A's superclass B matches, the result is B's
        /// code address with resultingClass set to B.
        /// </summary>
        private Reg GetCodeAddressForMethodHelper(Reg classAddress, ushort selector, out Reg resultingClass)
        {
            resultingClass = classAddress;

            // If it's on this class, good!
            Reg code = GetCodeAddressForMethodLocal(classAddress, selector);

            // Not on this class, then look up the chain
            if (Reg.Null == code)
            {
                // Get superclass
                Reg superClass = GetSuperClassAddress(classAddress);

                // No superclass further up the chain
                if (Reg.Null != superClass)
                {
                    // Check in superclass
                    code = GetCodeAddressForMethodHelper(superClass, selector, out resultingClass);
                }
            }
            return code;
        }


        // Used by scripts to know whether an instance is a specific script object type
        public bool IsSuperClassOf(Reg classAddress, ushort classNumber)
        {
            Reg superClass = interpreter.FindClassAddress(classNumber);

            Reg currentObject = classAddress;
            do
            {
                Object @class = interpreter.GetObject(currentObject, true);
                if (@class != null)
                {
                    currentObject = @class.GetSuperClassAddress();
                }
                else
                {
                    interpreter.FatalError = ("Problem with superclass chain.");
                    return false;
                }

            } while (currentObject != superClass && currentObject != ClassHelper.BaseObject);
            return currentObject == superClass;
        }

        public Reg GetSuperClassAddress(Reg classAddress)
        {
            Reg super;
            Object obj = interpreter.GetObject(classAddress, true);
            // A class links to its superclass, while an instance links to its species. Either way
            // the chain walk moves up one level. A non-object (GetObject has recorded the error)
            // has none.
            if (obj == null)
            {
                return Reg.Null;
            }
            if (obj.IsClass())
            {
                super = obj.GetSuperClassAddress();
            }
            else
            {
                super = obj.GetSpeciesAddress();
            }

            // An offset of 0xffff ends the chain (the same value as BaseObject); turning it into
            // Reg.Null is what stops the method-lookup recursion.
            if (super.Value == 0xffff)
            {
                super = Reg.Null;
            }

            return super;
        }

        /// <summary>
        /// Method table layout as read here: a count word, then count selector words, then one
        /// skipped word, then code offsets. With count 3 and a match at index 1, cur is at +8 after
        /// the loop and moves to +12, the second code word. The loop does not stop early, so with a
        /// duplicated selector the last match wins.
        /// </summary>
        private Reg GetCodeAddressForMethodLocal(Reg classAddress, ushort selector)
        {
            if (!AssertClassOrObj(classAddress))
            {
                return Reg.Null;
            }
            Reg methodTable = GetMethodTableAddress(classAddress);

            HeapBase heap = interpreter.GetHeapBySegmentId(methodTable.GetSegment());

            Reg cur = methodTable;
            int count = heap.ReadWord(cur.Value).GetImmediate();
            cur += 2;

            int offset = -1;
            for (int i = 0; i < count; i++)
            {
                if (selector == heap.ReadWord(cur.Value).GetImmediate())
                {
                    offset = i;
                }
                cur += 2;
            }
            if (offset != -1)
            {
                cur += 2 + offset * 2;
                // The code offset is returned in the method table's own segment.
                return new Reg(methodTable.GetSegment(), heap.ReadWord(cur.Value).GetImmediate());
            }
            return Reg.Null;
        }

        /// <summary>
        /// Works on the raw script stream before objects exist. It reads the word at classAddress+4
        /// and adds the position just after that word. For example, classAddress 0x100 with word
        /// 0x20 gives 0x106 + 0x20 = 0x126. The ushort sum wraps on overflow.
        /// </summary>
        public ushort GetMethodTableAddressPreLoad(Stream stream, ushort classAddress)
        {
            stream.Seek(classAddress + 4, SeekOrigin.Begin);
            ushort val = SCIHelper.ReadWord(stream);
            val += (ushort)(stream.Position);
            return val;
        }

        public Reg GetLocalVarAddress(Reg classAddress)
        {
            Object obj = interpreter.GetObject(classAddress, true);
            if (obj == null)
            {
                throw new InvalidOperationException("Invalid class address " + classAddress.ToString());
            }
            return obj.LocalsAddress;
        }

        /// <summary>
        /// Returns Reg.Null, with the fatal error already recorded, for an invalid address.
        /// </summary>
        public Reg GetMethodTableAddress(Reg classAddress)
        {
            if (!AssertClassOrObj(classAddress))
            {
                return Reg.Null;
            }
            Object @class = interpreter.GetObject(classAddress, true);
            return @class.FunctionTableAddress;

        }

        /// <summary>
        /// The count is the first word of the method table.
        /// </summary>
        public ushort GetLocalMethodCount(Reg classAddress)
        {
            Reg methodTable = GetMethodTableAddress(classAddress);

            return context.Get(methodTable).GetImmediate();
        }

        public ushort GetVarSelectorCount(Reg classAddress)
        {
            Object obj = interpreter.GetObject(classAddress, true);
            return obj.GetVarSelectorCount();
        }

        /// <summary>
        /// Only class objects hold the selector table, so an instance recurses to its species. For
        /// a class, index i is read at classAddress + 8 + 2i + 2n, where n is the variable count.
        /// For example, n 10 and i 3 give offset 34. An index of n or more throws.
        /// </summary>
        public ushort GetVariableSelector(Reg classAddress, Int32 index)
        {
            ushort varSelectors = GetVarSelectorCount(classAddress);
            if (index < varSelectors)
            {
                if (interpreter.IsClass(classAddress))
                {
                    return context.Get(classAddress + (8 + index * 2 + varSelectors * 2)).GetImmediate();
                }
                return GetVariableSelector(GetSuperClassAddress(classAddress), index);
            }
            throw new InvalidOperationException("Invalid index into class's selector table");
        }

        /// <summary>
        /// Index 0 reads the word right after the count word, matching the table layout in
        /// GetCodeAddressForMethodLocal.
        /// </summary>
        public ushort GetLocalMethodSelector(Reg classAddress, Int32 index)
        {
            Reg methodTable = GetMethodTableAddress(classAddress);

            return (ushort)context.Get(methodTable + 2 * (1 + index)).GetImmediate();
        }

        // -1 = Invalid object or superclass
        public int IsVariableSelector(Reg classAddress, ushort selector, out string stringError)
        {
            if (!IsValid(classAddress))
            {
                stringError = string.Format("Invalid object: {0}", classAddress);
                return -1;
            }

            // Variable indexes are looked up on a class, so an instance is replaced by its species
            // before the lookup; the index found applies to the instance's own slots.
            if (!interpreter.IsClass(classAddress))
            {
                // Object then is going to get its super to start us off
                classAddress = GetSuperClassAddress(classAddress);
                if (!IsValid(classAddress))
                {
                    stringError = string.Format("Invalid superclass object: {0}", classAddress);
                    return -1;
                }
            }
            stringError = null;
            Object @class = interpreter.GetObject(classAddress, true);

            return @class.GetVariableIndex(selector);
        }


        /// <summary>
        /// Unlike GetVariable, this records no fatal error. An unknown name or a -1 index just
        /// gives false, which is what the optional accessors rely on.
        /// </summary>
        public bool HasVarSelector(Reg classAddress, string selectorName)
        {
            ushort selector;

            if (interpreter.Selectors.GetNumber(selectorName, out selector))
            {
                string error;
                int varIndex = IsVariableSelector(classAddress, selector, out error);
                if (varIndex == -1)
                {
                    return false;
                }
                return true;
            }

            return false;
        }




        /// <summary>
        /// Two lookups, name to selector number and selector number to slot index, before the slot
        /// is read. Either failure records a fatal error and gives Reg.Null.
        /// </summary>
        public Reg GetVariable(Reg classAddress, string selectorName)
        {
            ushort selector;

            if (interpreter.Selectors.GetNumber(selectorName, out selector))
            {

                string error;

                int varIndex = IsVariableSelector(classAddress, selector, out error);
                if (varIndex == -1)
                {
                    interpreter.FatalError = (string.Format("No selector {0:s} on {1}", selectorName, classAddress));
                    return Reg.Null;
                }
                return GetVariable(classAddress, varIndex);

            }
            else
            {
                interpreter.FatalError = ("Problem with selector name " + selectorName);
                return Reg.Null;
            }
        }

        public void SetVariable(Reg classAddress, string selectorName, Reg value)
        {
            ushort selector;
            if (interpreter.Selectors.GetNumber(selectorName, out selector))
            {
                string error;
                int varIndex = IsVariableSelector(classAddress, selector, out error);
                if (varIndex == -1)
                {
                    interpreter.FatalError = (string.Format("No selector {0:s} on {1}", selectorName, classAddress));
                    return;
                }
                SetVariable(classAddress, varIndex, value);
            }
            else
            {
                interpreter.FatalError = ("Problem with selector name " + selectorName);
            }
        }

        public void SetVariable(Reg classAddress, Int32 index, Reg value)
        {
            Object obj = interpreter.GetObject(classAddress, true);
            if (obj != null)
            {
                // Indexes 0–2 only record a fatal error message here. The write still happens
                // unless the index also fails the bounds check below.
                if (index <= 2)
                {
                    interpreter.FatalError = ("Setting important var");
                }
                if (index >= obj.propertyValues.Length)
                {
                    interpreter.FatalError = ("Invalid property index: " + index);
                    return;
                }
                obj.SetProperty(index, value, interpreter);
            }
        }

        /// <summary>
        /// A null object gives Reg.Null without a new message here; an index past the property
        /// array records a fatal error.
        /// </summary>
        public Reg GetVariable(Reg classAddress, Int32 index)
        {
            Object obj = interpreter.GetObject(classAddress, true);
            if (obj == null)
            {
                return Reg.Null;
            }
            if (index >= obj.propertyValues.Length)
            {
                interpreter.FatalError = ("Invalid property index: " + index);
                return Reg.Null;
            }
            return obj.GetProperty(index);
        }

        public string GetName(Reg classAddress)
        {
            Object obj = interpreter.GetObject(classAddress, true);
            return interpreter.ReadString(obj.GetName());
        }

        /// <summary>
        /// Slot 0 holds the species link.
        /// </summary>
        public Reg GetSpecies(Reg classAddress)
        {
            return GetVariable(classAddress, 0);
        }

        /// <summary>
        /// Immediate 0xffff, the same value GetSuperClassAddress treats as the end of the chain;
        /// IsSuperClassOf stops its walk on it.
        /// </summary>
        public static Reg BaseObject = Reg.MakeImmediate(0xffff);
    }
}
