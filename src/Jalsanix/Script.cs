/*
 * Represents one loaded script resource: its exports, said specs, synonyms, word groups, local
 * variables and the objects and classes it defines. A resource is a chain of blocks, each a type
 * word and a size word that counts those four header bytes, ended by a None type word. PreFlight
 * walks the chain first and loads the scripts that define superclasses used here. LoadAt then
 * relocates addresses in a copy of the resource, places it in the script heap, and builds Objects,
 * exports and vocabulary data. Reference counts link scripts: LoadAt adds one to each dependency,
 * and OnUnload releases them and unregisters this script's classes.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsanix
{
	class Script
	{
		public int Number
		{
			get;
			private set;
		}
		public List<Reg> Exports
		{
			get { return exports; }
		}

		/// <summary>
		/// Out-of-range indices either throw or return Reg.Null, depending on throwIfInvalid; a
		/// negative index passes the check and the list indexer throws for it.
		/// </summary>
		public Reg GetExport(int index, bool throwIfInvalid)
		{
			if (index < exports.Count)
			{
				return exports[index];
			}
			if (throwIfInvalid)
			{
				throw new System.InvalidOperationException("Invalid export index for script: " + index);
			}
			return Reg.Null;
		}

		public List<Said> Saids
		{
			get { return saids; }
		}
		public HashSet<ushort> WordGroups
		{
			get { return wordGroups; }
		}
		public Reg LoadAddress
		{
			get { return loadAddress; }
		}
		public ushort Length
		{
			get { return length; }
		}
		public Dictionary<ushort, ushort> SynonymToMainWord
		{
			get { return synonymToMainWord; }
		}

		private Interpreter interpreter;

		public Script(int number)
		{
			Number = number;
		}

		/// <summary>
		/// Counts references added by dependent scripts' LoadAt calls; CanDelete is true at zero or
		/// below.
		/// </summary>
		private int refCount = 0;
		public bool MarkedForDelete = false;
		/// <summary>
		/// Also clears MarkedForDelete, so a script that gains a reference is no longer flagged.
		/// </summary>
		public void AddRef()
		{
			refCount++;
			MarkedForDelete = false;
		}
		public void ReleaseRef()
		{
			refCount--;
		}
		public bool CanDelete()
		{
			return (refCount <= 0);
		}

		/// <summary>
		/// Undoes the setup from LoadAt: releases one reference on each dependency and removes the
		/// class addresses this script registered. Uses the interpreter stored by PreFlight.
		/// </summary>
		public void OnUnload()
		{
			foreach (var script in dependsOn)
			{
				script.ReleaseRef();
			}
			foreach (var specie in containedSpecies)
			{
				interpreter.ClassTable.UnregisterSpeciesAddress(specie);
			}
		}

		/// <summary>
		/// Walks blocks from the stream's current position and returns the position just past the
		/// header of the index-th block of the requested type (0 is the first), or 0 if the None
		/// terminator comes first. The size word counts the four header bytes, hence the skip of
		/// size - 4.
		/// </summary>
		private static ushort GetAddressOfObjectType(Stream stream, ScriptObject typeRequested, int index)
		{
			int current = 0;
			while (true)
			{
				ScriptObject objectType = (ScriptObject)SCIHelper.ReadWord(stream);
				long blockSize = 4;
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
		/// Produces script numbers separated by spaces with a trailing space, e.g. "0 255 ".
		/// </summary>
		public string DebugDependencies()
		{
			string possibles = string.Empty;
			foreach (var script in dependsOn)
			{
				possibles += script.Number;
				possibles += " ";
			}
			return possibles;
		}

		/// <summary>
		/// Maps a synonym word to its main word, filled from SynonymList blocks; a repeated synonym
		/// is logged and overwrites the earlier entry.
		/// </summary>
		private System.Collections.Generic.Dictionary<ushort, ushort> synonymToMainWord = new System.Collections.Generic.Dictionary<ushort, ushort>();
		// Scripts we are depending on.
		private System.Collections.Generic.HashSet<Script> dependsOn = new System.Collections.Generic.HashSet<Script>();
		private List<Reg> exports = new System.Collections.Generic.List<Reg>();

		// Resource Data.
		private List<Said> saids = new List<Said>();

		private HashSet<ushort> wordGroups = new HashSet<ushort>();

		// Runtime data
		private Reg loadAddress;
		private ushort length;

		/// <summary>
		/// Species numbers of Class blocks registered during LoadAt, kept so OnUnload can
		/// unregister them.
		/// </summary>
		private List<ushort> containedSpecies = new List<ushort>();

		/// <summary>
		/// Holds the current script's relocated word offsets, relative to the resource start; later
		/// passes use it to tell pointers from plain values. It is static and cleared at the start
		/// of each LoadAt, so two loads must not run at the same time.
		/// </summary>
		static private System.Collections.Generic.HashSet<ushort> relocationAddressesWorker = new System.Collections.Generic.HashSet<ushort>();

		/// <summary>
		/// For each Class or Object block it reads the word 10 bytes past the header, the same word
		/// LoadAt reads as superClassPos. Unless that word is 0xFFFF or maps to this script, it
		/// loads the owning script and records it as a dependency. Must run before LoadAt, which
		/// references these dependencies and the stored interpreter.
		/// </summary>
		public void PreFlight(Interpreter interpreter, byte[] scriptResource)
		{
			// Method used simply to find out what other scripts we will want to load
			this.interpreter = interpreter;
			Stream stream = new MemoryStream(scriptResource);
			bool exit = false;
			while (!exit)
			{
				ScriptObject objectType = (ScriptObject)SCIHelper.ReadWord(stream);
				long blockSize = 4;
				if (objectType != ScriptObject.None)
				{
					blockSize = SCIHelper.ReadWord(stream);
				}
				blockSize -= 4;
				if (objectType == ScriptObject.Class || objectType == ScriptObject.Object)
				{
					long startObjectSize = stream.Position;
					stream.Seek(10, SeekOrigin.Current);
					ushort species = SCIHelper.ReadWord(stream);
					if (species != 0xFFFF)
					{
						ushort classPos;
						ushort scriptFile = (ushort)interpreter.ClassTable.FindScriptFileForSpecies(species, out classPos);
						if (scriptFile != Number)
						{
							Script scriptToAdd = interpreter.LoadScript(scriptFile);
							dependsOn.Add(scriptToAdd);
						}
					}
					// Seeks from the saved block start, so how far the header read moved the
					// stream does not matter.
					stream.Seek(startObjectSize + blockSize, SeekOrigin.Begin);
				}
				else if (objectType == ScriptObject.None)
				{
					exit = true;
				}
				else
				{
					stream.Seek(blockSize, SeekOrigin.Current);
				}
			}
		}

		/// <summary>
		/// First pass: reads the original bytes and writes fixes into a copy. Relocation-table
		/// targets and method function offsets get loadAddress added, and the start of the locals
		/// block is recorded. The second pass then reads the relocated copy.
		/// </summary>
		public void LoadAt(ClassHelper classHelper, ScriptHeap scriptHeap, Reg loadAddress, byte[] scriptResource, bool isRestore)
		{
			relocationAddressesWorker.Clear();
			ushort localVarStart = 0;
			this.loadAddress = loadAddress;
			length = (ushort)scriptResource.Length;
			// Fill in data resource
			Stream stream = new MemoryStream(scriptResource);

			// Cloned so the caller's array is left unchanged; fixes go into memBuilder while
			// stream keeps reading the original values.
			byte[] memBuilder = (byte[])scriptResource.Clone();

			bool exit = false;
			while (!exit)
			{
				ScriptObject objectType = (ScriptObject)SCIHelper.ReadWord(stream);
				long blockSize = 4;
				if (objectType != ScriptObject.None)
				{
					blockSize = SCIHelper.ReadWord(stream);
				}
				blockSize -= 4;
				if (objectType == ScriptObject.RelocationTable)
				{
					ushort numOffsets = SCIHelper.ReadWord(stream);
					// Loop over the offsets and fix one by one.
					for (int i = 0; i < numOffsets; i++)
					{
						int needsFix = SCIHelper.ReadWord(stream);
						relocationAddressesWorker.Add((ushort)needsFix);
						// Each entry is the offset of a little-endian word holding a
						// script-relative address. With load address 0x1000, a stored 0x0234
						// becomes 0x1234; the sum wraps at 16 bits.
						ushort fixedAddress = (ushort)((memBuilder[needsFix] | (memBuilder[needsFix + 1] << 8)));
						fixedAddress += loadAddress.Value;
						memBuilder[needsFix] = (byte)(fixedAddress & 0xff);
						memBuilder[needsFix + 1] = (byte)((fixedAddress & 0xff00) >> 8);
					}
				}
				else if (objectType == ScriptObject.None)
				{
					exit = true;
				}
				else
				{
					long after = blockSize + stream.Position;
					if (objectType == ScriptObject.Object || objectType == ScriptObject.Class)
					{
						// Finds the method table, skips the selector list (methodCount words) plus
						// one more word, then relocates each function offset the same way as
						// relocation entries.
						ushort methodTable = classHelper.GetMethodTableAddressPreLoad(stream, (ushort)stream.Position);
						stream.Position = methodTable;
						ushort methodCount = SCIHelper.ReadWord(stream);
						// Function selector offset table.
						stream.Seek((methodCount * 2) + 2, SeekOrigin.Current);
						long curLoc = stream.Position;
						for (int i = 0; i < methodCount; i++)
						{
							ushort functionPos = SCIHelper.ReadWord(stream);
							functionPos += loadAddress.Value;
							memBuilder[curLoc] = (byte)(functionPos & 0xff);
							memBuilder[curLoc + 1] = (byte)((functionPos & 0xff00) >> 8);
							curLoc += 2;
						}
					}
					else if (objectType == ScriptObject.LocalVariables)
					{
						// Store local variable location for relocating locals later.
						localVarStart = (ushort)(stream.Position + loadAddress.Value);
					}
					// Returns to the block end computed before the object parsing moved the
					// stream.
					stream.Position = after;
				}
			}


			// A recorded locals block must fall inside the loaded range; localVarStart stays 0
			// when no locals block was found.
			if (localVarStart != 0 && (localVarStart < loadAddress.Value || localVarStart > loadAddress.Value + scriptResource.Length)) throw new System.InvalidOperationException("Invalid local variable segment for script");

			// Copy script over into script heap
			scriptHeap.Init(memBuilder, loadAddress.Value);

			// Now finish up the initialization
			Stream dataStream = new MemoryStream(memBuilder);
			// Second pass over memBuilder, so relocated words read here already hold heap
			// addresses.
			exit = false;
			while (!exit)
			{
				ScriptObject objectType = (ScriptObject)SCIHelper.ReadWord(dataStream);
				long blockSize = 4;
				if (objectType != ScriptObject.None)
				{
					blockSize = SCIHelper.ReadWord(dataStream);
				}
				blockSize -= 4;
				switch (objectType)
				{
					default:
						dataStream.Seek(blockSize, SeekOrigin.Current);
						break;
					case ScriptObject.None:
						exit = true;
						break;
					case ScriptObject.Saids:
						{
							long after = dataStream.Position;
							long before = dataStream.Position;
							// Reads Said entries until fewer than two bytes of the block remain;
							// each Said constructor advances the stream. The block end is then
							// recomputed from its start, whatever the last Said consumed.
							while ((before - after) < (blockSize - 1))
							{
								Reg saidLoc = loadAddress + (short)dataStream.Position;
								Said newSaid = new Said(dataStream, saidLoc, this.Number);
								saids.Add(newSaid);
								foreach (var word in newSaid.WordGroups)
								{
									wordGroups.Add(word);
								}
								before = dataStream.Position;
							}
							dataStream.Seek(blockSize + after, SeekOrigin.Begin);
						}
						break;
				case ScriptObject.Exports:
						{
							ushort numExports = SCIHelper.ReadWord(dataStream);
							for (int i = 0; i < numExports; i++)
							{
								// Each export is a script-relative offset turned into a Reg in
								// this script's segment, e.g. offset 0x0040 at load address 0x1000
								// gives 0x1040.
								exports.Add(new Reg(this.loadAddress.GetSegment(), (ushort)(SCIHelper.ReadWord(dataStream) + loadAddress.Value)));
							}
						}
						break;
					case ScriptObject.Class:
					case ScriptObject.Object:
						{
							// After 4 skipped bytes come the property dictionary offset, the
							// selector count, species and superclass. selectorOffset is the
							// address of the species word, so species is value 0 and superclass is
							// value 1.
							long start = dataStream.Position;
							dataStream.Position += 4;
							Reg script = loadAddress + (short)dataStream.Position;
							ushort propDictOffset = SCIHelper.ReadWord(dataStream);
							ushort selectorSize = SCIHelper.ReadWord(dataStream);
							ushort selectorOffset = (ushort)(loadAddress.Value + dataStream.Position);
							ushort species = SCIHelper.ReadWord(dataStream);
							ushort superClassPos = SCIHelper.ReadWord(dataStream);

							Reg objAddress = loadAddress + (short)start;

							if (objectType == ScriptObject.Class)
							{
								if (scriptHeap != null)
								{
									containedSpecies.Add(species);
									interpreter.ClassTable.RegisterSpeciesAddress(species, objAddress);
									// The selector ids follow the selectorSize value words, hence
									// selectorOffset + selectorSize * 2.
									interpreter.ClassTable.MaybeRegisterSpeciesPropertySelectors(species, scriptHeap, selectorSize, (ushort)(selectorOffset + selectorSize * 2));
								}
							}

							// Write script & class to memory
							scriptHeap.WriteWordInternal(script.Value, script + (propDictOffset + 2));
							// When restoring, no Object is built or stored here; the heap write
							// and class registration above still happen.
							if (!isRestore)
							{
								// Create a catalogue of all properties in current class
								Object newObj = new Object(species, interpreter.ClassTable.GetSpeciesPropertySelectors(species));
								newObj.SetProperty(0, interpreter.FindClassAddress(species), null); // -classScript-
								newObj.SetProperty(1, interpreter.FindClassAddress(superClassPos), null); // -super-
								// Starts at 2 because values 0 and 1 were set just above as class
								// addresses.
								for (int i = 2; i < selectorSize; i++)
								{
									ushort value = scriptHeap.ReadWord((ushort)(selectorOffset + i * 2)).GetImmediate(null);
									// This writes an relocatable address as a pointer, if needed.
									if (relocationAddressesWorker.Contains((ushort)(selectorOffset + i * 2 - loadAddress.Value)))
									{
										// Method.
										newObj.SetProperty(i, new Reg(loadAddress.GetSegment(), value), null);
									}
									else
									{
										// Property.
										newObj.SetProperty(i, Reg.MakeImmediate(value), null);
									}
								}
								// The same address that was written into the heap at the start of
								// this block.
								newObj.FunctionTableAddress = script + (propDictOffset + 2);
								if (scriptHeap.Locals != null)
								{
									newObj.LocalsAddress = scriptHeap.Locals.BasePointer;
								}
								else
								{
									newObj.LocalsAddress = Reg.Null;
								}
								// Keyed by the heap address of the block body start, which is the
								// address GetObject lookups must use.
								scriptHeap.SetObject(objAddress.Value, newObj);
							}
							dataStream.Position = start + blockSize;
						}
						break;
					case ScriptObject.SynonymList:
						{
							long start = dataStream.Position;
							// Entries are four bytes, so a 16-byte body holds 4 pairs; a trailing
							// partial entry is ignored.
							long numSynonyms = blockSize / 4;
							// Each entry is two words
							for (int i = 0; i < numSynonyms; i++)
							{
								ushort sy = SCIHelper.ReadWord(dataStream);
								ushort word = SCIHelper.ReadWord(dataStream);
								if (synonymToMainWord.ContainsKey(sy))
								{
									Debug.Log("Synonym defined more than once in script " + this.Number);
								}
								synonymToMainWord[sy] = word;
								// Only the synonym joins wordGroups, not its main word.
								wordGroups.Add(sy);
							}
							dataStream.Position = start + blockSize;
						}
						break;
					case ScriptObject.LocalVariables:
						{
							// Copies each word from the relocated resource into the separate
							// locals heap, turning relocated entries into pointers in this
							// script's segment. The count comes from the locals heap, not from
							// this block's size, and the source is localVarStart from the first
							// pass.
							if (scriptHeap.Locals != null)
							{
								int localVarCount = scriptHeap.Locals.GetWordCount();
								for (ushort j = 0; j < localVarCount; j++)
								{
									ushort local = (ushort)(scriptHeap.Locals.BasePointer.Value + (j * 2));
									ushort objStart = (ushort)(localVarStart + (j * 2));
									Reg varValue = scriptHeap.ReadWord(objStart);
									if (relocationAddressesWorker.Contains((ushort)(objStart - loadAddress.Value)))
									{
										varValue = new Reg(loadAddress.GetSegment(), varValue.Value);
									}
									scriptHeap.Locals.WriteWord(local, varValue);
								}
							}
							dataStream.Seek(blockSize, SeekOrigin.Current);
						}
						break;
					case ScriptObject.PreloadText:
						break;
				}
			}

			// Increases the reference count of every dependency
			foreach (var script in dependsOn)
			{
				// Runs on restores too, so each LoadAt call adds one reference to each dependency.
				script.AddRef();
			}
		}
	}
}
