/*
 * Locates data inside scripts. It gives the locals address and size for a script's segment. It
 * also finds the n-th block of a given type, either in a raw resource stream or in a loaded script
 * heap. Both block walkers follow the same chain: a type word, then a size word that counts the
 * four header bytes, ended by a None type.
 */
using System.IO;
using UnityEngine;

namespace Jalsanix
{
	class ScriptHelper
	{

		// Stores all classes / instances / dictionaries / said strings and the like

		private Interpreter interpreter;
		public ScriptHelper(Interpreter interpreter, ExecutionContext context)
		{
			this.interpreter = interpreter;
		}

		/// <summary>
		/// Casts the segment's heap to ScriptHeap, so the address must be in a script segment.
		/// Length is in bytes, twice the word count; without locals it returns Reg.Null and 0.
		/// </summary>
		public Reg GetLocalVarAddress(Reg scriptAddress, out int length)
		{
			Reg local = Reg.Null;
			length = 0;
			ScriptHeap heap = (ScriptHeap)interpreter.GetHeapBySegmentId(scriptAddress.GetSegment());
			if (heap.Locals != null)
			{
				local = heap.Locals.BasePointer;
				length = heap.Locals.GetWordCount() * 2;
			}
			return local;
		}

		public delegate bool MatchScriptObject(int indexInScript, Reg address);

		/// <summary>
		/// The count comes from the block size, so a 12-byte body gives 6 locals. Reading starts at
		/// the stream's current position, which is taken as the first block header.
		/// </summary>
		public ushort GetNumberOfLocalsRaw(MemoryStream stream)
		{
			ushort count = 0;
			int size;
			ushort location = GetAddressOfObjectType(stream, ScriptObject.LocalVariables, 0, out size);
			if (location != 0)
			{
				count = (ushort)(size / 2);
			}
			return count;
		}

		private ushort GetAddressOfObjectType(MemoryStream stream, ScriptObject typeRequested, int index, out int blockSize)
		{
			blockSize = 0;
			int current = 0;
			while (true)
			{
				ScriptObject objectType = (ScriptObject)SCIHelper.ReadWord(stream);
				blockSize = 4;
				if (objectType == ScriptObject.None) return 0;
				blockSize = SCIHelper.ReadWord(stream);
				blockSize = blockSize - 4;

				if (objectType == typeRequested)
				{
					if (index == current) return (ushort)stream.Position;
					current++;
				}
				stream.Seek(blockSize, SeekOrigin.Current);
			}
		}

		/// <summary>
		/// Same walk as the stream version, but over heap words starting at a loaded script's
		/// address. It returns the address just past the matching header, or Reg.Null.
		/// </summary>
		private Reg GetAddressOfObjectType(Reg scriptLoadAddress, ScriptObject typeRequested, int index, out int blockSize)
		{
			ScriptHeap heap = (ScriptHeap)interpreter.GetHeapBySegmentId(scriptLoadAddress.GetSegment());
			Reg seek = scriptLoadAddress;
			blockSize = 0;
			int current = 0;
			while (true)
			{
				ScriptObject objectType = (ScriptObject)heap.ReadWord(seek.Value).GetImmediate(null);
				seek += 2;
				blockSize = 4;
				if (objectType == ScriptObject.None) return Reg.Null;
				blockSize = heap.ReadWord(seek.Value).GetImmediate(null);
				seek += 2;
				blockSize = blockSize - 4;

				if (objectType == typeRequested)
				{
					if (index == current) return seek;
					current++;
				}
				seek += blockSize;
			}
		}

	}
}
