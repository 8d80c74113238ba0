/*
 * Writes and reads a save as one linear binary record: version, objects, dynamic heap, locals,
 * kernel lists, loaded script numbers, sound state and Mersenne state. Deserialize must read the
 * fields in exactly the order Serialize writes them, because nothing in the stream marks where a
 * section begins. Each collection is preceded by a 16-bit count. The heap and Mersenne objects are
 * not created on load; the caller passes existing instances and they are filled in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Jalsanix
{
	public class SaveGame
	{
		public ushort Version = 1; 
		public List<ObjectHolder> Objects;
		public List<LocalsHolder> Locals;
		public List<ListHolder> KernelLists;
		public List<ushort> LoadedScriptNumbers;
		public byte[] SoundState;
		public DynamicHeap DynamicHeap;
		public Mersenne Mersenne;

		public void Serialize(BinaryWriter writer)
		{
			writer.Write(Version);
			writer.Write((ushort)Objects.Count);
			foreach (var obj in Objects) obj.Serialize(writer);
			DynamicHeap.Serialize(writer);
			writer.Write((ushort)Locals.Count);
			foreach (var local in Locals) local.Serialize(writer);
			writer.Write((ushort)KernelLists.Count);
			foreach (var list in KernelLists) list.Serialize(writer);
			writer.Write((ushort)LoadedScriptNumbers.Count);
			foreach (var script in LoadedScriptNumbers) writer.Write(script);
			// The length prefix lets Deserialize call ReadBytes with the exact byte count.
			writer.Write((ushort)SoundState.Length);
			writer.Write(SoundState);
			Mersenne.Serialize(writer);
		}

		public static SaveGame Deserialize(BinaryReader reader, DynamicHeap dynamicHeap, Mersenne mersenne)
		{
			SaveGame sg = new SaveGame();
			sg.DynamicHeap = dynamicHeap;
			sg.Mersenne = mersenne;
			sg.Version = reader.ReadUInt16();
			int count = reader.ReadUInt16();
			sg.Objects = new List<ObjectHolder>(count);
			for (int i = 0; i < count; i++) sg.Objects.Add(ObjectHolder.Deserialize(reader));
			// The heap section sits between objects and locals, matching the point where Serialize
			// wrote it.
			dynamicHeap.Deserialize(reader);
			count = reader.ReadUInt16();
			sg.Locals = new List<LocalsHolder>(count);
			for (int i = 0; i < count; i++) sg.Locals.Add(LocalsHolder.Deserialize(reader));
			count = reader.ReadUInt16();
			sg.KernelLists = new List<ListHolder>(count);
			for (int i = 0; i < count; i++) sg.KernelLists.Add(ListHolder.Deserialize(reader));

			count = reader.ReadUInt16();
			sg.LoadedScriptNumbers = new List<ushort>(count);
			for (int i = 0; i < count; i++) sg.LoadedScriptNumbers.Add(reader.ReadUInt16());
			count = reader.ReadUInt16();
			sg.SoundState = reader.ReadBytes(count);

			sg.Mersenne.Deserialize(reader);
			return sg;
		}


	}
}
