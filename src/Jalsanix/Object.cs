/*
 * Holds a script object's property values next to the shared selector table. The first four value
 * slots are the species, superclass, info word and name. The copy constructor makes a clone and
 * updates the info bits and superclass. Serialize and Deserialize save and restore species,
 * values, function table and locals.
 */
namespace Jalsanix
{
	/// <summary>
	/// A script object or class: its property selectors and values.
	/// </summary>
	public class Object
	{
		public ushort speciesNumber;
		public ushort[] propertySelectors;
		public Reg[] propertyValues;
		public Reg FunctionTableAddress;
		public Reg LocalsAddress;

		public Object()
		{
		}

		public Object(Object cloneSource)
		{
			// The clone gets its own values array but shares the selectors array with its source.
			propertyValues = (Reg[])cloneSource.propertyValues.Clone();
			FunctionTableAddress = cloneSource.FunctionTableAddress;
			LocalsAddress = cloneSource.LocalsAddress;
			propertySelectors = cloneSource.propertySelectors;
			speciesNumber = cloneSource.speciesNumber;

			ushort info = GetInfo();
			info |= ClassHelper.CloneSentinel; // clone bit
			// The values were just copied, so this checks the source's class bit.
			if (IsClass())
			{
				// A clone of a class is an instance whose super class is that class.
				info &= 0x7FFF;
				Reg species = cloneSource.GetSpeciesAddress();
				SetSuperClassAddress(species);
			}
			SetInfo(info);
		}

		public Object(ushort speciesNumber, ushort[] propertySelectors)
		{
			this.speciesNumber = speciesNumber;
			this.propertySelectors = propertySelectors;
			propertyValues = new Reg[propertySelectors.Length];
		}

		/// <summary>
		/// Used only by Deserialize and leaves propertySelectors null; Serialize does not write the
		/// selectors.
		/// </summary>
		private Object(ushort speciesNumber, int propertyCount)
		{
			this.speciesNumber = speciesNumber;
			propertyValues = new Reg[propertyCount];
		}

		public void Serialize(System.IO.BinaryWriter writer)
		{
			writer.Write(speciesNumber);
			writer.Write((ushort)propertyValues.Length);
			for (int i = 0; i < propertyValues.Length; i++)
			{
				propertyValues[i].Serialize(writer);
			}
			FunctionTableAddress.Serialize(writer);
			LocalsAddress.Serialize(writer);
		}

		public static Object Deserialize(System.IO.BinaryReader reader)
		{
			ushort species = reader.ReadUInt16();
			int count = reader.ReadUInt16();
			Object obj = new Object(species, count);
			for (int i = 0; i < count; i++)
			{
				obj.propertyValues[i] = Reg.Deserialize(reader);
			}
			obj.FunctionTableAddress = Reg.Deserialize(reader);
			obj.LocalsAddress = Reg.Deserialize(reader);
			return obj;
		}

		public int GetVariableIndex(ushort selector)
		{
			for (int i = 0; i < propertySelectors.Length; i++)
			{
				if (selector == propertySelectors[i])
				{
					// Returns the first matching slot, or -1 when the selector is absent.
					return i;
				}
			}
			return -1;
		}

		public void SetProperty(int index, Reg value, Interpreter interpreter = null)
		{
			if (interpreter != null && interpreter.Breakpoints.Count > 0)
			{
				foreach (Breakpoint bp in interpreter.Breakpoints)
				{
					if (bp.Active && bp.Type == BreakpointType.PropertyWrite && bp.Object == this && bp.PropIndex == index)
					{
						// An active property-write breakpoint on this slot pauses the interpreter,
						// but the write below still happens.
						interpreter.IsPaused = true;
					}
				}
			}
			propertyValues[index] = value;
		}

		public Reg GetProperty(int index)
		{
			return propertyValues[index];
		}

		public ushort GetVarSelectorCount()
		{
			return (ushort)propertyValues.Length;
		}

		public Reg GetSpeciesAddress()
		{
			return propertyValues[0];
		}

		public Reg GetSuperClassAddress()
		{
			return propertyValues[1];
		}

		public void SetSuperClassAddress(Reg superClass)
		{
			propertyValues[1] = superClass;
		}

		public ushort GetInfo()
		{
			return propertyValues[2].Value;
		}

		public Reg GetName()
		{
			return propertyValues[3];
		}

		public bool IsClass()
		{
			return (GetInfo() & ClassHelper.ClassSentinel) != 0;
		}

		public bool IsInstance()
		{
			return (GetInfo() & ClassHelper.ClassSentinel) == 0;
		}

		public bool IsClone()
		{
			return (GetInfo() & ClassHelper.CloneSentinel) != 0;
		}

		public void SetInfo(ushort info)
		{
			propertyValues[2] = Reg.MakeImmediate(info);
		}
	}
}
