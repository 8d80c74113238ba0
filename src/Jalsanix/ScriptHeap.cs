using System.Collections.Generic;
using UnityEngine;
using System.Collections;
using System;

namespace Jalsanix
{
	/// <summary>
	/// Read-only heap holding a script's raw bytes at addresses from minValue up, plus a map from
	/// object addresses to live objects.
	/// </summary>
	public class ScriptHeap : HeapBase
	{
		ushort minValue;

		/// <summary>
		/// Converts an address to an index into Raw, e.g. 0x1042 with minValue 0x1000 gives 0x42;
		/// throws below minValue or past the end. A word access at the last byte still fails on the
		/// second byte.
		/// </summary>
		ushort AddressToByteArrayIndex(ushort address)
		{
			if (address < minValue) throw new System.InvalidOperationException(string.Format("Invalid pointer for heap: {0:x4}", address));
			address -= minValue;
			if (address >= Raw.Length) throw new System.InvalidOperationException(string.Format("Address out of range: {0:x4}", address + minValue));
			return address;
		}

		/// <summary>
		/// Throws if data does not fit in Raw from that address.
		/// </summary>
		public void Init(byte[] data, ushort address)
		{
			address = AddressToByteArrayIndex(address);
			data.CopyTo(Raw, address);
		}

		/// <summary>
		/// Only the loader writes; the public WriteWord and WriteByte always throw.
		/// </summary>
		public void WriteWordInternal(ushort address, Reg w)
		{
			address = AddressToByteArrayIndex(address);
			Raw[address] = (byte)(w.Value & 0xff);
			Raw[address + 1] = (byte)((w.Value & 0xff00) >> 8);
		}

		// These read/write words/bytes from a pure data segment. We should separate the object storage somehow.

		public override void WriteWord(ushort address, Reg w)
		{
			throw new InvalidOperationException("Can't write to script heap.");
		}


		public override Reg ReadWord(ushort address)
		{
			address = AddressToByteArrayIndex(address);
			ushort b0 = (ushort)Raw[address];
			ushort b1 = (ushort)Raw[address + 1];
			return Reg.MakeImmediate((ushort)(b0 | (b1 << 8)));
		}

		public override void WriteByte(ushort address, byte b)
		{
			throw new InvalidOperationException("Can't write to script heap.");
		}

		public override byte ReadByte(ushort address)
		{
			address = AddressToByteArrayIndex(address);
			return Raw[address];
		}

		byte[] Raw;

		// SCI expects objects to have a direct pointer to them and for that pointer to
		// never change.  All objects are also stored in a script heap and are accessable
		// via a byte offset in the raw data.  To get around this, we maintain a hashtable
		// of address pointers to our pre-loaded script object classes.  This means the raw
		// structure in the script data isn't important to our implementation.  However
		// if SCI code does anything to modify the raw struct we expect the address to coincide
		// so we can look it up in our table.
		Dictionary<ushort, Object> addressToObject = new Dictionary<ushort, Object>();

		// Note - We allocate a script with a given size to ensure Array resources can be relocated and the script resource
		// is pushed into memory at the correct location / directly after it's code.
		public ScriptHeap(int size, ushort minValue, ushort segmentId)
			: base(segmentId)
		{
			this.minValue = minValue;
			Raw = new byte[size];
		}

		public FixedHeap Locals = null;

		public Object GetObject(ushort address, bool throwIfInvalid = true)
		{
			Object ret = null;
			// Without throwIfInvalid a missing address returns null.
			if (!addressToObject.TryGetValue(address, out ret) && throwIfInvalid) throw new InvalidOperationException(string.Format("ScriptHeap {1:x4} doesn't contain {0:x4}", address, SegmentId));
			return ret;
		}

		public void SetObject(ushort address, Object o)
		{
			addressToObject[address] = o;
		}

		/// <summary>
		/// Linear scan that returns the first match in dictionary order, or Reg.Null.
		/// </summary>
		public Reg GetObjectByName(Interpreter interpreter, string name)
		{
			foreach (var kvp in addressToObject)
			{
				if (interpreter.ReadString(kvp.Value.GetName()) == name)
				{
					return new Reg(SegmentId, kvp.Key);
				}
			}
			return Reg.Null;
		}

		// Ahh exposing this directly isn't ideal... But it'll get around changes in GetObject.
		public IEnumerable<KeyValuePair<Reg, Object>> EnumerateObjects()
		{
			foreach (var pair in addressToObject)
			{
				yield return new KeyValuePair<Reg, Object>(new Reg(SegmentId, pair.Key), pair.Value);
			}
		}


		/// <summary>
		/// Clears only the object map; Raw keeps its bytes.
		/// </summary>
		public override void ResetMemory()
		{
			addressToObject.Clear();
		}

	}
}
