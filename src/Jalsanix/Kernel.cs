/*
 * Implements the script-callable kernel. The constructor reads the kernel name table from vocab
 * resource 999 and binds each name by reflection, either to a private method of the same name
 * taking List<Reg> or to a pool of multi-frame kernel frames. Invoke copies the script's arguments
 * off the execution stack into a reused per-depth list, calls the bound method and stores any
 * returned Reg in the accumulator. The methods share interpreter-side heaps (lists, nodes, clones,
 * save pixels, memory), the event queue, the menus, the picNotValid flag and the animation cast
 * lists, so draws, saves and restores depend on earlier calls having set that state. Quick saves
 * run in order: SaveGameWriteBegin, then SaveGameWrite calls, then SaveGameWriteCommit; loading is
 * SaveGameOpen followed by SaveGameRead calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Jalsanix
{
	/// <summary>
	/// Holds all kernel state; graphics code also receives this instance, through RedrawBox and
	/// RemoveWindow, and uses public helpers such as BorrowAnimateEntry, SaveBits and
	/// GetEventHelper.
	/// </summary>
	class Kernel : VocabWithNames
	{
		/// <summary>
		/// Random source for the Random kernel; its state is serialized at the head of every
		/// quick-save stream.
		/// </summary>
		public Mersenne mersenne;
		/// <summary>
		/// Directory text written by GetCWD and DeviceInfo; DeviceInfo also returns the address
		/// just past it.
		/// </summary>
		string storagePath = string.Empty;

		#region Kernel fields

		public const UInt16 SCITrue = 1;
		public const UInt16 SCIFalse = 0;
		SoundPlayer soundPlayer;
		Interpreter interpreter;
		ExecutionContext context;
		ClassHelper classHelper;
		GraphicsSystem graphics;

		class KernelParamSet
		{
			// Probably a bad idea, but when calling the kernel we'll need to pass an
			// array of object arguments... if we just instantiate that array every
			// time we call a function it starts to look bad on the GC profiler.
			public object[] ReflectionParameters;

			// The actual Reg params we're passing.
			public List<Reg> SCIParams = new List<Reg>();

			// We'll pass a pointer to SCIParams in ReflectionParameters so updating
			// will be free as long as we don't make a new list.
			public KernelParamSet()
			{
				ReflectionParameters = new object[1];
				ReflectionParameters[0] = SCIParams;
			}
		}

		/// <summary>
		/// Indexed by kernelCallDepth - 1 and grown on demand, so a kernel call made while another
		/// kernel is still running gets its own argument list and cannot clear the outer call's
		/// arguments.
		/// </summary>
		List<KernelParamSet> kernelParams;

		/// <summary>
		/// Signatures every reflected kernel method must match; LinkNumbersToFunctions picks one by
		/// the method's return type.
		/// </summary>
		delegate void SCIKernelNoReturn(List<Reg> args);
		delegate Reg SCIKernelReturn(List<Reg> args);

		/// <summary>
		/// Parallel arrays indexed by kernel number from vocab 999; for any number at most one of
		/// the three is set, and all three are null for names with no implementation.
		/// </summary>
		SCIKernelReturn[] kernelReturns;
		SCIKernelNoReturn[] kernelNoReturns;
		IPool[] kernelMultiframes;
		/// <summary>
		/// Name-to-number lookup holding bound names only; names that logged "no function" are
		/// absent, so MatchName fails for them.
		/// </summary>
		Dictionary<string, int> kernelNameToIndex = new Dictionary<string, int>();

		/// <summary>
		/// Kernels that span several frames; they are used only when no private instance method of
		/// the same name exists, and Invoke then hands back a frame borrowed from the pool instead
		/// of calling anything.
		/// </summary>
		Dictionary<string, IPool> kernelToPool = new Dictionary<string, IPool>()
		{
			{ "Animate", new Pool<AnimateKernel>() },
			{ "DoBresen", new Pool<DoBresenKernel>() },
			{ "GetEvent", new Pool<GetEventKernel>() },
			{ "GetTime", new Pool<GetTimeKernel>() },
			{ "MenuSelect", new Pool<MenuSelectKernel>() },
			{ "Parse", new Pool<ParseKernel>() },
			{ "RestartGame", new Pool<RestartGameKernel>() },
			{ "RestoreGame", new Pool<RestoreGameKernel>() },
			{ "Wait", new Pool<WaitKernel>() },
			{ "DrawControl", new Pool<DrawControlKernel>() },
			{ "Sort", new Pool<SortKernel>() },
		};

		/// <summary>
		/// Current nesting of single-frame kernel calls; Invoke raises it before copying arguments
		/// and lowers it after every outcome, because all exceptions are caught inside.
		/// </summary>
		int kernelCallDepth;
		int xMouse;
		int yMouse;
		/// <summary>
		/// Pending input events in arrival order; AddEvent appends and GetEventHelper removes the
		/// first match.
		/// </summary>
		List<Event> events = new List<Event>();
		/// <summary>
		/// Set to 1 when the background picture changes (DrawPic, AddToPic, Show, the CGA toggle);
		/// _AnimateUpdateThePic then frees saved backgrounds instead of restoring stale ones.
		/// </summary>
		public UInt16 picNotValid;
		/// <summary>
		/// Range 0 to 15; GetEffectiveGlobalVolume divides by 15, so 15 is full volume.
		/// </summary>
		UInt16 volume = 15;
		/// <summary>
		/// 1 means sound on; GetEffectiveGlobalVolume returns 0 for any other value.
		/// </summary>
		UInt16 soundOn = 1;
		List<Menu> menus = new List<Menu>();
		public int menuIndex;
		public int itemIndex;

		public FileSystem fileSystem;
		/// <summary>
		/// Maps each live clone handle to the script whose object it was copied from; that script
		/// holds one extra reference per entry until the clone is disposed.
		/// </summary>
		public Dictionary<Reg, Script> cloneToScriptDependency = new Dictionary<Reg, Script>();
		/// <summary>
		/// Free AnimateEntry objects, reused last-in first-out by BorrowAnimateEntry.
		/// </summary>
		List<AnimateEntry> animateEntryPool = new List<AnimateEntry>();
		SavePixelsPool savePixelsPool = new SavePixelsPool();
		public bool menuShowing;
		/// <summary>
		/// Scratch list for Reanimate, cleared at the start of each call.
		/// </summary>
		List<SavePixels> reanimateWorker = new List<SavePixels>();
		public int inAnimate;
		public List<AnimateEntry> castListWorker = new List<AnimateEntry>();
		/// <summary>
		/// Cast list that Reanimate redraws over a requested area.
		/// </summary>
		internal List<AnimateEntry> lastCast = new List<AnimateEntry>();
		Stopwatch sw = new Stopwatch();
		/// <summary>
		/// Zeroed by ResetCycleState and by _ResetStateBeforeLoading.
		/// </summary>
		public int numberOfTimesGetTimeCalledThisCycle;

		/// <summary>
		/// Direction codes MapKeyToDir gives keyboard events: 1 for up, then clockwise to 8 for
		/// home, and 0 for the center key.
		/// </summary>
		Dictionary<UInt16, UInt16> keyToDirection = new Dictionary<UInt16, UInt16>()
		{
			{ SCIHelper.KeyHome, 8 },
			{ SCIHelper.KeyUp, 1 },
			{ SCIHelper.KeyPageUp, 2 },
			{ SCIHelper.KeyLeft, 7 },
			{ SCIHelper.KeyCenter, 0 },
			{ SCIHelper.KeyRight, 3 },
			{ SCIHelper.KeyEnd, 6 },
			{ SCIHelper.KeyDown, 5 },
			{ SCIHelper.KeyPageDown, 4 },
		};

		/// <summary>
		/// Indexed by a letter's offset from 'A' in _StringToKeyAndModifiers; the chosen value is
		/// shifted into the high byte of the key.
		/// </summary>
		static int[] AltKeys = new int[] { 30, 48, 46, 32, 18, 33, 34, 35, 23, 36, 37, 38, 50, 49, 24, 25, 16, 19, 31, 20, 22, 47, 17, 45, 21, 44 };

		#endregion

		const int DefaultTextSizeWidth = 192;
		/// <summary>
		/// Defaults for ShakeScreen; a script magnitude is divided by MaxDefaultMagnitude, so the
		/// default passes 1.0.
		/// </summary>
		const uint DefaultShakeFrequency = 16;
		const float MaxDefaultMagnitude = 10f;

		/// <summary>
		/// Said specification shared by all Said kernels; _SaidInternal loads it from script code
		/// and SaidHelper matches it.
		/// </summary>
		public Said globalSaid = new Said();
		/// <summary>
		/// Event object the next Said calls test; GetEventHelper clears it, and SaidHelper fails
		/// while it is Null.
		/// </summary>
		public Reg parseEventObj;

		#region Save/Load

		/// <summary>
		/// Save-pixel handles for each slot's thumbnail, filled by GetSaveFilesWorker and read by
		/// daGET_SAVE_IMAGES; reset to Null before loading.
		/// </summary>
		Reg[] saveGameImages = new Reg[MaxSaveGames];
		const int AutoSaveSlot = 0;
		public const UInt16 CurrentRoomGlobalIndex = 16;

		/// <summary>
		/// Byte stride between the description strings GetSaveFilesWorker writes, and below it the
		/// longest description line read from a .desc file.
		/// </summary>
		private static int MaxSaveGameFileNameLength = 36;
		private static int MaxSaveDescriptionLength = 30;
		/// <summary>
		/// Number of save slots scanned, 0 through 8; it also sizes saveGameImages.
		/// </summary>
		private static int MaxSaveGames = 9;
		/// <summary>
		/// PlayerPrefs keys: LastSavedThing stores 1 for a quick save or 2 for a full save,
		/// LastSavedSlot the full-save slot, and the other two hold the control-scheme and CRT
		/// settings for daSETTING.
		/// </summary>
		private static string LastSavedThing = "LastSavedThing";
		private static string LastSavedSlot = "LastSavedSlot";
		private static string SettingNewControls = "NewControls";
		private static string SettingCRT = "SettingCRT";
		
		/// <summary>
		/// Buffer filled by SaveGameWriteBegin and SaveGameWrite; written out by
		/// SaveGameWriteCommit and, as the .qs file, by SaveGame.
		/// </summary>
		public MemoryStream saveStream = new MemoryStream();
		/// <summary>
		/// Holds a whole quick-save file after SaveGameOpen; SaveGameRead consumes it sequentially.
		/// </summary>
		public MemoryStream loadStream = new MemoryStream();
		BinaryWriter writerSaveStream;
		BinaryReader readerLoadStream;
		/// <summary>
		/// Thumbnail handed over by daSET_SAVE_IMAGE and written as the .img file by the next
		/// SaveGame.
		/// </summary>
		SavePixels saveGameImage;
		/// <summary>
		/// One static copy buffer shared by every CopyStream call.
		/// </summary>
		private static byte[] buffer = new byte[10000];

		#endregion

		/// <summary>
		/// Set together by daCGA_EMULATION: nextCGAEmulation carries the requested mode and
		/// changeCGAEmulation marks that a change is pending.
		/// </summary>
		public bool changeCGAEmulation;
		public bool nextCGAEmulation;

		/// <summary>
		/// Order matters: kernel names must be loaded before LinkNumbersToFunctions sizes its
		/// tables from Strings, and soundPlayer and interpreter must be assigned before
		/// _ResetStateBeforeLoading, which stops sounds, resets the vocabulary and unloads scripts.
		/// </summary>
		public Kernel(SoundPlayer soundPlayer,
				ResourceLoader loader,
				GraphicsSystem graphics,
				Interpreter interpreter,
				ExecutionContext context,
				ClassHelper classHelper,
				DebugSettings debugSettings)
		{
			writerSaveStream = new BinaryWriter(saveStream);
			readerLoadStream = new BinaryReader(loadStream);
			// Seeded from the low 32 bits of the current tick count, so each run starts a
			// different sequence until a save restores the state.
			mersenne = new Mersenne((uint)(DateTime.Now.Ticks & uint.MaxValue));
			fileSystem = new FileSystem(debugSettings);
			ViewPort3D = new Rect(0, 0, 1, 1);

			this.interpreter = interpreter;
			this.context = context;
			this.classHelper = classHelper;
			this.graphics = graphics;
			pathKernels = new PathKernels(interpreter);

			// Parse our vocab.999 file to map numbers to function names
			ResourceData kernelNamesResource = loader.GetResource(ResourceType.Vocab, 999);
			MemoryStream kernelNamesVocab = new MemoryStream(kernelNamesResource.DecompressedData);
			Load(kernelNamesVocab, false);
			LinkNumbersToFunctions();
			kernelParams = new List<KernelParamSet>();

			this.soundPlayer = soundPlayer;

			_ResetStateBeforeLoading(false);
		}

		public GraphicsSystem Graphics { get { return graphics; } }


		#region Universal Kernel functions

		/// <summary>
		/// Kernel number i is the position of its name in Strings; lookup is by exact name among
		/// non-public instance methods only, so a public method of the same name is never bound.
		/// </summary>
		void LinkNumbersToFunctions()
		{
			kernelReturns = new SCIKernelReturn[Strings.Count];
			kernelNoReturns = new SCIKernelNoReturn[Strings.Count];
			kernelMultiframes = new IPool[Strings.Count];


			Type klass = this.GetType();
			for (int i = 0; i < Strings.Count; i++)
			{
				string name = Strings[i];
				var mi = klass.GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

				if (mi == null)
				{
					IPool pool;
					if (kernelToPool.TryGetValue(name, out pool))
					{
						kernelMultiframes[i] = pool;
						kernelNameToIndex[name] = i;
					}
					else
					{
						Debug.Log("no function for " + name);
					}
				}
				else
				{
					// Any method whose return type is not Reg is bound as a no-return kernel;
					// CreateDelegate throws if the method does not take a single List<Reg>.
					if (mi.ReturnType == typeof(Reg))
					{
						kernelReturns[i] = (SCIKernelReturn)Delegate.CreateDelegate(typeof(SCIKernelReturn), this, mi);
					}
					else
					{
						kernelNoReturns[i] = (SCIKernelNoReturn)Delegate.CreateDelegate(typeof(SCIKernelNoReturn), this, mi);
					}
					// Recorded under the method's own name, which equals the vocab string here.
					kernelNameToIndex[mi.Name] = i;
				}
			}
		}

		/// <summary>
		/// Reports the kernel number for a bound name; pooled kernels are included.
		/// </summary>
		public bool MatchName(string s, out int index)
		{
			return kernelNameToIndex.TryGetValue(s, out index);
		}

		/// <summary>
		/// Multi-frame kernels return a borrowed frame and leave the accumulator and call depth
		/// alone; single-frame kernels run at once and return null. Missing functions and
		/// exceptions are not rethrown but become interpreter.FatalError.
		/// </summary>
		public CallKInstructionStateFrame Invoke(UInt16 kernelIndex, UInt16 paramCount, ExecutionContext context)
		{
			if (kernelMultiframes[kernelIndex] != null)
			{
				return (CallKInstructionStateFrame) kernelMultiframes[kernelIndex].Borrow();
			}

			kernelCallDepth++;

			// Depth can exceed the list length by at most one, because it only rises by one per
			// call.
			if (kernelCallDepth > kernelParams.Count)
			{
				kernelParams.Add(new KernelParamSet());
			}

			KernelParamSet kernelParamSlab = kernelParams[kernelCallDepth - 1];
			kernelParamSlab.SCIParams.Clear();

			// Skip first param since it's the argument count.
			for (int i = 1; i < paramCount; i++)
			{
				// Arguments sit on the stack as 2-byte words after the count word at VarParam; a
				// paramCount of 3 copies two arguments, from VarParam + 2 and VarParam + 4.
				kernelParamSlab.SCIParams.Add(context.StackGet(context.VarParam + i * 2));
			}

			// Defaults to the current accumulator, so a no-return kernel or a failed call leaves
			// Acc unchanged.
			Reg result = context.Acc;

			try
			{
				if (kernelNoReturns[kernelIndex] != null)
				{
					kernelNoReturns[kernelIndex](kernelParamSlab.SCIParams);
				}
				else if (kernelReturns[kernelIndex] != null)
				{
					result = kernelReturns[kernelIndex](kernelParamSlab.SCIParams);
				}
				else
				{
					interpreter.FatalError = string.Format("No kernel function for 0x{0:x4}", kernelIndex);
				}
			}
			catch (ArgumentOutOfRangeException e)
			{
				// A short argument list surfaces here because kernels index args directly without
				// checking Count.
				interpreter.FatalError = string.Format(
					"Not enough arguments passed to kernel 0x{0:x4}:\n{1}", kernelIndex, e.StackTrace);
			}
			catch (InvalidOperationException e)
			{
				interpreter.FatalError = string.Format(e.Message, kernelIndex, e.StackTrace);
			}
			catch (Exception e)
			{
				interpreter.FatalError = string.Format(e.Message, kernelIndex, e.StackTrace);
				Debug.Log("stack is: " + e.StackTrace);
			}

			kernelCallDepth--;

			context.Acc = result;

			// Indicate the call completed on a single frame.
			return null;
		}

		public void SetMousePosition(int x, int y)
		{
			xMouse = x;
			yMouse = y;
		}

		/// <summary>
		/// Movement events are coalesced: a new one overwrites the first queued movement in place
		/// and keeps its own coordinates, while every appended event is stamped with the last
		/// position from SetMousePosition.
		/// </summary>
		public void AddEvent(Event ev)
		{
			// If it's a movement, just replace the existing.
			if (ev.Type == EventType.Movement)
			{
				for (int i = 0; i < events.Count; i++)
				{
					if (events[i].Type == ev.Type)
					{
						events[i] = ev;
						return;
					}
				}
			}

			ev.x = xMouse;
			ev.y = yMouse;
			events.Add(ev);
		}

		public bool ShowMenus { get; private set; }

		/// <summary>
		/// For example, volume 12 with sound on gives 0.8.
		/// </summary>
		internal float GetEffectiveGlobalVolume()
		{
			return soundOn == 1 ? volume / 15f : 0f;
		}

		#endregion

		#region Menu functions

		public List<Menu> Menus { get { return menus; } }

		#endregion

		#region Dummies

		/// <summary>
		/// Returns the same fixed immediate whatever type is asked for; nothing is loaded.
		/// </summary>
		Reg Load(List<Reg> args)
		{
			ushort type = args[0].GetImmediate();
			switch (type)
			{
				case 0x85:
				default:
					return Reg.MakeImmediate(0xbaad);
			}
		}

		/// <summary>
		/// Accepted and ignored.
		/// </summary>
		void UnLoad(List<Reg> args)
		{
		}

		/// <summary>
		/// Returns the flag as it was before this call, then sets it from the first argument when
		/// one is given.
		/// </summary>
		Reg GameIsRestarting(List<Reg> args)
		{
			var r = interpreter.IsGameRestarting ? Reg.True : Reg.False;
			if (args.Count > 0) interpreter.IsGameRestarting = args[0] != Reg.False;
			return r;
		}

		Reg GetSaveDir(List<Reg> args)
		{
			return interpreter.GetSaveDirectoryHeapOffset();
		}

		/// <summary>
		/// Writes storagePath into the script buffer at args[0] and returns that same address.
		/// </summary>
		Reg GetCWD(List<Reg> args)
		{
			interpreter.WriteString(args[0], storagePath);
			return (args[0]);
		}

		Reg HaveMouse(List<Reg> args)
		{
			return Reg.True;
		}

		public bool IsCursorVisible { get; set; }

		public Cursor CursorResource { get; private set; }

		/// <summary>
		/// Loads cursor resource args[0]; the cursor stays visible unless a second argument of 0 is
		/// passed.
		/// </summary>
		void SetCursor(List<Reg> args)
		{
			UInt16 number = args[0].GetImmediate();
			CursorResource = (Cursor)interpreter.LoadResource(ResourceType.Cursor, number);

			IsCursorVisible = args.Count <= 1 || args[1].GetImmediate() != 0;
		}

		Reg NewList(List<Reg> args)
		{
			return NewListHelper();
		}

		/// <summary>
		/// Allocates an empty list object on the list heap and returns its handle; it stays
		/// allocated until DisposeList frees it.
		/// </summary>
		public Reg NewListHelper()
		{
			SCILinkedList list = new SCILinkedList();
			list.Handle = interpreter.GetListHeap().AllocateKernelObject(list);

			return list.Handle;
		}

		/// <summary>
		/// Frees every node handle in the list, then the list handle; when GetKernelObject returns
		/// null, nothing is freed.
		/// </summary>
		void DisposeList(List<Reg> args)
		{
			SCILinkedList list = interpreter.GetListHeap(args[0]).GetKernelObject(args[0], true);

			if (list != null)
			{
				for (LinkedListNode<NodeData> listNode = list.First; listNode != null; listNode = listNode.Next)
				{
					interpreter.GetNodeHeap(listNode.Value.Handle).FreeKernelObject(listNode.Value.Handle);
				}

				interpreter.GetListHeap(args[0]).FreeKernelObject(args[0]);
			}
		}

		Reg NewNode(List<Reg> args)
		{
			return NewNodeHelper(args[0], args[1]);
		}

		/// <summary>
		/// New nodes wait on interpreter.HoldingList until AddAfter, AddToFront or AddToEnd moves
		/// them into a list; a .NET LinkedListNode can belong to only one list at a time, which is
		/// why each of those removes it from HoldingList first.
		/// </summary>
		internal Reg NewNodeHelper(Reg value, Reg key)
		{
			NodeData nodeData = new NodeData(value, key);

			var listNode = new LinkedListNode<NodeData>(nodeData);
			nodeData.Handle = interpreter.GetNodeHeap().AllocateKernelObject(listNode);
			interpreter.HoldingList.AddLast(listNode);

			return nodeData.Handle;
		}

		/// <summary>
		/// A Null list handle is checked before lookup here, unlike LastNode; an empty or missing
		/// list yields Null.
		/// </summary>
		Reg FirstNode(List<Reg> args)
		{
			if (args[0] != Reg.Null)
			{
				SCILinkedList list = interpreter.GetListHeap(args[0]).GetKernelObject(args[0], true);
				if (list != null && list.Count > 0)
				{
					return list.First.Value.Handle;
				}
			}

			return Reg.Null;
		}

		Reg LastNode(List<Reg> args)
		{
			SCILinkedList list = interpreter.GetListHeap(args[0]).GetKernelObject(args[0], true);
			if (list != null && list.Count > 0)
			{
				return list.Last.Value.Handle;
			}

			return Reg.Null;
		}

		Reg EmptyList(List<Reg> args)
		{
			SCILinkedList list = interpreter.GetListHeap(args[0]).GetKernelObject(args[0], true);
			if (list != null)
			{
				return list.Count == 0 ? Reg.True : Reg.False;
			}

			return Reg.False;
		}

		Reg NextNode(List<Reg> args)
		{
			LinkedListNode<NodeData> returnObj = interpreter.GetNodeHeap(args[0]).GetKernelObject(args[0], true);
			if (returnObj != null && returnObj.Next != null)
			{
				return returnObj.Next.Value.Handle;
			}

			return Reg.Null;
		}

		Reg PrevNode(List<Reg> args)
		{
			LinkedListNode<NodeData> returnObj = interpreter.GetNodeHeap(args[0]).GetKernelObject(args[0], true);
			if (returnObj != null && returnObj.Previous != null)
			{
				return returnObj.Previous.Value.Handle;
			}

			return Reg.Null;
		}

		Reg NodeValue(List<Reg> args)
		{
			LinkedListNode<NodeData> returnObj = interpreter.GetNodeHeap(args[0]).GetKernelObject(args[0], true);
			if (returnObj != null)
			{
				return returnObj.Value.Value;
			}

			return Reg.Null;
		}

		/// <summary>
		/// args are list, anchor node and node to insert; the new node is taken off HoldingList and
		/// placed right after the anchor.
		/// </summary>
		void AddAfter(List<Reg> args)
		{
			SCILinkedList list = interpreter.GetListHeap(args[0]).GetKernelObject(args[0], true);

			LinkedListNode<NodeData> firstNode = interpreter.GetNodeHeap(args[1]).GetKernelObject(args[1], true);

			LinkedListNode<NodeData> nextNode = interpreter.GetNodeHeap(args[2]).GetKernelObject(args[2], true);

			interpreter.HoldingList.Remove(nextNode);
			list.AddAfter(firstNode, nextNode);
		}

		void AddToFront(List<Reg> args)
		{
			SCILinkedList list = interpreter.GetListHeap(args[0]).GetKernelObject(args[0], true);
			LinkedListNode<NodeData> firstNode = interpreter.GetNodeHeap(args[1]).GetKernelObject(args[1], true);
			interpreter.HoldingList.Remove(firstNode);
			list.AddFirst(firstNode);
		}

		void AddToEnd(List<Reg> args)
		{
			SCILinkedList list = interpreter.GetListHeap(args[0]).GetKernelObject(args[0], true);
			AddToEndHelper(list, args[1]);
		}

		/// <summary>
		/// Also callable with an already resolved list; the node is moved off HoldingList and
		/// appended.
		/// </summary>
		internal void AddToEndHelper(SCILinkedList list, Reg node)
		{
			LinkedListNode<NodeData> after = interpreter.GetNodeHeap(node).GetKernelObject(node, true);
			interpreter.HoldingList.Remove(after);
			list.AddLast(after);
		}

		/// <summary>
		/// Linear search by Reg equality on the key; returns the first matching node's handle, or
		/// Null.
		/// </summary>
		Reg FindKey(List<Reg> args)
		{
			SCILinkedList list = interpreter.GetListHeap(args[0]).GetKernelObject(args[0], true);

			if (list != null)
			{
				foreach (NodeData nodeData in list)
				{
					if (nodeData.Key == args[1])
					{
						return nodeData.Handle;
					}
				}
			}

			return Reg.Null;
		}

		/// <summary>
		/// Removes only the first node whose key equals args[1], then frees its node handle; with
		/// no match nothing changes.
		/// </summary>
		void DeleteKey(List<Reg> args)
		{
			NodeData nodeToDeleteData = null;
			SCILinkedList list = interpreter.GetListHeap(args[0]).GetKernelObject(args[0], true);

			if (list != null)
			{
				foreach (NodeData nodeData in list)
				{
					if (nodeData.Key == args[1])
					{
						nodeToDeleteData = nodeData;
						break;
					}
				}
			}

			if (nodeToDeleteData != null)
			{
				LinkedListNode<NodeData> nodeToDelete = interpreter.GetNodeHeap(nodeToDeleteData.Handle).GetKernelObject(nodeToDeleteData.Handle, true);
				list.Remove(nodeToDelete);
				interpreter.GetNodeHeap(nodeToDelete.Value.Handle).FreeKernelObject(nodeToDelete.Value.Handle);
			}
		}

		/// <summary>
		/// Reads y, x, y1, x1 from args[1..4] and orders the corners, so either diagonal works: y
		/// 50, x 100, y1 10, x1 20 gives left 20, top 10, width 80, height 40.
		/// </summary>
		private static Rectangle GraphGetRect(List<Reg> args)
		{
			int param1 = args[2].GetSImmediate();
			int param0 = args[1].GetSImmediate();
			int param3 = args[4].GetSImmediate();
			int param2 = args[3].GetSImmediate();

			int left = Mathf.Min(param1, param3);
			int right = Mathf.Max(param1, param3);
			int top = Mathf.Min(param0, param2);
			int bottom = Mathf.Max(param0, param2);

			return new Rectangle(left, top, right - left, bottom - top);
		}

		/// <summary>
		/// Dispatches on the sub-function in args[0]; the result starts as the current accumulator,
		/// so sub-functions that set nothing leave Acc as it was.
		/// </summary>
		Reg Graph(List<Reg> args)
		{
			// Defaults used by plain GraphSaveBox; case 107 overrides them from args[6] and
			// args[7] before jumping to case 7.
			int coordFlags = 1;
			int arg4 = 1;

			Reg result = context.Acc;
			if (args.Count > 0)
			{
				switch (args[0].GetImmediate())
				{
					// 0x02:	// GraphRedrawBox

					case 2:
						// Returns a fixed 16 and redraws nothing.
						result = Reg.MakeImmediate(16);
						break;

					// GraphDrawLine
					// Draws a line on the screen.
					// Parameters: y, x, y1, x1, color, priority, control

					// 0x04:	// GraphDrawLine

					case 4:
						int x = args[2].GetSImmediate();
						int y = args[1].GetSImmediate();
						int x1 = args[4].GetSImmediate();
						int y1 = args[3].GetSImmediate();
						// Optional priority, control and mask default to -1 when the script passes
						// fewer arguments.
						int priority = args.Count >= 6 ? args[5].GetSImmediate() : -1;
						int control = args.Count >= 7 ? args[6].GetSImmediate() : -1;
						int mask = args.Count >= 8 ? args[7].GetSImmediate() : -1;
						graphics.DrawLine(x, y, x1, y1, priority, control, mask, -1);
						break;

					// GraphSaveUpscaledHiresBox

					case 107:
					{
						coordFlags = (short) args[6].GetImmediate();
						arg4 = (short) args[7].GetImmediate();

						goto case 7;
					}

					// GraphSaveBox
					// Saves the rectangular contents of the screen into a memory buffer that can be restored later.
					// Parameters: y1, x1, y2, x2, screenFlags

					// 0x07:	// GraphSaveBox
					case 7:
						Rectangle rect = GraphGetRect(args);
						DrawEnable screenFlags = args.Count > 5 ? (DrawEnable)args[5].GetImmediate() : DrawEnable.Visual;

						SavePixels savePixels = new SavePixels();

						// With the default coordFlags of 1, a plain GraphSaveBox always adds
						// Remap; case 107 adds it only when args[6] is 1.
						if (coordFlags == 1)
						{
							screenFlags |= DrawEnable.Remap;
						}

						savePixels.SaveMinify(graphics, rect, screenFlags, coordFlags, arg4);
						// The returned handle is what the script later passes to GraphRestoreBox.
						result = interpreter.AllocateSavePixels(savePixels);
						break;

					// GraphRestoreBox
					// Restores the contents of the screen from a memory buffer saved earlier.
					// Parameters: Pointer to memory buffer

					// 0x08:	// GraphRestoreBox
					case 8:
						Reg indexPointer = args[1];
						object saveItem = null;
						try 
						{
							// A handle that is not a live save-pixel block throws
							// InvalidOperationException; it is swallowed, so a bad handle just
							// restores nothing.
							saveItem = interpreter.GetSavePixels(indexPointer);
						}
						catch (InvalidOperationException) 
						{
						}

						if (saveItem is SavePixels)
						{
							SavePixels restorePixels = saveItem as SavePixels;
							restorePixels.Restore(graphics);

							// SCI will reset if it encounters an invalid handle (usually if this one is less than what's already here).
							interpreter.FreeSavePixels(indexPointer);
						}
						break;

					// GraphFillBoxBackground
					// Fills a rectangular area of the screen with the background color of the active screen item.
					// Parameters: y1, x1, y2, x2

					// 0x09:	// GraphFillBoxBackground
					case 9:
						Rectangle rectBackground = GraphGetRect(args);
						int background = graphics.Port.Background;
						// Fills only the visual layer with the current port's background; priority
						// and control are untouched.
						graphics.FillRect(rectBackground, DrawEnable.Visual, (byte)background, 0, 0);
						break;

					// GraphFillBoxForeground
					// Fills a rectangular area of the screen with the foreground color of the active screen item.
					// Parameters: y1, x1, y2, x2

					// 0x0A
					case 10:
						Rectangle rectForeground = GraphGetRect(args);
						int foreground = graphics.Port.Foreground;
						graphics.FillRect(rectForeground, DrawEnable.Visual, (byte)foreground, 0, 0);
						break;

					// GraphFillBox
					// Fills a rectangular area of the screen with a specified color or color combination.
					// Parameters: y1, x1, y2, x2, screenFlags, colors

					// 0x0B
					case 11:
						Rectangle rectColors = GraphGetRect(args);
						// Unlike the other fill cases, screenFlags in args[5] is required; missing
						// colors default to 0.
						DrawEnable screenFlagsColors = (DrawEnable)args[5].GetImmediate();
						byte visual = args.Count > 6 ? (byte)args[6].GetImmediate() : (byte)0;
						byte priorityColor = args.Count > 7 ? (byte)args[7].GetImmediate() : (byte)0;
						byte controlColor = args.Count > 8 ? (byte)args[8].GetImmediate() : (byte)0;
						graphics.FillRect(rectColors, screenFlagsColors, visual, priorityColor, controlColor);
						break;

					// GraphShowBits
					// Copies the specified bitmap from video to visual memory.
					// Parameters: y1, x1, y2, x2

					// 0x0C
					case 12:
						Rectangle showRect = GraphGetRect(args);
						graphics.BitsShow(showRect, true);
						break;

					// GraphReAnimate
					// Parameters: y1, x1, y2, x2, screenFlags

					// 0x0D
					case 13:
						Rectangle reanimateRect = GraphGetRect(args);
						graphics.RedrawBox(reanimateRect, this);
						break;

					// GraphAdjustPriority
					// Parameters: y1, y2
					case 14:
						graphics.InitPriorityBands(14, args[1].GetSImmediate(), args[2].GetSImmediate());
						break;
					default:
						Debug.Log("Graph un implemented: " + args[0]);
						break;
				}
			}

			return result;
		}

		/// <summary>
		/// The file system returns 0 for failure, which becomes 0xFFFF for the script; a call with
		/// no arguments also gives 0xFFFF.
		/// </summary>
		Reg FOpen(List<Reg> args)
		{
			UInt16 result = 0;
			if (args.Count > 0)
			{
				string s = interpreter.ReadString(args[0]);
				UInt16 mode = 0;
				if (args.Count > 1) mode = args[1].GetImmediate();
				result = fileSystem.FOpen(s, mode);
			}
			return Reg.MakeImmediate(result == 0 ? UInt16.MaxValue : result);
		}

		Reg FGets(List<Reg> args)
		{
			UInt16 result = 0;
			if (args.Count >= 3)
			{
				string s;
				// Reads at most args[1] characters from handle args[2] into the buffer at args[0]
				// and returns the file system's result; with fewer than three arguments it returns
				// 0 and writes nothing.
				result = fileSystem.FGets(out s, args[1].GetImmediate(), args[2].GetImmediate());
				interpreter.WriteString(args[0], s);
			}
			return Reg.MakeImmediate(result);
		}

		void FPuts(List<Reg> args)
		{
			if (args.Count >= 2)
			{
				fileSystem.FPuts(args[0].GetImmediate(), interpreter.ReadString(args[1]));
			}
		}

		void FClose(List<Reg> args)
		{
			if (args.Count > 0)
			{
				fileSystem.FClose(args[0].GetImmediate());
			}
		}

		/// <summary>
		/// Loads the script and resolves an export. With failFast, a missing script or export
		/// throws and Invoke turns that into a fatal error; without it Null comes back, as
		/// daSafeScriptID needs.
		/// </summary>
		private Reg ScriptIDHelper(ushort scriptNumber, ushort exportNumber, bool failFast = true)
		{
			Script script = interpreter.LoadScript(scriptNumber);

			if (script == null)
			{
				if (failFast)
				{
					throw new InvalidOperationException(string.Format(
						"ScriptID: Invalid script {0:x4}", scriptNumber));
				}

				return Reg.Null;
			}

			Reg result = Reg.Null;

			Reg export = script.GetExport(exportNumber, false);
			if (export != Reg.Null)
			{
				// If the word eight bytes before the export equals the marker value checked here,
				// that earlier address is returned instead of the export itself.
				Reg potentialResult = export - 8;
				if (context.Get(potentialResult).Value == 0x1234)
				{
					result = potentialResult;
				}
				else
				{
					result = export;
				}
			}

			if (result == Reg.Null && failFast)
			{
				throw new InvalidOperationException("Can't find requested export");
			}

			return result;
		}

		/// <summary>
		/// Export number defaults to 0 when only the script number is passed.
		/// </summary>
		Reg ScriptID(List<Reg> args)
		{
			return ScriptIDHelper(args[0].GetImmediate(),
				args.Count > 1 ? args[1].GetImmediate() : (ushort)0);
		}

		void _StringToKeyAndModifiers(string s, out UInt16 key, out EventModifiers modifiers)
		{
			modifiers = EventModifiers.None;
			int newKey = 0;
			switch (s[0])
			{
				case '@':   // alt-d
					// Letters outside A to Z leave the key at 0 but still set Alt.
					int offset = char.ToUpperInvariant(s[1]) - 'A';
					if (offset >= 0 && offset < AltKeys.Length)
					{
						newKey = AltKeys[offset] << 8;
					}
					modifiers |= EventModifiers.Alt;
					break;

				case '#':   // F3
					newKey = char.ToUpperInvariant(s[1]);
					if (newKey == 0x30)
					{
						newKey += 0xa;
					}
					// Digits map onto a run of codes in the high byte: "#3" gives (0x33 - 0x31 +
					// 0x3b) << 8 = 0x3D00, and "#0" is first moved to 0x3A so it lands after "#9",
					// giving 0x4400.
					newKey = (newKey - 0x31 + 0x3b) << 8;
					break;

				case '^':   // ctrl-s
					// Control letters become 1 to 26: "^s" gives 0x53 - 0x40 = 0x13.
					newKey = char.ToUpperInvariant(s[1]) - 0x40;
					modifiers |= EventModifiers.Ctrl;
					// Ctrl-I is delivered as a plain tab.
					if (newKey == 0x9)
					{
						modifiers = EventModifiers.None;
						newKey = 0x9;
					}
					break;

				default:
					// Plain shortcuts use the uppercased first character as the key.
					newKey = char.ToUpperInvariant(s[0]);
					break;
			}

			key = (UInt16)newKey;
		}

		/// <summary>
		/// Builds one Menu from a title and an item string whose items are split on ':' and whose
		/// text and shortcut are split on '`'; menus are appended, so a menu's 1-based position
		/// fixes the high byte of its item ids.
		/// </summary>
		void AddMenu(List<Reg> args)
		{
			string title = interpreter.ReadString(args[0]);
			Reg menuItemPointer = args[1];
			string menuString = interpreter.ReadString(menuItemPointer);
			string[] menuItems = menuString.Split(':');

			Menu menu = new Menu(title);

			foreach (string item in menuItems)
			{
				string[] menuItemSplit = item.Split('`');
				// Items whose text begins with "--!" are kept with empty text, so they still
				// occupy an item number.
				if (menuItemSplit[0].StartsWith("--!"))
				{
					menuItemSplit[0] = string.Empty;
				}
				UInt16 key = 0;
				EventModifiers modifiers = EventModifiers.None;
				if (menuItemSplit.Length > 1)
				{
					_StringToKeyAndModifiers(menuItemSplit[1], out key, out modifiers);

					// Any item whose full text contains "quit" in any case and has a shortcut also
					// registers that shortcut as the interpreter's quit key.
					if (item.ToLower().Contains("quit"))
					{
						interpreter.SetQuitKey(key, modifiers);
					}
				}

				menu.Items.Add(new MenuItem(menuItemPointer, menuItemSplit[0], key, modifiers));
				// Advances past this item and its ':' so each MenuItem records the address of its
				// own text: for "Save`#5:Quit`^q" at address P, the second item starts at P + 8.
				menuItemPointer += (ushort) (item.Length + 1);
			}

			menus.Add(menu);
		}

		/// <summary>
		/// Inverse of MenuItemFromId: ids are (menu number &lt;&lt; 8) | item number, both 1-based,
		/// so item 3 of the second menu is 0x0203; an unknown item logs and returns 0.
		/// </summary>
		public ushort GetMenuItemIndex(MenuItem itemIn)
		{
			UInt32 countMenu = 0x01;
			foreach (Menu menu in menus)
			{
				UInt32 countItem = 0x01;
				foreach (MenuItem item in menu.Items)
				{
					if (item == itemIn)
					{
						return (UInt16)((countMenu << 8) | countItem);
					}
					countItem++;
				}
				countMenu++;
			}

			Debug.Log("unknown menu item");
			return 0;
		}

		/// <summary>
		/// Splits the id into 1-based menu and item numbers and returns null for out-of-range
		/// values, including 0 in either byte.
		/// </summary>
		MenuItem MenuItemFromId(UInt16 menuId)
		{
			int menuIndex = (0xFF00 & menuId) >> 8;
			int itemIndex = 0xFF & menuId;
			int menuArrayIndex = menuIndex - 1;
			if (menuArrayIndex >= 0 && menuArrayIndex < menus.Count)
			{
				int itemArrayIndex = itemIndex - 1;
				if (itemArrayIndex >= 0 && itemArrayIndex < menus[menuArrayIndex].Items.Count)
				{
					return menus[menuIndex - 1].Items[itemIndex - 1];
				}
			}

			return null;
		}

		/// <summary>
		/// args are item id, option and value; an unknown id logs and returns before any option is
		/// read.
		/// </summary>
		void SetMenu(List<Reg> args)
		{
			MenuItem menuItem = MenuItemFromId(args[0].GetImmediate());
			if (menuItem == null)
			{
				Debug.Log("Invalid menu: " + args[0]);
				return;
			}

			if (args.Count > 0)
			{
				switch ((SetMenuOptions) args[1].GetImmediate())
				{
					case SetMenuOptions.Enable:
						menuItem.Enabled = args[2].GetImmediate() != 0;
						break;

					case SetMenuOptions.NoSaid:
						menuItem.Said = Reg.Null;
						break;

					case SetMenuOptions.Said:
						menuItem.Said = args[2];
						break;

					case SetMenuOptions.ShortcutKey:
						// Shortcut keys cannot be changed after AddMenu; the request is ignored.
						break;

					case SetMenuOptions.Text:
						// Both the address and a copy of the text are kept, so GetMenu can hand
						// back the address.
						menuItem.TextPointer = args[2];
						menuItem.Text = interpreter.ReadString(menuItem.TextPointer);
						break;

					case SetMenuOptions.Tag:
						menuItem.Tag = args[2];
						break;
				}
			}
		}

		/// <summary>
		/// Copies the source object into the clone heap and ties the clone to the script that
		/// defines the source, adding a reference so that script stays loaded.
		/// </summary>
		Reg Clone(List<Reg> args)
		{
			Reg source = args[0];
			Object clonableObject = new Object(interpreter.GetObject(source));
			Reg clonedObject = interpreter.GetCloneHeap().AllocateKernelObject(clonableObject);
			Script sourceScript = interpreter.GetScriptThatHasObjectAddress(source);
			// We keep the source script loaded until all clones depending on it are disposed.
			if (sourceScript == null)
			{
				// Cloning a clone: use the script the source clone depends on.
				sourceScript = cloneToScriptDependency[source];
			}
			// One AddRef per clone; DisposeCloneHelper releases exactly one.
			sourceScript.AddRef();
			cloneToScriptDependency[clonedObject] = sourceScript;
			return clonedObject;
		}

		/// <summary>
		/// Releases every clone's script reference, then empties the map in one step rather than
		/// removing entries during the loop.
		/// </summary>
		void DisposeAllClones() 
		{
			foreach (var kvpair in cloneToScriptDependency) 
			{
			  DisposeCloneHelper(kvpair.Key);
			}
			cloneToScriptDependency.Clear();
		}

		/// <summary>
		/// Frees the heap object and releases the source script's reference but leaves the map
		/// entry; callers remove or clear it afterwards. A clone missing from the map sets a fatal
		/// error.
		/// </summary>
		void DisposeCloneHelper(Reg cloneAddress)
		{
			interpreter.GetCloneHeap().FreeKernelObject(cloneAddress);

			Script sourceScript;
			if (cloneToScriptDependency.TryGetValue(cloneAddress, out sourceScript))
			{
				sourceScript.ReleaseRef();
			}
			else
			{
				interpreter.FatalError = string.Format("Disposing disposed clone?: " + cloneAddress);
			}
		}

		/// <summary>
		/// Checks the argument is a class or object first; objects that are not clones are left
		/// alone.
		/// </summary>
		void DisposeClone(List<Reg> args)
		{
			classHelper.AssertClassOrObj(args[0]);
			if (interpreter.IsClone(args[0]))
			{
				DisposeCloneHelper(args[0]);
				cloneToScriptDependency.Remove(args[0]);
			}
		}

		Reg IsObject(List<Reg> args)
		{
			return classHelper.IsValid(args[0]) ? Reg.True : Reg.False;
		}

		#endregion

		#region Cast functions

		/// <summary>
		/// Reuses the most recently returned entry when one exists, resetting it to the new
		/// accessor and index; otherwise allocates.
		/// </summary>
		public AnimateEntry BorrowAnimateEntry(Accessor accessor, int index)
		{
			if (animateEntryPool.Count == 0)
			{
				return new AnimateEntry(accessor, index);
			}

			AnimateEntry result = animateEntryPool[animateEntryPool.Count - 1];
			animateEntryPool.RemoveAt(animateEntryPool.Count - 1);
			result.Reset(accessor, index);
			return result;
		}

		public void ReturnAnimateEntry(AnimateEntry entry)
		{
			animateEntryPool.Add(entry);
		}

		/// <summary>
		/// Returns every current entry to the pool before clearing, then wraps each list node's
		/// value in an accessor; the running index records list order for the final tie-break in
		/// CastListSort.
		/// </summary>
		void FillCastList(List<AnimateEntry> list, SCILinkedList o)
		{
			foreach (AnimateEntry entry in list)
			{
				ReturnAnimateEntry(entry);
			}
			
			list.Clear();
			if (o != null)
			{
				LinkedListNode<NodeData> node = o.First;
				int index = 0;
				while (node != null)
				{
					Accessor accessor = new Accessor(node.Value.Value, classHelper);
					list.Add(BorrowAnimateEntry(accessor, index));
					node = node.Next;
					index++;
				}
			}
		}

		/// <summary>
		/// Orders by y, then z, then original list position, so equal y and z keep list order: y
		/// 100 with z 0 sorts before y 100 with z 5.
		/// </summary>
		static int CastListSort(AnimateEntry one, AnimateEntry two)
		{
			int priorityOne = one.accessor.PosY;
			int priorityTwo = two.accessor.PosY;

			int compare = (priorityOne) - (priorityTwo);
			if (compare == 0)
			{
				int fixedPriorityOne = one.accessor.z_Optional;
				int fixedPriorityTwo = two.accessor.z_Optional;

				compare = fixedPriorityOne - fixedPriorityTwo;
				if (compare == 0)
				{
					compare = one.Index - two.Index;
				}
			}

			return compare;
		}

		/// <summary>
		/// Targets with either of these bits set are skipped by CanBeHereHelper.
		/// </summary>
		static SignalBits DontCollideBits = SignalBits.Remove | SignalBits.IgnoreActor;


		/// <summary>
		/// Puts back the pixels saved under a cast member, frees the handle and returns the buffer
		/// to the pool; underBits ends as Null in every case, including a stale handle.
		/// </summary>
		public void RestoreBits(Accessor castMember, Port window)
		{
			SavePixels restorePixels = null;
			try
			{
				restorePixels = interpreter.GetSavePixels(castMember.underBits);
			}
			catch (InvalidOperationException)
			{
			}

			if (restorePixels != null)
			{
				restorePixels.Restore(graphics);

				// SCI will reset if it encounters an invalid handle (usually if this one is less than what's already here).
				interpreter.FreeSavePixels(castMember.underBits);
				savePixelsPool.Return(restorePixels);
			}
			castMember.underBits = Reg.Null;
		}

		/// <summary>
		/// An empty rectangle saves nothing and stores Null in underBits.
		/// </summary>
		public void SaveBits(Rectangle rect, Accessor castMember, DrawEnable screenFlags, Port window)
		{
			if (rect.IsEmpty())
			{
				castMember.underBits = Reg.Null;
				return;
			}

			SavePixels savePixels = savePixelsPool.Borrow(graphics, rect, screenFlags);
			savePixels.Save(graphics, rect, screenFlags);
			if (castMember.underBits != Reg.Null)
			{
				Debug.Log("under btis not zero... overwriting");
			}
			castMember.underBits = interpreter.AllocateSavePixels(savePixels);
		}

		/// <summary>
		/// Like RestoreBits, but discards the saved pixels without drawing them back.
		/// </summary>
		void FreeBits(Accessor castMember)
		{
			object pixelObj = null;
			try
			{
				pixelObj = interpreter.GetSavePixels(castMember.underBits);
			}
			catch (InvalidOperationException)
			{
			}

			if (pixelObj is SavePixels)
			{
				interpreter.FreeSavePixels(castMember.underBits);
				savePixelsPool.Return(pixelObj as SavePixels);
			}
			castMember.underBits = Reg.Null;
		}

		/// <summary>
		/// Runs four passes over a cast list ordered by CastListSort: erase static members in
		/// reverse order, draw members flagged AlwaysUpdate, save the background under members now
		/// marked NoUpdate, then draw those on top.
		/// </summary>
		public void _AnimateUpdateThePic(List<AnimateEntry> castList, Port window)
		{
			// Must erase in reverse priority order...
			for (int i = castList.Count - 1; i >= 0; i--)
			{
				AnimateEntry element = castList[i];
				Accessor castMember = element.accessor;

				if (element.signal.IsSet(SignalBits.NoUpdate))
				{
					if (!element.signal.IsSet(SignalBits.Remove))
					{
						// A redrawn picture makes the saved background stale, so it is discarded
						// rather than restored.
						if (picNotValid == 1)
						{
							FreeBits(castMember);
						}
						else
						{
							RestoreBits(castMember, window);
							element.showBitsFlag = true;
						}
					}

					// A member that was Updated since last time loses NoUpdate here, so the later
					// passes treat it as dynamic again.
					element.signal &= ~SignalBits.ForceUpdate;
					if (element.signal.IsSet(SignalBits.Updated))
					{
						element.signal &= ~(SignalBits.Updated | SignalBits.NoUpdate);
					}
				}
				else if (element.signal.IsSet(SignalBits.StopUpdate))
				{
					// Members asked to stop updating become static this frame, so passes three and
					// four save and draw them.
					element.signal &= ~SignalBits.StopUpdate;
					element.signal |= SignalBits.NoUpdate;
				}
			}
			
			foreach (AnimateEntry element in castList)
			{
				Accessor castMember = element.accessor;
				if (element.signal.IsSet(SignalBits.AlwaysUpdate))
				{
					_DrawCelWorker(element);
					element.showBitsFlag = true;

					element.signal &= ~(SignalBits.StopUpdate | SignalBits.Updated | SignalBits.NoUpdate | SignalBits.ForceUpdate);

					if (!element.signal.IsSet(SignalBits.IgnoreActor))
					{
						// Update priority
						Rectangle rect = element.celRect;
						// Marks the control layer with 15 from the member's priority line down to
						// the cel bottom, clamped inside the cel: for a cel spanning y 80 to 120
						// and a priority line at 101, the band is y 100 to 119.
						int startPos = graphics.KernelPriorityToCoordinate(castMember.priority) - 1;
						int bottom = rect.Bottom;
						rect.y = Mathf.Clamp(startPos, rect.y, rect.Bottom - 1);
						rect.Height = bottom - rect.y;
						graphics.FillRect(rect, DrawEnable.Control, 0, 0, 15);
					}
				}
			}

			// Pass three saves what lies under each static cel before it is drawn, so the next
			// call's first pass can restore it.
			foreach (AnimateEntry element in castList)
			{
				Accessor castMember = element.accessor;
				if (element.signal.IsSet(SignalBits.NoUpdate))
				{
					if (element.signal.IsSet(SignalBits.Hidden))
					{
						element.signal |= SignalBits.Remove;
					}
					else
					{
						element.signal &= ~SignalBits.Remove;

						// Members ignoring actors save only visual and priority, matching pass
						// four, which marks the control layer only for members that do not ignore
						// actors.
						if (element.signal.IsSet(SignalBits.IgnoreActor))
						{
							SaveBits(element.celRect, castMember, DrawEnable.Visual | DrawEnable.Priority, window);
						}
						else
						{
							SaveBits(element.celRect, castMember, DrawEnable.All, window);
						}
					}
				}
			}

			// Pass four draws the static, visible members last, above the dynamic ones drawn in
			// pass two.
			foreach (AnimateEntry element in castList)
			{
				Accessor castMember = element.accessor;
				if (element.signal.IsSet(SignalBits.NoUpdate) && !element.signal.IsSet(SignalBits.Hidden))
				{
					_DrawCelWorker(element);
					element.showBitsFlag = true;

					if (!element.signal.IsSet(SignalBits.IgnoreActor))
					{
						// Update priority
						Rectangle rect = element.celRect;
						int startPos = graphics.KernelPriorityToCoordinate(castMember.priority) - 1;
						int bottom = rect.Bottom;
						rect.y = Mathf.Clamp(startPos, rect.y, rect.Bottom - 1);

						rect.Height = bottom - rect.y;

						graphics.FillRect(rect, DrawEnable.Control, 0, 0, 15);
					}
				}
			}
		}

		// Pause the audio any time we're currently showing a menu or we're paused in the debugger, otherwise unpause.
		public void UpdateAudioPause()
		{
			AudioListener.pause = menuShowing || interpreter.IsPaused;
		}

		/// <summary>
		/// For each member that was redrawn, is dynamic, or is static on an invalidated pic, shows
		/// its last-seen and current rectangles, merged when they overlap and separately when not,
		/// then records the current rectangle as last seen.
		/// </summary>
		public void _UpdateScreen(List<AnimateEntry> castList, UInt16 oldPicNotValid)
		{
			foreach (AnimateEntry element in castList)
			{
				Accessor castMember = element.accessor;
				// The third clause lets static members be shown again after the picture was
				// invalidated.
				if (element.showBitsFlag || 
					!element.signal.IsAny(SignalBits.NoUpdate | SignalBits.Remove) ||
					(!element.signal.IsSet(SignalBits.Remove) && element.signal.IsSet(SignalBits.NoUpdate) && oldPicNotValid != 0))
				{
					Rectangle rect = castMember.lsRect;

					// Example: last seen at x 10 width 20 and now at x 15 width 20 overlap, so a
					// single rectangle covering x 10 to 35 is shown.
					Rectangle repair = rect;
					repair.Clip(element.celRect);
					if (!repair.IsEmpty())
					{
						repair = rect;
						repair.Extend(element.celRect);
					}
					else
					{
						graphics.BitsShow(rect, false);
						repair = element.celRect;
					}

					castMember.SetLastSeen(element.celRect);
					graphics.BitsShow(repair, false);

					if (element.signal.IsSet(SignalBits.Hidden))
					{
						element.signal |= SignalBits.Remove;
					}
				}
			}
		}

		// Redraws the last cast over the given area, then restores what was under it.
		public void Reanimate(Rectangle rect)
		{
			// Saves the area under each cel and draws it in list order, shows the requested
			// rectangle, then restores the saved areas in reverse order so overlapping saves
			// unwind correctly and the buffer returns to what it held before.
			reanimateWorker.Clear();
			if (lastCast.Count > 0)
			{
				foreach (AnimateEntry element in lastCast)
				{
					SavePixels pixels = new SavePixels();
					pixels.Save(graphics, element.celRect, DrawEnable.Visual | DrawEnable.Priority);
					reanimateWorker.Add(pixels);
					_DrawCelWorker(element);
				}

				graphics.BitsShow(rect, false);

				for (int i = reanimateWorker.Count - 1; i >= 0; i--)
				{
					reanimateWorker[i].Restore(graphics);
				}
			}
			else
			{
				graphics.BitsShow(rect, false);
			}
		}
		#endregion

		/// <summary>
		/// Accepted and ignored.
		/// </summary>
		void FlushResources(List<Reg> args)
		{
		}

		/// <summary>
		/// Rebuilds the synonym table from scratch: for each script object in the list held in
		/// args[0]'s elements, copies that loaded script's synonyms; scripts not loaded are logged
		/// and skipped.
		/// </summary>
		void SetSynonyms(List<Reg> args)
		{
			interpreter.Vocabulary.ClearSynonyms();
			Reg scriptList = args[0];
			Accessor listAccessor = new Accessor(scriptList, classHelper);
			Reg elements = listAccessor.elements;
			if (elements != Reg.Null)
			{
				SCILinkedList list = interpreter.GetListHeap(elements).GetKernelObject(elements, true);
				for (LinkedListNode<NodeData> node = list.First ; node != null;  node = node.Next)
				{
					Accessor scriptObject = new Accessor(node.Value.Value, classHelper);
					UInt16 scriptNumber = scriptObject.number;
					Script script = interpreter.GetLoadedScript(scriptNumber);

					if (script == null)
					{
						Debug.Log("Trying to add synonyms for script " + scriptNumber + ", but it's not loaded.");
						continue;
					}

					foreach (var synonym in script.SynonymToMainWord)
					{
						interpreter.Vocabulary.AddSynonym(synonym.Key, synonym.Value);
					}
				}
			}
		}

		void DisposeScript(List<Reg> args)
		{
			interpreter.UnloadScript(args[0].GetImmediate());
		}

		/// <summary>
		/// Reports fixed sizes for sub-functions 0 and 1 and 0xFFFF for any other, with no real
		/// measurement.
		/// </summary>
		Reg MemoryInfo(List<Reg> args)
		{
			UInt16 result = 0;
			switch (args[0].GetImmediate())
			{
				case 0:	// GetFreeHunk16
					result = 0x8000;
					break;
				case 1:	// GetTotalHunk16
					result = 0x4000;
					break;
				default:
					result = 0xFFFF;
					break;
			}
			return Reg.MakeImmediate(result);
		}

		/// <summary>
		/// Sub-function numbers for DoSound; any other number is still cast and falls to the
		/// default case, returning Null.
		/// </summary>
		enum SoundCommand
		{
			Init = 0,
			Play = 1,
			Dispose = 3,
			SetSound = 4,
			Stop = 5,
			Suspend = 6,
			Resume = 7,
			Volume = 8,
			Fade = 10,
			Driver = 11,
			AllStop = 12,
		}

		/// <summary>
		/// Most commands also write the object's state variable: 1 after Init, 3 after Play or
		/// Resume, 2 after Suspend and 0 after Stop.
		/// </summary>
		Reg DoSound(List<Reg> args)
		{
			SoundCommand command = (SoundCommand) args[0].GetImmediate();

			Reg result = Reg.Null;
			switch (command)
			{
				case SoundCommand.Init:
					classHelper.SetVariable(args[1], "state", Reg.MakeImmediate(1));
					var initAccessor = new Accessor(args[1], classHelper);
					// The sound object's handle is set to its own heap address.
					initAccessor.handle = initAccessor.HeapPtr;
					initAccessor.soundState = SoundState.Initialized;
					break;
				case SoundCommand.Play:
					classHelper.SetVariable(args[1], "state", Reg.MakeImmediate(3));
					var playAccessor = new Accessor(args[1], classHelper);
					soundPlayer.Play(playAccessor);
					playAccessor.soundState = SoundState.Playing;
					break;
				case SoundCommand.Dispose:
					if (classHelper.IsValid(args[1]))
					{
						soundPlayer.Stop(new Accessor(args[1], classHelper));
					}
					break;
				case SoundCommand.SetSound:
					if (args.Count > 1)
					{
						soundOn = args[1].GetImmediate();
					}
					// Returns the setting after any change, whereas Volume returns the value from
					// before its change.
					result = (Reg.MakeImmediate(soundOn));
					break;
				case SoundCommand.Stop:
					if (classHelper.IsValid(args[1]))
					{
						classHelper.SetVariable(args[1], "state", Reg.MakeImmediate(0));
						soundPlayer.Stop(new Accessor(args[1], classHelper));
					}
					break;
				case SoundCommand.Suspend:
					if (args[1] != Reg.Null && classHelper.IsValid(args[1]))
					{
						classHelper.SetVariable(args[1], "state", Reg.MakeImmediate(2));
					}
					break;
				case SoundCommand.Resume:
					if (args.Count > 1 && (args[1] != Reg.Null) && classHelper.IsValid(args[1]))
					{
						classHelper.SetVariable(args[1], "state", Reg.MakeImmediate(3));
					}
					break;
				case SoundCommand.Volume:
					result = Reg.MakeImmediate(volume);
					if (args.Count > 1)
					{
						volume = args[1].GetImmediate();
					}
					break;
				case SoundCommand.Fade:
					var fadeAccessor = new Accessor(args[1], classHelper);
					soundPlayer.Fade(fadeAccessor);
					break;
				case SoundCommand.Driver:
					result = Reg.True;
					break;
				case SoundCommand.AllStop:
					break;

				default:
					break;
			}

			return result;
		}

		/// <summary>
		/// Loads and records a picture draw and marks the pic invalid, so the next animate pass
		/// discards saved backgrounds.
		/// </summary>
		void DrawPic(List<Reg> args)
		{
			DrawPicCommand command = new DrawPicCommand();

			UInt16 number = args[0].GetImmediate();

			command.Animation = args.Count > 1 ? (short) args[1].GetImmediate() : (short) -1;
			// Clearing defaults to on when args[2] is absent; otherwise only bit 0 of args[2]
			// counts.
			command.ClearScreen = args.Count <= 2 || (0 != (args[2].GetImmediate() & 0x1));
			command.DefaultPalette = args.Count > 3 ? args[3].GetImmediate() : 0;

			command.Number = number;
			command.Pic = (Pic)interpreter.LoadResource(ResourceType.Pic, number);

			UInt16 offsetX;
			UInt16 offsetY;

			graphics.RecordDrawPic(command, out offsetX, out offsetY);

			picNotValid = 1;
			// The offsets reported by the graphics system are written to the addresses in args[4]
			// and args[5] only for a clearing draw with at least six arguments.
			if (command.ClearScreen && args.Count > 5)
			{
				context.Set(args[4], Reg.MakeImmediate(offsetX));
				context.Set(args[5], Reg.MakeImmediate(offsetY));
			}
		}

		public void ResetCycleState()
		{
			numberOfTimesGetTimeCalledThisCycle = 0;
		}

		#region Animate functions

		/// <summary>
		/// Clamps the object's own loop and cel down to the last valid index and writes them back;
		/// being unsigned, they have no lower bound to check. For a view with 2 loops, loop 3
		/// becomes 1.
		/// </summary>
		void FixLoopCel(Accessor obj)
		{
			View view = (View)interpreter.LoadResource(ResourceType.View, obj.view);

			UInt16 loopNumber = obj.loop;

			// Fix loop number (e.g. for a view without 4 loops, up to 3 by wraparound)
			if (loopNumber >= view.Loops.Count)
			{
				loopNumber = (UInt16)(view.Loops.Count - 1);
				obj.loop = loopNumber;
			}

			// Fix cel, e.g. for views with less than 4 cels
			if (obj.cel >= view.Loops[loopNumber].Cels.Count)
			{
				obj.cel = (UInt16)(view.Loops[loopNumber].Cels.Count - 1);
			}
		}

		/// <summary>
		/// Clamps both ends without touching any object: loop -1 becomes 0, and cel 9 in a 4-cel
		/// loop becomes 3.
		/// </summary>
		internal void FixLoopCel(View view, ref int loop, ref int cel)
		{
			loop = Math.Max(0, loop);
			loop = Math.Min(view.Loops.Count - 1, loop);

			Loop pLoop = view.Loops[loop];
			cel = Math.Max(0, cel);
			cel = Math.Min(pLoop.Cels.Count - 1, cel);
		}

		/// <summary>
		/// Sets the base rectangle from the current cel: left = x + xPlacement - width / 2, bottom
		/// = y + 1, top = bottom - yStep. For x 100, width 20, placement 0, y 120 and yStep 2 it
		/// gives left 90, right 110, top 119, bottom 121.
		/// </summary>
		void BaseSetter(List<Reg> args)
		{
			Accessor view = new Accessor(args[0], this.classHelper);
			View viewRes = (View)interpreter.LoadResource(ResourceType.View, view.view);

			UInt16 loop = Math.Min(view.loop, (UInt16)(viewRes.Loops.Count - 1));
			UInt16 cel = Math.Min(view.cel, (UInt16)(viewRes.Loops[loop].Cels.Count - 1));

			UInt16 celWidth = viewRes.Loops[loop].Cels[cel].Width;
			Int16 celXPlacement = viewRes.Loops[loop].Cels[cel].XPlacement;

			Int16 left = (Int16)(view.PosX + celXPlacement - celWidth / 2);
			view.brLeft = left;
			view.brRight = left + celWidth;
			view.brTop = (view.brBottom = view.PosY + 1) - (Int16)view.yStep;
		}

		/// <summary>
		/// args[1], when present, is the list of objects to test against.
		/// </summary>
		Reg CanBeHere(List<Reg> args)
		{
			Accessor viewObj = new Accessor(args[0], classHelper);
			SCILinkedList clipList = args.Count > 1 ? interpreter.GetListHeap(args[1]).GetKernelObject(args[1], true) : null;

			UInt16 result = CanBeHereHelper(viewObj, clipList) ? (UInt16) 1 : (UInt16) 0;
			return Reg.MakeImmediate(result);
		}

		/// <summary>
		/// Cuts a rectangle to the part from its priority line downward, deriving priority from y
		/// when it is -1; the start row is kept inside the rectangle, so a non-empty rectangle
		/// keeps at least one row.
		/// </summary>
		Rectangle ClipToPriorityBand(Rectangle rect, Accessor viewObj)
		{
			int priority = viewObj.priority;

			if (priority == -1)
			{
				priority = graphics.PriorityFromYCoord(viewObj.PosY);	
			}
			
			int startPos = graphics.KernelPriorityToCoordinate(priority) - 1;

			startPos = Mathf.Clamp(startPos, rect.Top, rect.Bottom - 1);
			return new Rectangle(rect.x, startPos, rect.Width, rect.Bottom - startPos);
		}

		/// <summary>
		/// First fails on any illegal control color under the base rectangle; then, unless the
		/// object ignores actors or is removed, fails on overlap with any other eligible clip-list
		/// member.
		/// </summary>
		bool CanBeHereHelper(Accessor view, SCILinkedList clipList)
		{
			var signal = view.signal;
			var illegalBits = view.illegalBits;
			var brRect = view.brRect;

			bool screenResult = (illegalBits & OnControlHelper(graphics.ControlScreen,
				brRect.Top, brRect.Left, brRect.Bottom, brRect.Right, false)) != 0;

			if (screenResult)
			{
				return false;
			}

			if ((signal & (SignalBits.IgnoreActor | SignalBits.Remove)) == 0)
			{
				if (clipList != null)
				{
					for (LinkedListNode<NodeData> listNode = clipList.First ;
						listNode != null ;
						listNode = listNode.Next)
					{
						Accessor clipElement = new Accessor(listNode.Value.Value, classHelper);

						// Don't self colide.
						if (clipElement.HeapPtr == view.HeapPtr)
						{
							continue;
						}

						var targetSignal = clipElement.signal;
						
						// Members that are static, removed or ignoring actors cannot block.
						if ((targetSignal & DontCollideBits) != 0 ||
							(targetSignal & SignalBits.NoUpdate) != 0)
						{
							continue;
						}

						// Objects with a polygon don't collide by rectangle.
						if (classHelper.GetVariable(clipElement.HeapPtr, "ourPoly") != Reg.Null)
						{
							continue;
						}

						// Horizontal hit test.
						bool basicHit = 
							clipElement.brRight > brRect.Left && 
							clipElement.brLeft < brRect.Right &&
							clipElement.brBottom > brRect.Top &&
							clipElement.brTop < brRect.Bottom;
						// Edges that only touch do not collide: a member ending at x 50 and a base
						// rectangle starting at x 50 pass.
						if (basicHit)
						{
							return false;
						}

						// A member that just stopped updating is also tested by its now-seen
						// rectangle cut to its priority band.
						if ((targetSignal & SignalBits.StopUpdate) != 0)
						{
							Rectangle targetRect = clipElement.nsRect;
							Rectangle fakeBR = ClipToPriorityBand(targetRect, clipElement);

							if (fakeBR.Intersects(brRect))
							{
								return false;
							}
						}
					}
				}
			}

			// Exhausted all the other tests.
			return true;
		}

		/// <summary>
		/// Returns the truncated straight-line distance, e.g. (0,0) to (3,4) gives 5; a fifth
		/// argument first divides dy by the cosine of that angle.
		/// </summary>
		Reg GetDistance(List<Reg> args)
		{
			int rx0 = (Int16)args[0].GetImmediate();
			int ry0 = (Int16)args[1].GetImmediate();
			int rx1 = (Int16)args[2].GetImmediate();
			int ry1 = (Int16)args[3].GetImmediate();

			int x = rx1 - rx0;
			int y = ry1 - ry0;

			// Probably the y coordinate perspective stretching.
			if (args.Count > 4)
			{
				y = (Int16)CosDivHelper(args[4].GetImmediate(), (UInt16)((Int16)y));
			}

			return Reg.MakeImmediate((UInt16)Math.Sqrt(x * x + y * y));
		}

		/// <summary>
		/// Angle in degrees measured clockwise from straight up (negative y): dx 1, dy 0 gives 90;
		/// dx -1, dy 0 gives -90, wrapped to 270. Equal points return Null.
		/// </summary>
		Reg GetAngle(List<Reg> args)
		{
			int rx0 = (Int16)args[0].GetImmediate();
			int ry0 = (Int16)args[1].GetImmediate();
			int rx1 = (Int16)args[2].GetImmediate();
			int ry1 = (Int16)args[3].GetImmediate();

			int x = rx1 - rx0;
			int y = ry1 - ry0;

			if (x == 0 && y == 0)
			{
				return Reg.Null;
			}

			// Radians to degrees via 180 / pi; fractions are dropped by the final cast.
			double result = 57.29577951308232 * Math.Atan2(x, -y);
			if (result < 0)
			{
				result += 360;
			}

			return Reg.MakeImmediate((UInt16) result);
		}

		/// <summary>
		/// Chooses a loop from an angle unless FixedLoop is set; the angle is reduced mod 360
		/// first, so 450 behaves as 90.
		/// </summary>
		void DirLoop(List<Reg> args)
		{
			Accessor viewObj = new Accessor(args[0], classHelper);
			if ((viewObj.signal & SignalBits.FixedLoop) == 0)
			{
				UInt16 angle = args[1].GetImmediate();
				angle %= 360;

				int result = 3;
				// Game version 572 and up: below 44 or above 315 gives loop 3, 44 to 135 loop 0,
				// 136 to 223 loop 2, 224 to 315 loop 1.
				if (interpreter.GameVersion >= 572)
				{
					result = 3;
					if (angle < 44)
					{
						result = 3;
					}
					else if (angle <= 135)
					{
						result = 0;
					}
					else if (angle < 224)
					{
						result = 2;
					}
					else if (angle <= 315)
					{
						result = 1;
					}
				}
				else
				{
					// Below that version: below 45 or above 314 gives loop 0, 45 to 134 loop 3,
					// 135 to 224 loop 1, and the rest loop 2.
					result = 2;
					if (angle < 45 || angle > 314)
					{
						result = 0;
					}
					else if (angle >= 45 && angle < 135)
					{
						result = 3;
					}
					else if (angle >= 135 && angle < 225)
					{
						result = 1;
					}
				}
				viewObj.loop = (UInt16) result;
			}
		}

		/// <summary>
		/// Sets up the mover's line-drawing step state toward its client. vdx and vdy are the
		/// mover's point minus the client's position. For vdx 10, vdy 5, xStep 3, yStep 2 and step
		/// size 1, the results are DeltaX 3, DeltaY 1, b_i1 10, b_i2 -10, b_di 0, b_incr 1
		/// and b_xAxis 1.
		/// </summary>
		void InitBresen(List<Reg> args)
		{
			// set member variables
			Accessor mover = new Accessor(args[0], this.classHelper);
			int stepSize = args.Count > 1 ? args[1].GetImmediate() : 1;
			Accessor client = new Accessor(mover.client, classHelper);

			// set values
			int vdx = mover.PosX - client.PosX;
			int vdy = mover.PosY - client.PosY;
			int incAmountX = client.xStep;
			int incAmountY = client.yStep;
			int computedSize_X = incAmountX * stepSize;
			int computedSize_Y = incAmountY * stepSize;

			// stepFactor counts down once per retry and only triggers a log at zero; it does not
			// stop the loop.
			int stepFactor = computedSize_X < computedSize_Y ? computedSize_Y * 2 : computedSize_X * 2;

			int baseSize_X = 0;
			int numStepsAltAxis = 0;
			int error = 0;
			int error_2 = 0;
			int error_di = 0;
			int error_Incr = 0;
			int xAxis = 0;
			// Each pass computes the steps for the current x size; when x is the major axis and
			// the minor step would not fit in the y size, x is shrunk by one and the pass repeats.
			while (true)
			{
				baseSize_X = computedSize_X;
				numStepsAltAxis = computedSize_Y;
				error_Incr = 1;

				if (Math.Abs(vdx) >= Math.Abs(vdy))
				{
					xAxis = 1;
					if (vdx < 0)
					{
						baseSize_X = -baseSize_X;
					}

					// The minor-axis step is the proportional share, truncated toward zero: vdx
					// 10, vdy 5 and x size 3 give 3 * 5 / 10 = 1.
					numStepsAltAxis = vdx != 0 ? (baseSize_X * vdy) / vdx : 0;

					// Error terms are doubled remainders of that truncation, which keeps the
					// arithmetic in integers.
					error = ((baseSize_X * vdy) - (numStepsAltAxis * vdx)) * 2;

					// b_incr carries the sign of the minor axis; a negative vdy flips it and the
					// error.
					if (vdy < 0)
					{
						error_Incr = -1;

						error = -error;
					}

					error_2 = error - vdx * 2;
					error_di = error - vdx;

					// Terms are negated for leftward travel so they compare the same way in either
					// direction.
					if (vdx < 0)
					{
						error = -error;
						error_2 = -error_2;
						error_di = -error_di;
					}
				}
				else
				{
					// The y-major case mirrors the x-major one and always ends the loop.
					xAxis = 0;
					if (vdy < 0)
					{
						numStepsAltAxis = -numStepsAltAxis;
					}

					baseSize_X = vdy != 0 ? (numStepsAltAxis * vdx) / vdy : 0;

					error = ((numStepsAltAxis * vdx) - (baseSize_X * vdy)) * 2;

					if (vdx < 0)
					{
						error_Incr = -1;
						error = -error;
					}

					error_2 = error - vdy * 2;
					error_di = error - vdy;

					if (vdy < 0)
					{
						error = -error;

						error_2 = -error_2;
						error_di = -error_di;
					}
					break;
				}

				// No shrinking is needed once the x size is no larger than the y size, or the x
				// size reaches 0.
				if (computedSize_X <= computedSize_Y)
				{
					break;
				}

				if (computedSize_X == 0)
				{
					break;
				}

				// Stop when the minor step plus its increment fits in the y size.
				if (computedSize_Y >= Math.Abs(numStepsAltAxis + error_Incr))
				{
					break;
				}

				stepFactor--;
				if (stepFactor == 0)
				{
					Debug.Log("InitBresen problem");
				}
				// The x size falls by one per pass, so the loop ends at the latest once it drops
				// to the y size.
				computedSize_X--;
			}

			mover.DeltaX = baseSize_X;
			mover.DeltaY = numStepsAltAxis;
			mover.b_i1 = error;
			mover.b_i2 = error_2;
			mover.b_di = error_di;
			mover.b_incr = error_Incr;
			mover.b_xAxis = (UInt16)xAxis;
		}

		#endregion

		/// <summary>
		/// A requested type of 0 matches any event. Only the first match is taken, and it is
		/// removed unless justPeek is set. A match of type Null still reports false.
		/// With no match, a Null event at the current mouse position is returned.
		/// </summary>
		public bool GetEventHelper(EventType requested, bool justPeek, ref Event eventOut)
		{
			// Clearing the parse event on every poll makes Said checks fail until parseEventObj is
			// set again after this call.
			parseEventObj = Reg.Null;

			for (int i = 0; i < events.Count; i++)
			{
				Event candidate = events[i];
				// Types are bit flags, so one request can cover several types.
				if ((candidate.Type & requested) != 0 || (int)requested == 0)
				{
					if (!justPeek)
					{
						events.RemoveAt(i);
					}

					eventOut = candidate;

					return eventOut.Type != EventType.Null;
				}
			}

			eventOut = new Event() { Type = EventType.Null, x = xMouse, y = yMouse };
			return false;
		}

		Reg NumLoops(List<Reg> args)
		{
			Accessor obj = new Accessor(args[0], classHelper);
			UInt16 viewIndex = obj.view;
			View view = (View)interpreter.LoadResource(ResourceType.View, viewIndex);

			return Reg.MakeImmediate((UInt16)view.Loops.Count);
		}

		Reg NumCels(List<Reg> args)
		{
			Accessor obj = new Accessor(args[0], classHelper);
			View view = (View)interpreter.LoadResource(ResourceType.View, obj.view);
			// The loop is clamped to the last loop before its cels are counted.
			UInt16 loop = Math.Min(obj.loop, (UInt16)(view.Loops.Count - 1));

			return Reg.MakeImmediate((UInt16)view.Loops[loop].Cels.Count);
		}

		/// <summary>
		/// Returns the flag's previous value and sets it when an argument is given.
		/// </summary>
		Reg PicNotValid(List<Reg> args)
		{
			UInt16 result = this.picNotValid;
			if (args.Count > 0)
			{
				this.picNotValid = args[0].GetImmediate();
			}

			return Reg.MakeImmediate(result);
		}

		/// <summary>
		/// Recomputes the now-seen rectangle of every object in the list; the float rectangle is
		/// discarded.
		/// </summary>
		void SetNowSeen(List<Reg> args)
		{
			SCILinkedList list = interpreter.GetListHeap(args[0]).GetKernelObject(args[0], true);
			for (LinkedListNode<NodeData> node = list.First ; node != null ; node = node.Next)
			{
				Accessor castMember = new Accessor(node.Value.Value, classHelper);
				Rect rect;
				SetNowSeenHelper(castMember, out rect);
			}
		}

		/// <summary>
		/// Computes and returns an object's on-screen rectangle, writing it into the ns variables
		/// when the object has them; FixLoopCel may rewrite the object's loop and cel first.
		/// </summary>
		public Rectangle SetNowSeenHelper(Accessor castMember, out Rect rectF)
		{
			bool updateBR = true;
			FixLoopCel(castMember);

			View view = (View)interpreter.LoadResource(ResourceType.View, castMember.view);
			Loop viewLoop = view.Loops[castMember.loop];
			Cel viewCel = viewLoop.Cels[castMember.cel];
			viewCel = graphics.GetRotatedCel(castMember.rotation_optional, viewCel);

			Vector2 anchorF;

			// The vertical anchor is lifted by z, so a raised object draws higher without moving
			// its base y.
			int gameAnchorY = castMember.PosY - castMember.z_Optional;
			int anchorX = castMember.PosX;
			int scale = castMember.scale_optional;
			int left;
			int right;
			int bottom;
			int top;
			// Scaled cels get a float rectangle from the graphics system, rounded outward to whole
			// pixels; otherwise rectF stays empty.
			if (scale != 100)
			{
				graphics.GetScaledDimensions(scale, viewCel, anchorX, gameAnchorY, out rectF, out anchorF);
				left = Mathf.FloorToInt(rectF.xMin);
				right = Mathf.CeilToInt(rectF.xMax);
				bottom = Mathf.CeilToInt(rectF.yMax);
				top = Mathf.FloorToInt(rectF.yMin);
			}
			else
			{
				rectF = new Rect();
				// Unscaled: x 100, y 120, z 0 and a 21-by-30 cel with zero placement give left 90,
				// right 111, top 91, bottom 121.
				left = anchorX + viewCel.XPlacement - viewCel.Width / 2;
				right = left + viewCel.Width;
				bottom = gameAnchorY + viewCel.YPlacement + 1;
				top = bottom - viewCel.Height;
			}

			ScaleBits numberOfTimesToScale = castMember.scaleSignal_Optional;
			if ((numberOfTimesToScale & ScaleBits.DoScaling) == ScaleBits.DoScaling)
			{
				Debug.Log("scaling not implemented");
			}

			if (updateBR && classHelper.HasVarSelector(castMember.HeapPtr, "nsTop"))
			{
				castMember.nsLeft = left;
				castMember.nsRight = right;
				castMember.nsBottom = bottom;
				castMember.nsTop = top;
			}

			return new Rectangle(left, top, right - left, bottom - top);
		}

		/// <summary>
		/// Text comes either as a resource number below 1000 plus a string offset, consuming two
		/// arguments, or as an address, consuming one; index is advanced past whatever was read.
		/// </summary>
		string GetStringHelper(List<Reg> args, ref int index)
		{
			if (args[index].Value < 1000)
			{
				ushort textNumber = (args[index]).GetImmediate();
				ushort textOffset = (args[index + 1]).GetImmediate();

				Text text = (Text)interpreter.LoadResource(ResourceType.Text, textNumber);
				index += 2;
				return text.GetString(textOffset);
			}
			else
			{
				Reg address = args[index];
				index += 1;
				return interpreter.ReadString(address);
			}
		}

		/// <summary>
		/// After the text, option codes follow, each consuming its own operands; options may appear
		/// in any order, and the font is loaded only after all of them are read.
		/// </summary>
		Reg Display(List<Reg> args)
		{
			Reg result = Reg.Null;
			int curParam = 0;

			string textString = GetStringHelper(args, ref curParam);

			var command = new DrawFontCommand
			{
				PriColor = -1,
				TextColor = 15,
				BgColor = -1,
				String = textString,
				Width = -1,
			};

			UInt16 fontNumber = 0;
			bool dispose = true;

			for (; args.Count > curParam; curParam++)
			{
				switch ((DisplayOps)args[curParam].GetImmediate())
				{
					// SAVEUNDER
					case DisplayOps.save:
						// The new save-under handle is what Display returns.
						command.SavePixels = new SavePixels();
						result = interpreter.AllocateSavePixels(command.SavePixels);
						break;

					// RESTOREUNDER
					case DisplayOps.restore:
						// The handle is freed at once; the pixels stay attached to the command for
						// the draw to restore.
						Reg indexPointer = args[++curParam];
						SavePixels savePixels = null;
						try
						{
							savePixels = interpreter.GetSavePixels(indexPointer);
						}
						catch (InvalidOperationException)
						{
						}

						if (savePixels != null)
						{
							command.RestorePixels = savePixels;

							// SCI will reset if it encounters an invalid handle (usually if this one is less than what's already here).
							interpreter.FreeSavePixels(indexPointer);
						}
						break;

					case DisplayOps.priColor:
						command.PriColor = (short)args[++curParam].GetImmediate();
						break;

					case DisplayOps.text:
						command.x = (short) (args[++curParam]).GetImmediate();
						command.y = (short)(args[++curParam]).GetImmediate();
						break;

					case DisplayOps.alignment:
						command.Align = (TextAlignment)(short) args[++curParam].GetImmediate();
						break;

					case DisplayOps.colors:
						command.TextColor = (short) args[++curParam].GetImmediate();
						break;

					case DisplayOps.reverse:
						command.BgColor = (short)args[++curParam].GetImmediate();
						break;

					case DisplayOps.gray:
						// gray takes an optional flag: at the end of the list it disables;
						// otherwise it consumes the flag and disables only when it is nonzero.
						if (curParam + 1 >= args.Count || args[++curParam].GetImmediate() != 0)
						{
							command.State |= ControlState.Disabled;
						}
						break;

					case DisplayOps.font:
						fontNumber = args[++curParam].GetImmediate();
						break;

					case DisplayOps.width:
						command.Width = (short)args[++curParam].GetImmediate();
						break;

					case DisplayOps.dim:
						// dim takes no operand; it only clears the dispose flag passed to
						// RecordDrawFont.
						dispose = false;
						break;
					default:
						// An unknown option aborts the call, and Invoke reports it as a fatal
						// error.
						throw new InvalidOperationException(string.Format(
							"Incorrect parameters passed to Display at: ${0:x4}",
							context.VarParam));
				}
			}

			sw.Reset();
			sw.Start();
			command.Font = (SCIFont)interpreter.LoadResource(ResourceType.Font, fontNumber);
			graphics.RecordDrawFont(command, picNotValid != 0, dispose);
			sw.Stop();

			return result;
		}

		/// <summary>
		/// Under the old control scheme only, converts a keyboard event in place to a movement
		/// event with a direction code from keyToDirection; the same object is returned either way.
		/// </summary>
		Reg MapKeyToDir(List<Reg> args)
		{
			var moveCursor = new Accessor(args[0], classHelper);
			UInt16 d;
			// Keys only map to directions in the legacy control scheme.
			if (!newControlsSettingCache &&
				moveCursor.type == EventType.Keyboard &&
				keyToDirection.TryGetValue(moveCursor.message, out d))
			{
				moveCursor.type = EventType.Movement;
				moveCursor.message = d;
			}

			return moveCursor.HeapPtr;
		}

		/// <summary>
		/// Accepted and ignored.
		/// </summary>
		void Joystick(List<Reg> args)
		{
		}

		/// <summary>
		/// Adds the current port's client origin to the object's x and y; GlobalToLocal subtracts
		/// it. Values that are not objects are ignored.
		/// </summary>
		void LocalToGlobal(List<Reg> args)
		{
			Accessor obj = new Accessor(args[0], classHelper);

			if (obj.IsObject)
			{
				Port port = graphics.Port;
				obj.PosX = obj.PosX + port.GlobalClientRect.x;
				obj.PosY = obj.PosY + port.GlobalClientRect.y;
			}
		}

		void GlobalToLocal(List<Reg> args)
		{
			Accessor obj = new Accessor(args[0], classHelper);

			if (obj.IsObject)
			{
				Port port = graphics.Port;
				obj.PosX = obj.PosX - port.GlobalClientRect.x;
				obj.PosY = obj.PosY - port.GlobalClientRect.y;
			}
		}

		/// <summary>
		/// Only an exact True shows the bar; any other value hides it.
		/// </summary>
		void DrawMenuBar(List<Reg> args)
		{
			ShowMenus = args[0] == Reg.True;
		}

		/// <summary>
		/// Appends fillChar fillCount times; a zero or negative count leaves s unchanged.
		/// </summary>
		string _StringFillHelper(string s, int fillCount, char fillChar)
		{
			for (int i = 0; i < fillCount; i++)
			{
				s += fillChar;
			}

			return s;
		}

		/// <summary>
		/// A printf-like formatter writing into args[0]: each directive is %, one optional flag (0
		/// pads with zeros, - aligns left, = centers), a width, and s, c, u, d or x; %% gives a
		/// literal %.
		/// </summary>
		Reg Format(List<Reg> args)
		{
			Reg destination = args[0];
			// Arguments start after the destination and the format string, which itself may occupy
			// one or two arguments.
			int curParam = 1;
			string str = GetStringHelper(args, ref curParam);
			int i = 0;
			string s = string.Empty;
			while (i < str.Length)
			{
				bool appendLetter = true;

				if (str[i] == '%')
				{
					i++;
					if (i >= str.Length || str[i] != '%')
					{
						appendLetter = false;
						char fillChar = ' ';
						TextAlignment alignment = TextAlignment.Right;

						// Only one flag is read, so zero padding is always right-aligned.
						if (str[i] == '0')
						{
							fillChar = '0';
							i++;
						}
						else if (str[i] == '-')
						{
							alignment = TextAlignment.Left;
							i++;
						}
						else if (str[i] == '=')
						{
							alignment = TextAlignment.Center;
							i++;
						}

						int fillCount = 0;
						while (i < str.Length)
						{
							if (char.IsDigit(str[i]))
							{
								fillCount *= 10;
								fillCount += str[i] - '0';
								i++;
							}
							else
							{
								break;
							}
						}

						if (i < str.Length)
						{
							Reg arg = curParam < args.Count ? args[curParam] : Reg.Null;
							char code = str[i];
							i++;
							string nextPart = string.Empty;
							bool paramUsed = true;
							switch (code)
							{
								// s reads its own arguments through GetStringHelper, which
								// advances curParam by one or two, so no further advance is made.
								case 's':
									nextPart = GetStringHelper(args, ref curParam);
									paramUsed = false;
									break;
								case 'c':
									nextPart = ((char)arg.Value).ToString();
									break;
								case 'u':
									nextPart = string.Format("{0}", arg.Value);
									break;
								// d reinterprets the 16-bit value as signed, so 0xFFFF prints -1,
								// while u prints 65535.
								case 'd':
									nextPart = string.Format("{0}", (short)arg.Value);
									break;
								case 'x':
									nextPart = string.Format("{0:x}", arg.Value);
									break;
								default:
									// An unknown code is copied through as text, unpadded, and
									// consumes no argument.
									nextPart = "%" + code;
									fillCount = 0;
									alignment = TextAlignment.Left;
									paramUsed = false;
									break;
							}
							if (paramUsed)
							{
								curParam++;
							}

							// Examples: %05d with 42 gives 00042; %-4u with 7 gives 7 followed by
							// three spaces.
							if (alignment == TextAlignment.Left)
							{
								nextPart = nextPart.PadRight(Math.Max(fillCount, 0), fillChar);
							}
							else if (alignment == TextAlignment.Right)
							{
								nextPart = nextPart.PadLeft(Math.Max(fillCount, 0), fillChar);
							}
							else if (alignment == TextAlignment.Center)
							{
								// Centering puts the smaller half of the padding first: %=6d with
								// 42 gives two spaces, 42, two spaces; width 5 gives one space
								// before and two after.
								int fillAmount = Math.Max(fillCount - nextPart.Length, 0);
								int beginningAmount = fillAmount / 2;
								int endAmount = fillAmount - beginningAmount;
								nextPart = _StringFillHelper(string.Empty, beginningAmount, fillChar) + nextPart;
								nextPart = _StringFillHelper(nextPart, endAmount, fillChar);
							}
							s += nextPart;
						}
					}
				}

				if (appendLetter)
				{
					s += str[i];
					i++;
				}
			}

			interpreter.WriteString(destination, s);
			return destination;
		}

		/// <summary>
		/// A Null string draws nothing; colors default to the menu port's.
		/// </summary>
		void DrawStatus(List<Reg> args)
		{
			if (args[0] != Reg.Null)
			{
				string status = interpreter.ReadString(args[0]);
				short foreground = args.Count > 1 ? (short) args[1].GetImmediate() : (short)graphics.MenuPort.Foreground;
				short background = args.Count > 2 ? (short) args[2].GetImmediate() : (short)graphics.MenuPort.Background;

				graphics.DrawStatus(status, foreground, background);
			}
		}

		/// <summary>
		/// Derives an object's xStep and yStep from three signed arguments; yStep always ends
		/// negative. For 20, 0, 2: hUp 1, upTravelX 20, xStep truncates 20 * sqrt(2 / 40) to 4,
		/// yStep -4.
		/// </summary>
		void SetJump(List<Reg> args)
		{
			Accessor obj = new Accessor(args[0], classHelper);
			int vDOwn_Var = (Int16)args[1].GetImmediate();
			int vDOwn_Const = (Int16)args[2].GetImmediate();
			int hDOwn = (Int16)args[3].GetImmediate();

			bool isNegative = vDOwn_Var < 0;
			vDOwn_Var = Math.Abs(vDOwn_Var);

			int hUp = 1;
			if (vDOwn_Var != 0)
			{
				if (vDOwn_Var + vDOwn_Const < 0)
				{
					// With a negative sum, e.g. 20, -30, 2: hUp = 2 * 30 / 20 = 3, upTravelX 30,
					// xStep 3, yStep -9.
					hUp = 2 * Math.Abs(vDOwn_Const) / vDOwn_Var;
				}
				else
				{
					// Otherwise hUp = (1.5 * first - second) / first in integer steps, at least 1.
					hUp = (vDOwn_Var * 3 / 2 - vDOwn_Const) / vDOwn_Var;
					if (hUp < 1)
					{
						hUp = 1;
					}
				}
			}

			int upTravelX = hUp * vDOwn_Var + vDOwn_Const;
			int xStep = 0;
			if (upTravelX != 0 && vDOwn_Var != 0)
			{
				xStep = (int)(float)(vDOwn_Var * Math.Sqrt(hDOwn / (2.0 * upTravelX)));
			}

			if (isNegative)
			{
				xStep = -xStep;
			}

			int yStep;
			// A zero first argument with a negative second gives xStep 0, so yStep comes from
			// sqrt(third * 2 * |second|) + 1 instead.
			if (vDOwn_Const < 0 && xStep == 0)
			{
				yStep = (int)Math.Sqrt(hDOwn * Math.Abs(2.0 * vDOwn_Const)) + 1;
			}
			else
			{
				yStep = hUp * xStep;
			}

			yStep = -Math.Abs(yStep);

			obj.xStep = xStep;
			obj.yStep = yStep;
		}

		void SetDebug(List<Reg> args)
		{
			interpreter.IsPaused = true;
		}

		/// <summary>
		/// Screen type 4 selects control, 2 priority and 1 visual; three arguments test one point,
		/// five test a rectangle given as left, top, right, bottom.
		/// </summary>
		Reg OnControl(List<Reg> args)
		{
			UInt16 screenType = args[0].GetImmediate();
			Screen screen = null;
			bool isVisual = false;

			if (screenType == 4)
			{
				screen = graphics.ControlScreen;
			}
			else if (screenType == 2)
			{
				screen = graphics.PriScreen;
			}

			// Used only when control scheme is ctrlLegacy&ctrlBonus for VerbListener
			else if (screenType == 1)
			{
				isVisual = true;
				screen = graphics.VisualScreen;
			}
			else
			{
				throw new InvalidOperationException("Invalid screen passed to OnControl");
			}

			// Returns one bit for the pixel's value, e.g. value 5 gives 0x20, or 0 when the point
			// falls outside the picture after port offsetting.
			if (args.Count == 3)
			{
				int x = args[1].GetImmediate();
				int y = args[2].GetImmediate();
				graphics.Port.OffsetPoint(ref x, ref y);
				if (SCIHelper.SCIRect.Contains(x, y))
				{
					byte byteResult = screen.Get(x, y);
					byte colorToTest = byteResult;

					// Fix control detection for visual dither.
					if (isVisual && interpreter.Settings.UnditherTo256)
					{
						// With undithering, a visual byte holds two colors: pixels with odd (x ^
						// y) use the high nibble and the rest the low nibble.
						colorToTest = (byte)(((x ^ y) & 1) != 0 ? byteResult >> 4 & 0xf : byteResult & 0xf);
					}

					return Reg.MakeImmediate((UInt16) (1 << colorToTest));
				}

				return Reg.MakeImmediate(0);
			}
			else if (args.Count == 5)
			{
				return Reg.MakeImmediate(OnControlHelper(screen,
					(Int16) args[2].GetImmediate(),
					(Int16) args[1].GetImmediate(),
					(Int16) args[4].GetImmediate(),
					(Int16) args[3].GetImmediate(),
					isVisual));
			}
			else
			{
				throw new InvalidOperationException("Invalid number of args passed to OnControl: " + args.Count);
			}
		}

		/// <summary>
		/// ORs one bit per pixel value over the rectangle, right and bottom exclusive, after
		/// offsetting into the port and clamping to the picture; pixels of values 0 and 3 give
		/// 0x0009, and an empty area gives 0.
		/// </summary>
		ushort OnControlHelper(Screen screen, int top, int left, int bottom, int right, bool isVisual)
		{
			bool visualDither = interpreter.Settings.UnditherTo256;
			UInt16 result = 0;

			graphics.Port.OffsetRect(ref top, ref left, ref bottom, ref right);

			// Legacy
			top = Math.Max(0, top);
			left = Math.Max(0, left);
			bottom = Math.Min(SCIHelper.PicHeight, bottom);
			right = Math.Min(SCIHelper.PicWidth, right);
 
			for (int y = top; y < bottom; y++)
			{
				for (int x = left; x < right; x++)
				{
					// Fix control detection for visual dither.
					byte byteResult = screen.Get(x, y);
					byte colorToTest = byteResult;

					if (isVisual && visualDither)
					{
						colorToTest = (byte)(((x ^ y) & 1) != 0 ? byteResult >> 4 & 0xf : byteResult & 0xf);
					}

					result |= (UInt16) (1 << colorToTest);
				}
			}

			return result;
		}

		/// <summary>
		/// Copies string args[1] of text resource args[0] into the buffer at args[2] and returns
		/// that buffer.
		/// </summary>
		Reg GetFarText(List<Reg> args)
		{
			UInt16 scriptNumber = args[0].GetImmediate(interpreter);
			UInt16 textOffset = args[1].GetImmediate(interpreter);

			Text textResource = (Text)interpreter.LoadResource(ResourceType.Text, scriptNumber);
			Reg dest = args[2];
			interpreter.WriteString(dest, textResource.GetString(textOffset));
			return dest;
		}

		/// <summary>
		/// Writes the measured text rectangle into the rect at args[0]; the max width is 0 when
		/// args[3] is absent.
		/// </summary>
		void TextSize(List<Reg> args)
		{
			Reg textRectPointer = args[0];
			Reg textPointer = args[1];
			UInt16 fontNumber = args[2].GetImmediate();

			int maxWidth = args.Count > 3 ? (short)args[3].GetImmediate() : 0;
			SCIFont font = (SCIFont)interpreter.LoadResource(ResourceType.Font, fontNumber);

			Rectangle fontSize = font.TextSize(interpreter.ReadString(textPointer), maxWidth);
			context.WriteRect(textRectPointer, fontSize);
		}

		/// <summary>
		/// Missing arguments take defaults: one shake, direction 1, DefaultShakeFrequency and full
		/// magnitude.
		/// </summary>
		Reg ShakeScreen(List<Reg> args)
		{
			int numShakes = args.Count > 0 ? args[0].GetImmediate() : 1;
			UInt32 direction = args.Count > 1 ? args[1].GetImmediate() : 1u;
			UInt32 frequency = args.Count > 2 ? args[2].GetImmediate() : DefaultShakeFrequency;
			float magnitude = args.Count > 3 ? (UInt32) args[3].GetImmediate() : MaxDefaultMagnitude;

			// The magnitude reaches the interpreter as a fraction of MaxDefaultMagnitude, e.g. 5
			// becomes 0.5.
			float totalSeconds = interpreter.ShakeScreen(numShakes, direction, frequency, magnitude / MaxDefaultMagnitude);

			// Return the number of ticks remaining in the shake.
			return Reg.MakeImmediate((UInt16) (60 * totalSeconds));
		}

		Reg GetPort(List<Reg> args)
		{
			Port port = graphics.Port;
			return Reg.MakeImmediate(port.Handle);
		}

		/// <summary>
		/// Null selects the main port and immediate -1 the menu port; any other value is looked up
		/// as a port handle.
		/// </summary>
		void SetPort(List<Reg> args)
		{
			if (args[0] == Reg.Null)
			{
				graphics.Port = graphics.MainPort;
			}
			else if (args[0].Segment == SegmentIds.Immediate && args[0].GetSImmediate() == -1)
			{
				graphics.Port = graphics.MenuPort;
			}
			else
			{
				// An unknown handle sets no valid port instead of throwing.
				Port port = graphics.GetPortByHandle(args[0].GetImmediate());

				graphics.Port = port;
			}
		}

		/// <summary>
		/// Creates and draws a window and returns its handle; args are top, left, bottom, right,
		/// title, flags, then three more values passed to Window unchanged.
		/// </summary>
		Reg NewWindow(List<Reg> args)
		{
			/* Window Flags
					witTitle = $0001;			WLEFT                     = 0x02,  //< left-justify 
					witAdjustable = $0002;		WRIGHT                    = 0x04,  //< right-justify 
					witRightBtn = $0004;		WCENTER                   = 0x08,  //< center 
					witCloseBox = $0008;		TITLE                     = 0x10,  //< window has title text to show 
					witAutoCenter = $0010;		CLOSEBTN                  = 0x20,  //< close button 
					witDragBar = $0020;			DRAGBAR                   = 0x40,  //< dragging  
					witSingle = $0040;			NOFRAME                   = 0x80,  //< no window frame 
					witTransparent = $0080;		TRANSPARENT               = 0x0100,  //< transparent for drawing 
			*/
			sw.Reset();
			sw.Start();

			// Built as (left, top, right, bottom) and then turned into width and height: top 10,
			// left 20, bottom 60, right 120 gives x 20, y 10, width 100, height 50.
			Rectangle rectangle = new Rectangle(
				(Int16)args[1].GetImmediate(), (Int16)args[0].GetImmediate(),
				(Int16)args[3].GetImmediate(), (Int16)args[2].GetImmediate());
			rectangle.Width = rectangle.Width - rectangle.x;
			rectangle.Height = rectangle.Height - rectangle.y;

			// Legacy SCI added port.rect.topLeft to top/left but not bottom/right.
			graphics.WindowManagerPort.OffsetRect(ref rectangle);

			Rectangle clamp = graphics.WindowManagerPort.GlobalRect;
			// A window sticking out past the window-manager port is shifted back inside rather
			// than shrunk.
			if (rectangle.Right > clamp.Right)
			{
				rectangle.Offset(clamp.Right - rectangle.Right, 0);
			}

			if (rectangle.Bottom > clamp.Bottom)
			{
				rectangle.Offset(0, clamp.Bottom - rectangle.Bottom);
			}

			// A final clip to the picture, then negative origins are pinned to 0.
			if (rectangle.Bottom > SCIHelper.PicHeight)
			{
				rectangle.Bottom = SCIHelper.PicHeight;
			}
			if (rectangle.Right > SCIHelper.PicWidth)
			{
				rectangle.Right = SCIHelper.PicWidth;
			}
			if (rectangle.x < 0)
			{
				rectangle.x = 0;
			}
			if (rectangle.y < 0)
			{
				rectangle.y = 0;
			}

			string title = interpreter.ReadString(args[4]);
			WindowFlags flags = (WindowFlags)args[5].GetImmediate();
			Window window = new Window(
				rectangle,
				title,
				flags,
				args[6].GetImmediate(),
				args[7].GetImmediate(),
				args[8].GetImmediate());
			graphics.AddWindow(window, false);

			window.DrawBackground(graphics);

			sw.Stop();

			return Reg.MakeImmediate(window.Handle);
		}

		/// <summary>
		/// Reanimation is requested when only the handle is given or the second argument is Null.
		/// </summary>
		void DisposeWindow(List<Reg> args)
		{
			UInt16 number = args[0].GetImmediate();
			bool reanimateOption = (args.Count == 1 || args[1] == Reg.Null);

			// Dispose window can only dispose windows, not ports.
			Window window = graphics.GetPortByHandle(number) as Window;
			if (window != null)
			{
				graphics.RemoveWindow(window, reanimateOption, this);
			}
			else
			{
				Debug.Log("DisposeWindow: couldn't find window of id " + number + " or, it was a port.");
			}
		}

		#region draw

		/// <summary>
		/// Builds a cel draw command from a cast entry and records it; loop and cel are clamped on
		/// the command only, while a masker object's own loop and cel may be rewritten.
		/// </summary>
		public Rectangle _DrawCelWorker(AnimateEntry entry)
		{
			var celDraw = new DrawViewCommand();

			celDraw.Number = entry.view;

			celDraw.View = (View)interpreter.LoadResource(ResourceType.View, entry.view);
			celDraw.Loop = entry.loop;
			celDraw.Cel = entry.cel;
			celDraw.Rotation = entry.accessor.rotation_optional;
			celDraw.Priority = entry.priority;
			this.FixLoopCel(celDraw.View, ref celDraw.Loop, ref celDraw.Cel);

			Rectangle celBR = entry.celRect;
			celDraw.x = celBR.x;
			celDraw.y = celBR.y;
			celDraw.celRectF = entry.celRectF;

			celDraw.ChannelMask = entry.accessor.channelMask;
			celDraw.DisplacementControlMask = entry.accessor.isDisplacement_Optional;
			celDraw.AdjustExisting = entry.accessor.adjustExisting;
			celDraw.BlendInfo = entry.accessor.blendInfo_optional;
			celDraw.Scale = entry.accessor.scale_optional;
			celDraw.AltSignalBits = entry.accessor.altSignal_optional;
			Reg maskerIndex = entry.accessor.masker_optional;

			if (maskerIndex != Reg.Null)
			{
				Accessor masker = new Accessor(maskerIndex, this.classHelper);
				this.FixLoopCel(masker);

				celDraw.MaskView = (View)interpreter.LoadResource(ResourceType.View, masker.view);
				celDraw.MaskLoop = masker.loop;
				celDraw.MaskCel = masker.cel;
				celDraw.MaskX = masker.PosX;
				celDraw.MaskY = masker.PosY;
			}
			celDraw.Remap = entry.accessor.remap_optional;

			// Returns what is erased.
			return graphics.RecordDrawCel(celDraw, true);
		}

		#endregion

		#region Kernel functions

		/// <summary>
		/// Inverts the control's now-seen rectangle and shows that area at once.
		/// </summary>
		void HiliteControl(List<Reg> args)
		{
			Accessor obj = new Accessor(args[0], classHelper);
			var range = obj.nsRect;
			graphics.InvertRect(range);
			graphics.BitsShow(range, true);
		}

		/// <summary>
		/// Only edit-type controls react, and only when an event object is given.
		/// </summary>
		void EditControl(List<Reg> args)
		{
			if (args[0] != Reg.Null)
			{
				Accessor control = new Accessor(args[0], classHelper);
				if (control.ControlType == ControlType.Edit && 
					args[1] != Reg.Null)
				{
					Accessor eventView = new Accessor(args[1], classHelper);
					graphics.TextEditChange(control, eventView, interpreter.Vocabulary.WordTable, interpreter);
				}
			}
		}

		/// <summary>
		/// Treats the argument as signed: 0xFFFB gives 5.
		/// </summary>
		Reg Abs(List<Reg> args)
		{
			return Reg.MakeImmediate((UInt16) Math.Abs(
				(Int16) args[0].GetImmediate()));
		}

		/// <summary>
		/// Degrees to radians in single precision.
		/// </summary>
		float ToRadians(Int16 value)
		{
			return (float)Math.PI / 180f * value;
		}

		/// <summary>
		/// Returns sin(angle) * value truncated toward zero as a signed 16-bit result; CosMult does
		/// the same with cosine, so angle 0 and -7 give 0xFFF9 there.
		/// </summary>
		Reg SinMult(List<Reg> args)
		{
			Int16 angle = (Int16) args[0].GetImmediate();
			Int16 multIn = (Int16) args[1].GetImmediate();

			var result = (UInt16)(Int16) (Math.Sin(ToRadians(angle)) * multIn);
			return Reg.MakeImmediate(result);
		}

		Reg CosMult(List<Reg> args)
		{
			Int16 angle = (Int16)args[0].GetImmediate();
			Int16 multIn = (Int16)args[1].GetImmediate();
			var radians = ToRadians(angle);
			var cos = Math.Cos(radians);
			var result = (UInt16)(Int16)(cos * multIn);
			return Reg.MakeImmediate(result);
		}

		/// <summary>
		/// Divides by the sine; a zero sine or a quotient outside the signed 16-bit range overflows
		/// the checked cast and yields 0xFFFF.
		/// </summary>
		Reg SinDiv(List<Reg> args)
		{
			double angle = Math.Sin(ToRadians((Int16) args[0].GetImmediate()));
			Int16 multIn = (Int16) args[1].GetImmediate();

			try
			{
				return Reg.MakeImmediate((UInt16) checked((Int16) (multIn / angle)));
			}
			catch (OverflowException)
			{
				return Reg.MakeImmediate(0xffff);
			}
		}

		/// <summary>
		/// Same scheme with cosine; GetDistance also uses it to stretch dy.
		/// </summary>
		UInt16 CosDivHelper(UInt16 angle, UInt16 multIn)
		{
			double cosAngle = Math.Cos(ToRadians((Int16) angle));
			Int16 horizontalMultIn = (Int16) multIn;
			try
			{
				return (UInt16) checked((Int16) (horizontalMultIn / cosAngle));
			}
			catch (OverflowException)
			{
				return 0xffff;
			}
		}

		Reg CosDiv(List<Reg> args)
		{
			return Reg.MakeImmediate(CosDivHelper(
				args[0].GetImmediate(),
				args[1].GetImmediate()));
		}

		/// <summary>
		/// One argument returns Null; two pass the range to Mersenne.Next with the upper bound
		/// raised by one, so 1 and 6 become Next(1, 7).
		/// </summary>
		Reg Random(List<Reg> args)
		{
			if (args.Count == 1)
			{
				return Reg.Null;
			}

			if (args.Count > 1)
			{
				return Reg.MakeImmediate((ushort) mersenne.Next(
					(short) args[0].GetImmediate(), (short) (args[1].GetImmediate() + 1)));
			}

			return Reg.Null;
		}


		/// <summary>
		/// True when the selector names either a variable or a method of the object.
		/// </summary>
		Reg RespondsTo(List<Reg> args)
		{
			Reg obj = args[0];
			UInt16 selector = args[1].GetImmediate();

			string varName = null;
			if (classHelper.IsVariableSelector(obj, selector, out varName) != -1)
			{
				return Reg.True;
			}
			else
			{
				Reg pFunc;
				if (Reg.Null != classHelper.CheckCodeAddressForMethod(obj, selector, out pFunc))
				{
					return Reg.True;
				}
				return Reg.False;
			}
		}

		/// <summary>
		/// args are item id then option; an unknown item or an option not listed returns Null.
		/// </summary>
		Reg GetMenu(List<Reg> args)
		{
			Reg result = Reg.Null;
			if (args.Count > 1)
			{
				SetMenuOptions opt = (SetMenuOptions) args[1].GetImmediate();
				MenuItem item = MenuItemFromId(args[0].GetImmediate());
				if (item != null)
				{
					switch (opt)
					{
						case SetMenuOptions.Said:
							result = item.Said;
							break;

						case SetMenuOptions.ShortcutKey:
							result = Reg.MakeImmediate(item.Key);
							break;

						case SetMenuOptions.Enable:
							result = item.Enabled ? Reg.True : Reg.False;
							break;

						case SetMenuOptions.Text:
							result = item.TextPointer;
							break;

						case SetMenuOptions.Tag:
							result = item.Tag;
							break;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// With option 1 and a second argument, converts a priority to its y coordinate; otherwise
		/// the first argument is taken as a y and its priority is returned.
		/// </summary>
		Reg CoordPri(List<Reg> args)
		{
			UInt16 result = 0;

			if (args.Count > 0)
			{
				Int16 option = (Int16) args[0].GetImmediate();
				if (args.Count > 1 && option == 1)
				{
					Int16 newOption = (Int16) args[1].GetImmediate();
					
					result = (UInt16)(Int16)graphics.KernelPriorityToCoordinate(newOption);
				}
				else
				{
					result = graphics.PriorityFromYCoord(option);
				}
			}

			return Reg.MakeImmediate(result);
		}

		/// <summary>
		/// Square root truncated to an integer, treating the argument as unsigned: 17 gives 4.
		/// </summary>
		Reg Sqrt(List<Reg> args)
		{
			return Reg.MakeImmediate((UInt16)Mathf.Sqrt((float) args[0].GetImmediate()));
		}

		/// <summary>
		/// Returns the address of the string's terminator.
		/// </summary>
		Reg StrEnd(List<Reg> args)
		{
			string s = interpreter.ReadString(args[0]);
			return args[0] + s.Length;
		}

		/// <summary>
		/// Appends args[1] to the string at args[0] in place and returns args[0]; with one argument
		/// it returns Null and changes nothing.
		/// </summary>
		Reg StrCat(List<Reg> args)
		{
			Reg result = Reg.Null;
			if (args.Count > 1)
			{
				string target = interpreter.ReadString(args[0]);
				string source = interpreter.ReadString(args[1]);
				target += source;
				interpreter.WriteString(args[0], target);
				result = args[0];
			}
			return result;
		}

		

		/// <summary>
		/// Copies up to count characters and then a terminator; without a count, 10000 is used.
		/// </summary>
		Reg StrCpy(List<Reg> args)
		{
			Reg destination = args[0];
			Reg source = args[1];
			int count = 10000;
			if (args.Count > 2)
			{
				// A negative count copies that many bytes without stopping at a terminator.
				count = args[2].GetSImmediate();
			}

			if (count < 0)
			{
				for (int i = 0; i < -count; i++)
				{
					context.SetSingle(destination + i, (byte)context.GetSingle(source + i, true));
				}
			}
			else
			{
				// The byte at index count is always replaced by 0, so count 3 with "hello" leaves
				// "hel"; a zero copied earlier stops the loop.
				for (int i = 0; i <= count; i++)
				{
					context.SetSingle(destination + i, (byte)context.GetSingle(source + i, true));
					if (i == count)
					{
						context.SetSingle(destination + i, 0);
					}

					if (context.GetSingle(destination + i, true) == 0)
					{
						break;
					}
				}
			}

			return destination;
		}

		Reg StrLen(List<Reg> args)
		{
			return Reg.MakeImmediate((UInt16)interpreter.ReadString(args[0]).Length);
		}

		/// <summary>
		/// Culture-aware comparison; negative results wrap in the 16-bit cast.
		/// </summary>
		Reg StrCmp(List<Reg> args)
		{
			string left = interpreter.ReadString(args[0]);
			string right = interpreter.ReadString(args[1]);

			if (args.Count > 2)
			{
				int count = (Int16) args[2].GetImmediate();
				return Reg.MakeImmediate((ushort) String.Compare(left, 0, right, 0, count));
			}
			else
			{
				return Reg.MakeImmediate((ushort) String.Compare(left, right));
			}
		}

		/// <summary>
		/// Loop and cel are clamped before the width is read; CelHigh does the same for height.
		/// </summary>
		Reg CelWide(List<Reg> args)
		{
			UInt16 view = args[0].GetImmediate();
			View res = (View)interpreter.LoadResource(ResourceType.View, view);

			int loop = args[1].GetImmediate();
			int cel = args[2].GetImmediate();

			this.FixLoopCel(res, ref loop, ref cel);

			var celRes = res.Loops[loop].Cels[cel];
			return Reg.MakeImmediate(celRes.Width);
		}

		Reg CelHigh(List<Reg> args)
		{
			UInt16 view = args[0].GetImmediate();
			View res = (View)interpreter.LoadResource(ResourceType.View, view);

			int loop = args[1].GetImmediate();
			int cel = args[2].GetImmediate();
			this.FixLoopCel(res, ref loop, ref cel);
			var celRes = res.Loops[loop].Cels[cel];
			return Reg.MakeImmediate(celRes.Height);
		}

		/// <summary>
		/// Fails when no parse event is set or it is already claimed; a partial match returns True
		/// but leaves the event unclaimed, while a full match claims it.
		/// </summary>
		public Reg SaidHelper(Said said)
		{
			if (parseEventObj == Reg.Null)
			{
				return Reg.False;
			}

			var eventObj = new Accessor(parseEventObj, classHelper);
			if (eventObj.claimed != 0)
			{
				return Reg.False;
			}

			var match = interpreter.Vocabulary.Said(globalSaid);
			if (match == SaidMatch.None)
			{
				return Reg.False;
			}
			else if (match == SaidMatch.Full)
			{
				eventObj.claimed = 1;
			}
			return Reg.True;
		}

		Reg Said(List<Reg> args)
		{
			return _SaidInternal(args[0], 0, false);
		}

		/// <summary>
		/// Loads the said spec from script code into globalSaid and matches only if that succeeds.
		/// Said passes 0 without append; SaidRoot, SaidObject and SaidIndirect pass 0, 1 and 2 with
		/// appendNotDone set.
		/// </summary>
		Reg _SaidInternal(Reg saidBlock, int prependSeparatorCount, bool appendNotDone)
		{
			if (globalSaid.ApplyFromCode(context, saidBlock, prependSeparatorCount, appendNotDone))
			{
				return SaidHelper(globalSaid);
			}

			return Reg.False;
		}

		/// <summary>
		/// Clears per-game state before a restore or a new start; menus survive a restore.
		/// </summary>
		public void _ResetStateBeforeLoading(bool isRestore)
		{
			for (int i = 0; i < saveGameImages.Length; i++)
			{
				saveGameImages[i] = Reg.Null;
			}

			numberOfTimesGetTimeCalledThisCycle = 0;
			if (!isRestore)
			{
				menus.Clear();
				menuShowing = false;
			}
			parseEventObj = Reg.Null;
			interpreter.Vocabulary.Reset();
			soundPlayer.StopAllSounds();
			graphics.TransitionTime = 0.5f;

			// Clones are disposed before scripts are unloaded, since each clone holds a reference
			// on its source script.
			DisposeAllClones();

			interpreter.UnloadAllScripts();
		}
		#region save/load
		/// <summary>
		/// Record layout: x, y, width, height, flags and data length as 32-bit ints, then the
		/// bytes; LoadImageFromFile reads the same order, so the two must change together.
		/// </summary>
		void SaveImageToFile(SavePixels savePixels, UInt16 handle)
		{
			var stream = fileSystem.GetStream(handle);
			var bw = new BinaryWriter(stream);

			Rectangle screenRectangle = savePixels.PortAdjustedRect;

			bw.Write(screenRectangle.x);
			bw.Write(screenRectangle.y);
			bw.Write(screenRectangle.Width);
			bw.Write(screenRectangle.Height);
			bw.Write((int)savePixels.ScreenFlags);
			bw.Write(savePixels.Data.Length);
			bw.Write(savePixels.Data);
		}

		SavePixels LoadImageFromFile(UInt16 handle)
		{
			var stream = fileSystem.GetStream(handle);
			var br = new BinaryReader(stream);
			Rectangle rect = new Rectangle();
			rect.x = br.ReadInt32();
			rect.y = br.ReadInt32();
			rect.Width = br.ReadInt32();
			rect.Height = br.ReadInt32();
			DrawEnable screenFlags = (DrawEnable)br.ReadInt32();
			int dataSize = br.ReadInt32();
			byte[] data = br.ReadBytes(dataSize);
			return new SavePixels(rect, screenFlags, data);
		}

		private enum DeviceAction
		{
			GetDevice = 0,
			GetCurrentDevice = 1,
			PathsEqual = 2,
			IsFloppy = 3,
			Unknown = 4
		}

		/// <summary>
		/// A single argument of 1000 or more is taken as a buffer address and rewritten as
		/// sub-function 1 with that address, which modifies the shared argument list.
		/// </summary>
		Reg DeviceInfo(List<Reg> args)
		{
			if (args.Count == 1)
			{
				if (args[0].Value >= 1000)
				{
					args.Add(args[0]);
					args[0] = Reg.MakeImmediate(1);
				}
			}

			Reg result;

			switch ((DeviceAction)args[0].GetImmediate())
			{
				case DeviceAction.GetCurrentDevice:
					// This is just a directory path, but it's the only fallback we can use here.
					Reg dest = args[1];
					interpreter.WriteString(dest, storagePath);
					// Returns the address just past the written text.
					result = dest + storagePath.Length;
					break;

				case DeviceAction.GetDevice:
					// This is just a directory path, but it's the only fallback we can use here.
					Reg dest2 = args[2];
					interpreter.WriteString(dest2, storagePath);
					result = dest2 + storagePath.Length;
					break;

				case DeviceAction.PathsEqual:
					string first = interpreter.ReadString(args[1]);
					string second = interpreter.ReadString(args[2]);
					
					// Case-insensitive comparison of the two paths as strings.
					result = string.Compare(first, second, true) == 0 ? Reg.True : Reg.False;
					break;

				case DeviceAction.IsFloppy:
					result = Reg.False;
					break;

				case DeviceAction.Unknown:
					result = Reg.Null;
					break;

				default:
					Debug.Log("Unknown device info function");
					result = Reg.Null;
					break;
			}

			return result;
		}

		/// <summary>
		/// Scans every slot for an existing .save, reading its .desc line and reloading its .img
		/// thumbnail handle, then writes one description per slot MaxSaveGameFileNameLength bytes
		/// apart into dest and one slot word per entry into ptrs; any exception writes Null at dest
		/// and returns Null.
		/// </summary>
		private Reg GetSaveFilesWorker(string gameId, Reg dest, Reg ptrs, bool originalBehavior)
		{
			try
			{
				UInt16 count = 0;
				string[] descriptions = new string[MaxSaveGames];
				int[] slots = new int[MaxSaveGames];
				for (int i = 0; i < MaxSaveGames; i++)
				{
					string fileNameSave = _GetSaveGameName(i);
					if (fileSystem.DoesFileExist(fileNameSave))
					{
						string fileNameDescription = _GetSaveDescriptionName(i);
						// A description file that cannot be opened or has an empty first line
						// leaves the slot out of the listing, though its thumbnail is still
						// loaded.
						ushort handle = fileSystem.FOpen(fileNameDescription, SCIHelper.FileOpenFail);
						if (handle != 0)
						{
							string line;
							if (0 < fileSystem.FGets(out line, (UInt16) MaxSaveDescriptionLength, handle))
							{
								// The original layout packs found saves to the front with their
								// slot numbers; the new layout keeps each at its own slot index.
								// Saves in slots 2 and 5 fill entries 0 and 1 with slots 2 and 5
								// in the first, and entries 2 and 5 in the second.
								if (originalBehavior)
								{
									descriptions[count] = line;
									slots[count] = i;
								}
								else
								{
									descriptions[i] = line;
									slots[i] = i;
								}
								count++;
							}

							fileSystem.FClose(handle);
						}

						// The previous thumbnail handle for the slot is freed before a new one is
						// loaded.
						interpreter.FreeSavePixels(saveGameImages[i]);
						string fileNameImage = _GetSaveImageName(i);
						ushort handleImage = fileSystem.FOpen(fileNameImage, SCIHelper.FileOpenFail);
						if (handleImage != 0)
						{
							try
							{
								SavePixels image = LoadImageFromFile(handleImage);
								saveGameImages[i] = interpreter.AllocateSavePixels(image);
							}
							finally
							{
								fileSystem.FClose(handleImage);
							}
						}
					}
				}

				for (int i = 0; i < descriptions.Length; i++)
				{
					if (descriptions[i] != null)
					{
						interpreter.WriteString(dest, descriptions[i]);
						context.Set(ptrs, Reg.MakeImmediate((UInt16) slots[i]));
					}
					else
					{
						interpreter.WriteString(dest, string.Empty);
						// Empty entries get slot 0 in the original layout and 0xFFFF in the new
						// one.
						if (originalBehavior)
						{
							context.Set(ptrs, Reg.MakeImmediate(0));
						}
						else
						{
							context.Set(ptrs, Reg.MakeImmediate(UInt16.MaxValue));
						}
					}

					// ptrs advances one 2-byte word per entry.
					dest += MaxSaveGameFileNameLength;
					ptrs += 2;
				}

				return Reg.MakeImmediate(count);
			}
			catch (Exception)
			{
				// In case of an error, return null.
			}

			context.Set(dest, Reg.Null);
			return Reg.Null;
		}

		/// <summary>
		/// Lists saves in the original packed layout.
		/// </summary>
		private Reg GetSaveFiles(List<Reg> args)
		{
			string gameId = interpreter.ReadString(args[0]);

			Reg dest = args[1];
			Reg ptrs = args[2];

			return GetSaveFilesWorker(gameId, dest, ptrs, true);
		}

		/// <summary>
		/// Returns the byte at the offset and, given a third argument, stores its low byte there.
		/// </summary>
		Reg StrAt(List<Reg> args)
		{
			// The position is read as unsigned.
			UInt16 position = args[1].GetImmediate();
			UInt16 value = context.GetSingle(args[0] + position, true);

			if (args.Count > 2)
			{
				context.SetSingle(args[0] + position, (byte)args[2].GetImmediate());
			}

			return Reg.MakeImmediate(value);
		}

		/// <summary>
		/// Checks the host file system directly.
		/// </summary>
		Reg ValidPath(List<Reg> args)
		{
			string s = interpreter.ReadString(args[0]);
			Reg result = File.Exists(s) || Directory.Exists(s) ? Reg.True : Reg.False;

			return result;
		}

		/// <summary>
		/// Always reports enough space.
		/// </summary>
		Reg CheckFreeSpace(List<Reg> args)
		{
			return Reg.True;
		}

		string GetSaveGameFilename(string gameId, int slot)
		{
			return string.Format(@"{0:s}\{1:d3}.save", gameId, slot);
		}

		/// <summary>
		/// Slot numbers are zero-padded to three digits: slot 4 gives 004.save, and the .desc, .img
		/// and .qs names follow the same pattern.
		/// </summary>
		string _GetSaveGameName(int slot)
		{
			return string.Format("{0:d3}.save", slot);
		}
		string _GetSaveDescriptionName(int slot)
		{
			return string.Format("{0:d3}.desc", slot);
		}

		string _GetSaveImageName(int slot)
		{
			return string.Format("{0:d3}.img", slot);
		}

		string _GetQuickSaveNameFromSlot(int slot)
		{
			return string.Format("{0:d3}.qs", slot);
		}

		/// <summary>
		/// args[1] is the slot and args[2] the description; the .desc, .img and .qs files are
		/// written only after the interpreter has saved the main file.
		/// </summary>
		Reg SaveGame(List<Reg> args)
		{
			Reg result = Reg.False;
			int saveSlot = (args[1]).GetImmediate();
			string descriptionStack = interpreter.ReadString(args[2]);

			string saveGameName = _GetSaveGameName(saveSlot);
			UInt16 fileHandle = fileSystem.FOpen(saveGameName, SCIHelper.FileCreate, true);
			if (fileHandle != 0)
			{
				if (interpreter.SaveGame(fileSystem.GetStream(fileHandle)))
				{
					string fileNameDescription = _GetSaveDescriptionName(saveSlot);
					ushort handle = fileSystem.FOpen(fileNameDescription, SCIHelper.FileCreate);
					if (handle != 0)
					{
						fileSystem.FPuts(handle, descriptionStack);
						fileSystem.FClose(handle);
					}

					result = Reg.True;
					// The thumbnail comes from the last daSET_SAVE_IMAGE; without one no .img is
					// written.
					if (saveGameImage != null)
					{
						string fileNameImage = _GetSaveImageName(saveSlot);
						ushort handleImage = fileSystem.FOpen(fileNameImage, SCIHelper.FileCreate);
						if (handleImage != 0)
						{
							SaveImageToFile(saveGameImage, handleImage);
							fileSystem.FClose(handleImage);
						}
					}

					// The .qs copy is whatever the last SaveGameWriteBegin and SaveGameWrite calls
					// left in saveStream.
					if (saveStream != null)
					{
						string quickSaveName = _GetQuickSaveNameFromSlot(saveSlot);
						UInt16 quickSaveHandle = fileSystem.FOpen(quickSaveName, SCIHelper.FileCreate, true);
						if (quickSaveHandle != 0)
						{
							CopyStream(saveStream, fileSystem.GetStream(quickSaveHandle));
							fileSystem.FClose(quickSaveHandle);
						}
					}
				}
				fileSystem.FClose(fileHandle);
				UnityEngine.PlayerPrefs.SetInt(LastSavedThing, LastSaved_FullSave);
				UnityEngine.PlayerPrefs.SetInt(LastSavedSlot, saveSlot);
			}

			return result;
		}

		// Records whether the last save was a quick save or a full save.
		private const int LastSaved_QuickSave = 1;
		/// <summary>
		/// Stored under LastSavedThing; 0, the PlayerPrefs default used here, means nothing saved.
		/// </summary>
		private const int LastSaved_FullSave = 2;

		/// <summary>
		/// Opens slot args[1]'s .save only if it exists and lets the interpreter validate its
		/// contents.
		/// </summary>
		Reg CheckSaveGame(List<Reg> args)
		{
			bool result = false;
			int saveSlot = (args[1]).GetImmediate();
			string saveGameName = string.Format("{0:d3}.save", saveSlot);
			UInt16 fileHandle = 0;

			fileHandle = fileSystem.FOpen(saveGameName, SCIHelper.FileOpenFail, true);
			if (fileHandle != 0)
			{
				result = interpreter.CheckSaveGame(fileSystem.GetStream(fileHandle));
				fileSystem.FClose(fileHandle);
			}

			return result ? Reg.True : Reg.False;
		}

		/// <summary>
		/// A leading '$' selects hex; text that fails to parse gives 0, and results are cut to 16
		/// bits: "$1F" gives 31 and "-5" gives 0xFFFB.
		/// </summary>
		Reg ReadNumber(List<Reg> args)
		{
			string dataString = interpreter.ReadString(args[0]);

			int parsedInt = 0;
			var style = NumberStyles.Integer;
			if (dataString.Length > 0 && dataString[0] == '$')
			{
				style = NumberStyles.HexNumber;
				dataString = dataString.Substring(1);
			}

			int.TryParse(dataString, style, CultureInfo.InvariantCulture, out parsedInt);
			return Reg.MakeImmediate((UInt16) (Int16) parsedInt);
		}

		/// <summary>
		/// Draws every object in the list permanently into the picture, then marks the pic invalid.
		/// </summary>
		void AddToPic(List<Reg> args)
		{
			Reg listReg = args[0];
			if (listReg != Reg.Null)
			{
				SCILinkedList list = interpreter.GetListHeap(listReg).GetKernelObject(listReg, true);

				if (list != null)
				{
					for (LinkedListNode<NodeData> listNode = list.First ; listNode != null ; listNode = listNode.Next)
					{
						AddToPicHelper(new Accessor(listNode.Value.Value, classHelper));
					}

					picNotValid = 1;
				}
			}
		}

		/// <summary>
		/// Uses the object's stored now-seen rectangle when it has one, otherwise computes it.
		/// </summary>
		void AddToPicHelper(Accessor obj)
		{
			Rectangle rect;
			if (classHelper.HasVarSelector(obj.HeapPtr, "nsTop"))
			{
				rect = obj.nsRect;
			}
			else
			{
				Rect temp;
				rect = SetNowSeenHelper(new Accessor(obj.HeapPtr, classHelper), out temp);
			}

			// Unless the object ignores actors, the control layer under its priority band is set
			// to 15 before drawing.
			if ((obj.signal & SignalBits.IgnoreActor) == 0)
			{
				// Adjust priority band to not go over an actor.
				Rectangle eraseRect = ClipToPriorityBand(rect, obj);
				graphics.FillRect(eraseRect, DrawEnable.Control, 0, 0, 15);
			}

			View view = (View)interpreter.LoadResource(ResourceType.View, obj.view);

			var info = new DrawViewCommand();
			info.Scale = obj.scale_optional;
			info.Rotation = obj.rotation_optional;
			info.ChannelMask = 255;
			info.Number = obj.view;

			info.Cel = obj.cel;
			info.Loop = obj.loop;
			info.View = view;
			info.x = obj.PosX;
			info.y = obj.PosY;
			info.celRectF = new Rect();
			info.Priority = obj.priority;

			// Priority -1 means take it from the y position.
			if (info.Priority == -1)
				info.Priority = graphics.PriorityFromYCoord(info.y);

			info.Signal = obj.signal;

			graphics.RecordDrawCel(info, false);
		}

		/// <summary>
		/// Selects the active screen from the low three bits of args[0], invalidates the pic and
		/// shows the whole picture.
		/// </summary>
		void Show(List<Reg> args)
		{
			if (args.Count > 0)
			{
				graphics.ActiveScreen = (DrawEnable)(args[0].GetImmediate() & 0x7);
				picNotValid |= 1;
				graphics.BitsShowGlobal(SCIHelper.SCIRect, true);
			}
		}

		/// <summary>
		/// An out-of-range loop or cel falls back to 0 here, unlike the clamping used elsewhere;
		/// the rectangle RecordDrawCel returns is shown at once.
		/// </summary>
		void DrawCel(List<Reg> args)
		{
			var result = new DrawViewCommand();
			result.Scale = 100;
			result.ChannelMask = 0xff;

			result.Number = args[0].GetImmediate();
			View view = (View)interpreter.LoadResource(ResourceType.View, (ushort)result.Number);
			result.View = view;
			result.Loop = args[1].GetImmediate();
			if (result.Loop >= result.View.Loops.Count) result.Loop = 0;
			result.Cel = args[2].GetImmediate();
			if (result.Cel >= result.View.Loops[result.Loop].Cels.Count) result.Cel = 0;

			result.x = (Int16)args[3].GetImmediate();
			result.y = (Int16)args[4].GetImmediate();
			result.Priority = (Int16)args[5].GetImmediate();
			result.Signal = 0;
			var bitsToCopy =  graphics.RecordDrawCel(result);
			graphics.BitsShowGlobal(bitsToCopy, true);
		}

        /// <summary>
        /// Rewinds the input and copies all of it; the output is written from its current position.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            
            input.Position = 0;

            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
                output.Write(buffer, 0, bytesRead);
        }

		/// <summary>
		/// Starts a new quick-save buffer; SaveGameWrite calls then append, and SaveGameWriteCommit
		/// writes the buffer out.
		/// </summary>
		void SaveGameWriteBegin(List<Reg> args)
		{
			saveStream.SetLength(0);

			// The random sequence is part of the saved state.
			mersenne.Serialize(this.writerSaveStream);
		}

		void SaveGameWrite(List<Reg> args)
		{
			Reg objectAddress = args[0];

			// The count is in words.
			UInt16 sizeToMultiply = args.Count > 1 ? args[1].GetImmediate() : (UInt16)1;

			// Copies count words, so a count of 3 writes 6 bytes from the object's address.
			context.WriteToStream(objectAddress, (UInt16)(sizeToMultiply * 2), saveStream);
		}

		void SaveGameWriteCommit(List<Reg> args)
		{
			string tableName = interpreter.ReadString(args[0]);

			UInt16 handle = fileSystem.FOpen(tableName, SCIHelper.FileCreate, true);
			
			if (handle != 0)
			{
				CopyStream(saveStream, fileSystem.GetStream(handle));
				fileSystem.FClose(handle);
				// Marks the continue option as a quick save.
				UnityEngine.PlayerPrefs.SetInt(LastSavedThing, LastSaved_QuickSave);
			}
		}

		/// <summary>
		/// Loads the whole named file into loadStream and rewinds it, then reads the generator
		/// state first, matching the order SaveGameWriteBegin wrote; SaveGameRead calls must follow
		/// in the same order as the writes.
		/// </summary>
		Reg SaveGameOpen(List<Reg> args)
		{
			Reg result = Reg.Null;
			string tableName = interpreter.ReadString(args[0]);
			UInt16 handle = fileSystem.FOpen(tableName, SCIHelper.FileOpenFail, true);
			if (handle != 0)
			{
				loadStream.SetLength(0);
				CopyStream(fileSystem.GetStream(handle), loadStream);

				result = Reg.True;
				fileSystem.FClose(handle);
				loadStream.Position = 0;

				// Restore the random sequence so a reloaded game continues the same way.
				mersenne.Deserialize(this.readerLoadStream);
			}
			else
			{
				result = Reg.False;
			}

			return result;
		}

		void SaveGameRead(List<Reg> args)
		{
			Reg objectAddress = args[0];

			// The count is in words.
			UInt16 sizeToMultiply = args.Count > 1 ? args[1].GetImmediate() : (UInt16)1;

			context.ReadFromStream(objectAddress, (UInt16)(sizeToMultiply * 2), loadStream);
		}
		#endregion

		/// <summary>
		/// Sub-functions 1 allocate, 3 free, 5 read a word and 6 write a word; the heap for peek
		/// and poke is chosen by the address's segment, and an unknown segment or sub-function sets
		/// a fatal error.
		/// </summary>
		Reg Memory(List<Reg> args)
		{
			Reg result = Reg.Null;
			DynamicHeap memoryHeap = interpreter.GetMemoryHeap();

			Reg? invalidAccess = null;

			switch (args[0].GetImmediate())
			{
				// AlocateCritialHunk
				case memALLOC_CRIT:
					// Returns an address in the memory heap's segment at the allocated offset.
					result = new Reg(memoryHeap.SegmentId, memoryHeap.AllocateMemory(args[1].GetImmediate()));
					break;

				// DeallocateHunk
				case memFREE:
					memoryHeap.FreeMemory(args[1].Value, true);
					break;

				// PeekClam
				case memPEEK:

					HeapBase heap = interpreter.GetHeapBySegmentId(args[1].Segment);
					if (heap != null)
					{
						result = heap.ReadWord(args[1].Value);
					}
					else
					{
						invalidAccess = args[1];
					}
					break;

				// PokeClam
				case memPOKE:
					HeapBase heapToWriteOn = interpreter.GetHeapBySegmentId(args[1].Segment);
					if (heapToWriteOn != null)
					{
						heapToWriteOn.WriteWord(args[1].Value, args[2]);
					}
					else
					{
						invalidAccess = args[1];
					}
					break;

				default:
					interpreter.FatalError = string.Format("Invalid memory function: {0}", args[0].GetImmediate());
					break;
			}

			if (invalidAccess != null)
			{
				interpreter.FatalError = string.Format("Invalid memory location: {0}", invalidAccess.Value);
			}

			return result;
		}

		PathKernels pathKernels;

		/// <summary>
		/// Chooses by argument count: 3 tests a point against one polygon, 4 tests a point against
		/// a polygon list, and anything else computes a path from seven arguments.
		/// </summary>
		Reg AvoidPath(List<Reg> args)
		{
			Reg result = Reg.Null;
			if (args.Count == 3)
			{
				if (classHelper.IsValid(args[2]))
				{
					result = pathKernels.IsPointInPolygon(
						args[0].GetSImmediate(),
						args[1].GetSImmediate(),
						new Accessor(args[2], classHelper)) ? Reg.True : Reg.False;
				}
			}
			else if (args.Count == 4)
			{
				result = pathKernels.IsPointInAllowedArea2(
					args[0].GetSImmediate(),
					args[1].GetSImmediate(),
					interpreter.GetListHeap().GetKernelObject(args[2], true),
					args[3].GetImmediate()) ? Reg.True : Reg.False;
			}
			else
			{
				result = pathKernels.GetAvoidPath(
					args[0].GetSImmediate(),
					args[1].GetSImmediate(),
					args[2].GetSImmediate(),
					args[3].GetSImmediate(),
					interpreter.GetListHeap().GetKernelObject(args[4], true),
					args[5].GetImmediate(),
					args[6].GetImmediate());
			}


			return result;
		}

		Reg SaidRoot(List<Reg> args)
		{
			return _SaidInternal(args[0], 0, true);
		}

		Reg SaidObject(List<Reg> args)
		{
			return _SaidInternal(args[0], 1, true);
		}

		Reg SaidIndirect(List<Reg> args)
		{
			return _SaidInternal(args[0], 2, true);
		}

		/// <summary>
		/// Sub-function numbers for DoAvoider.
		/// </summary>
		const UInt16 daINIT_AUTOCOMPLETE = 0;
		const UInt16 daPARSE_FAIL = 1;
		const UInt16 daAUTOCOMPLETE_HOOKKEY = 2;
		const UInt16 daSafeScriptID = 3;
		const UInt16 daSET_REVERB = 4;
		const UInt16 daGETQUICKSAVE_NAME = 10;
		const UInt16 daGET_BITMAP_DIMENSIONS = 11;
		const UInt16 daSET_SAVE_IMAGE = 12;
		const UInt16 daGET_SAVE_IMAGES = 13;
		const UInt16 daGET_SAVE_FILES_NEW = 14;
		const UInt16 daFORMAT_DATE = 15;
		const UInt16 daSET_TRANSITION_TIME = 16;
		const UInt16 daSET_VIGNETTE = 17;
		const UInt16 daCGA_EMULATION = 18;
		const UInt16 daSET_DEBUG_ROOM = 19;
		const UInt16 daSET_MENU_COLORS = 20;
		const UInt16 daGET_CONTINUE_SAVE_TYPE = 21;
		const UInt16 daSETTING = 22;
		const UInt16 daIS_EXPANDED_TERP = 23;
		const UInt16 da3D = 26;


		/// <summary>
		/// Setting numbers for daSETTING.
		/// </summary>
		const UInt16 dasNEW_CONTROL_SCEHEME = 0;
		const UInt16 dasCRT = 1;
		/// <summary>
		/// Whether the newer control scheme is on; MapKeyToDir maps keys to directions only while
		/// it is false.
		/// </summary>
		public bool newControlsSettingCache = false;

		// 3d constants
		const UInt16 da3SET_VIEWPORT = 0;
		const UInt16 da3ENABLE = 1;
		const UInt16 da3ROTATE = 2;
		const UInt16 da3FORWARD = 3;
		const UInt16 da3UPDOWN = 4;
		const UInt16 da3RESET = 5;

		// memory constants
		const UInt16 memALLOC_CRIT = 1;
		const UInt16 memFREE = 3;
		const UInt16 memPEEK = 5;
		const UInt16 memPOKE = 6;

		// ColorMap
		const UInt16 dacmChannels = 0;
		const UInt16 dacmHueSatLum = 1;
		const UInt16 dacmExplicit = 2;

		/// <summary>
		/// Dispatcher for extra sub-functions numbered by the da constants; unknown numbers do
		/// nothing and return Null.
		/// </summary>
		Reg DoAvoider (List<Reg> args)
		{
			Reg result = Reg.Null;

			switch (args[0].GetImmediate())
			{
				case daSET_MENU_COLORS:
					graphics.MenuPort.Foreground = args[1].GetImmediate();
					graphics.MenuPort.Background = args[2].GetImmediate();
					break;

				case daIS_EXPANDED_TERP:
					// Writes True into the variable at args[1] rather than returning it.
					context.Set(args[1], Reg.True);
					break;

				case daINIT_AUTOCOMPLETE: // _daAUTOCOMPLETE_INIT
					Accessor entry = new Accessor(args[1], classHelper);
					UInt16 WholeAutocompletes = args[2].GetImmediate();
					graphics.ApplyAC(interpreter.ReadString(entry.text), entry, interpreter.Vocabulary.WordTable, interpreter, WholeAutocompletes);
					break;

				case daPARSE_FAIL:
					if (interpreter.GetDebugSettings().CollectParseAnalytics)
					{
						var realInput = interpreter.ReadString(args[1]);
						var promptInput = interpreter.Vocabulary.LastUserInput;
						var currentRoom = (int) interpreter.ExecutionContext.GetGlobal(CurrentRoomGlobalIndex).Value;
						interpreter.GetDebugSettings().ReportFailedInput(currentRoom, realInput, promptInput);
					}
					break;

				case daAUTOCOMPLETE_HOOKKEY: // _daAUTOCOMPLETE_HOOKKEY
					Accessor promptKernel = new Accessor(args[1], classHelper);
					Accessor key = new Accessor(args[2], classHelper);
					graphics.ACInterceptEvent(promptKernel, key, interpreter);
					break;

				case daSafeScriptID: //_daSafeScriptID
					// Same lookup as ScriptID, but a missing script or export returns Null instead
					// of failing.
					result = ScriptIDHelper(
						args[1].GetImmediate(), args.Count > 2 ? args[2].GetImmediate() : (ushort)0, false);
					break;

				case daSET_REVERB: // _daSET_REVERB
					soundPlayer.SetReverb(args[1].GetImmediate());
					break;

				case daGETQUICKSAVE_NAME: //daGETQUICKSAVE_NAME
					// Writes the quick-save file name for the slot into args[2] and returns True
					// only when that file exists.
					UInt16 quickSlot = args[1].GetImmediate();
					string qsName = _GetQuickSaveNameFromSlot(quickSlot);
					Reg namePointer = args[2];
					if (fileSystem.DoesFileExist(qsName))
					{
						interpreter.WriteString(namePointer, qsName);
						result = Reg.True;
					}
					else {
						result = Reg.False;
					}
					break;

				case daGET_BITMAP_DIMENSIONS: //daGET_BITMAP_DIMENSIONS
					Reg dImageIndex = args[1];
					Reg dWidth = args[2];
					Reg dHeight = args[3];
					// Writes the saved image's width and height into the variables at args[2] and
					// args[3].
					SavePixels dPixels = interpreter.GetSavePixels(dImageIndex);
					if (dPixels != null)
					{
						Rectangle dRect = dPixels.PortAdjustedRect;
						context.Set(dWidth, Reg.MakeImmediate((UInt16)dRect.Width));
						context.Set(dHeight, Reg.MakeImmediate((UInt16)dRect.Height));
					}
					break;

				case daSET_SAVE_IMAGE: //daSET_SAVE_IMAGE
					Reg sImageIndex = args[1];
					SavePixels sPixels = interpreter.GetSavePixels(sImageIndex);
					if (sPixels != null)
					{
						// The handle is freed, but the pixels are kept as saveGameImage for the
						// next SaveGame.
						interpreter.FreeSavePixels(sImageIndex);
						saveGameImage = sPixels;
					}
					break;

				case daGET_SAVE_IMAGES: //daGET_SAVE_IMAGES
					var nImages = args[1].GetImmediate();
					var imagePointers = args[2];
					// Copies at most MaxSaveGames handles, one word apart; they are current only
					// after a save listing has loaded them.
					for (int i = 0; i < Math.Min(nImages, saveGameImages.Length); ++i)
					{
						context.Set(imagePointers, saveGameImages[i]);
						imagePointers += 2; //size of Reg
					}
					break;

				case daGET_SAVE_FILES_NEW: //daGET_SAVE_FILES_NEW
					string gameId = interpreter.ReadString(args[1]);
					Reg ncDest = args[2];
					Reg ncPtrs = args[3];
					return GetSaveFilesWorker(gameId, ncDest, ncPtrs, false);

				case daFORMAT_DATE: //daFORMAT_DATE
					Reg destination = args[1];
					int outputLength = args[2].GetImmediate();
					DateTime dt = DateTime.Now;
					string dt_string = dt.ToShortDateString() + " " + dt.ToShortTimeString();
					// Cut to outputLength - 1 characters, leaving room for the terminator.
					if (dt_string.Length >= outputLength)
					{
						dt_string = dt_string.Substring(0, outputLength - 1);
					}
					interpreter.WriteString(destination, dt_string);
					break;

				case daSET_TRANSITION_TIME: // daSET_TRANSITION_TIME
					UInt16 newTransitionTime = args[1].GetImmediate();
					// 65535 restores the 0.5-second default; other values are ticks at 60 per
					// second, so 30 gives 0.5 seconds.
					if (newTransitionTime == 65535)
					{
						graphics.TransitionTime = 0.5f;
					}
					else
					{
						graphics.TransitionTime = newTransitionTime / 60.0f;
					}
					break;

				case daSET_VIGNETTE: // daSET_VIGNETTE
					// Off passes amount 0 with NoChange as the target state; on passes amount 1
					// with args[3]'s state, Hidden by default.
					bool state = args[1] != Reg.False;
					VignetteVisible targetState = args.Count > 3 ? (VignetteVisible)args[3].GetImmediate() : VignetteVisible.Hidden;
					interpreter.SetVignetteAmount(state ? 1.0f : 0f, args.Count > 2 ? args[2] != Reg.False : false, state ? targetState : VignetteVisible.NoChange);
					break;

				case daCGA_EMULATION: // daCGA_EMULATION
					nextCGAEmulation = args[1] != Reg.False;
					// Only the request is recorded here; the pic is invalidated as well.
					changeCGAEmulation = true;
					picNotValid = 1;
					break;

				case daSET_DEBUG_ROOM: // debug room number
					interpreter.GetDebugSettings().StartInRoom = true;
					interpreter.GetDebugSettings().RoomNumber = args[1].GetImmediate();
					break;

				case daGET_CONTINUE_SAVE_TYPE:
				{
					// Returns 2 when the remembered full save still validates, writing its slot to
					// args[4]; otherwise 1 when the quick-save file named by args[3] exists;
					// otherwise 0.
					int quickSaveResult = UnityEngine.PlayerPrefs.GetInt(LastSavedThing, 0);
					if (quickSaveResult == LastSaved_FullSave)
					{
						// Make sure the full save we remember is still there.
						int fullSlot = UnityEngine.PlayerPrefs.GetInt(LastSavedSlot, 0);
						var checkSaveGameArgs = new List<Reg>();
						checkSaveGameArgs.Add(args[1]); // stack pointer
						checkSaveGameArgs.Add(Reg.MakeImmediate((UInt16) fullSlot));
						checkSaveGameArgs.Add(args[2]); // game name
						Reg quickSlotPointer = args[4];
						Reg checkResult = CheckSaveGame(checkSaveGameArgs);

						if (checkResult == Reg.True)
						{
							context.Set(quickSlotPointer, Reg.MakeImmediate((UInt16) fullSlot));							
						}
						else
						{
							quickSaveResult = LastSaved_QuickSave;
						}
					}

					if (quickSaveResult == LastSaved_QuickSave)
					{
						string quickSlotName = interpreter.ReadString(args[3]);
						if (!fileSystem.DoesFileExist(quickSlotName))
						{
							quickSaveResult = 0;
						}
					}

					result = Reg.MakeImmediate((UInt16) quickSaveResult);
				}
				break;

				case daSETTING:
					switch (args[1].GetImmediate())
					{
						case dasNEW_CONTROL_SCEHEME:
						{
							// Each setting defaults to on and returns its stored value from before
							// any change; with args[2] the new value is stored, and either way the
							// live copy is updated.
							int isNewScheme = UnityEngine.PlayerPrefs.GetInt(SettingNewControls, 1);
							result = (isNewScheme != 0) ? Reg.True : Reg.False;
							if (args.Count > 2)
							{
								UnityEngine.PlayerPrefs.SetInt(SettingNewControls, args[2] == Reg.True ? 1 : 0);
								newControlsSettingCache = args[2] == Reg.True;
							}
							else
							{
								newControlsSettingCache = result == Reg.True;
							}
						}
						break;

						case dasCRT:
						{
							int isCrtOn = UnityEngine.PlayerPrefs.GetInt(SettingCRT, 1);
							result = isCrtOn != 0 ? Reg.True : Reg.False;
							if (args.Count > 2)
							{
								UnityEngine.PlayerPrefs.SetInt(SettingCRT, args[2] == Reg.True ? 1 : 0);
								interpreter.Settings.CRTEmulation = args[2] == Reg.True;
							}
							else
							{
								interpreter.Settings.CRTEmulation = result == Reg.True;
							}
						}
						break;
					}
					break;

				case da3D:
					Reg cmd3D = args[1];
					switch (cmd3D.GetImmediate())
					{
						case da3SET_VIEWPORT:
							// Viewport corners become fractions: x of the main port's width, y of
							// its global height after adding the client top; e.g. x 0 to 160 on a
							// 320-wide port spans 0 to 0.5.
							float left = (float)args[2].GetSImmediate() / (float)graphics.MainPort.Width;
							float top = (float)(args[3].GetSImmediate() + graphics.MainPort.GlobalClientRect.Top) / (float)graphics.MainPort.GlobalRect.Height;
							float right = (float)args[4].GetSImmediate() / (float)graphics.MainPort.Width;
							float bottom = (float)(args[5].GetSImmediate() + graphics.MainPort.GlobalClientRect.Top) / (float)graphics.MainPort.GlobalRect.Height;

							// Coordinates shouldn't be in weird orders
							if (left > right)
							{
								float temp = left;
								left = right;
								right = temp;
							}

							if (top > bottom)
							{
								float temp = top;
								top = bottom;
								bottom = temp;
							}

							// Clamp to valid viewport.
							left = Mathf.Clamp01(left);
							right = Mathf.Clamp01(right);
							top = Mathf.Clamp01(top);
							bottom = Mathf.Clamp01(bottom);

							// Ensure it doesn't have zero volume which breaks ray casting.
							float viewWidth = right - left;
							float viewHeight = bottom - top;
							// Each side is at least 0.05 after clamping.
							viewWidth = Math.Max(viewWidth, .05f);
							viewHeight = Math.Max(viewHeight, .05f);

							ViewPort3D = new Rect(left, top, viewWidth, viewHeight);
							break;

						case da3ENABLE:
							Enable3D = args[2] != Reg.False;
							break;

						case da3ROTATE:
							interpreter.ThreeDCamera.Rotate(args[2].GetSImmediate());
							break;

						case da3FORWARD:
							interpreter.ThreeDCamera.MoveForward();
							break;

						case da3UPDOWN:
							interpreter.ThreeDCamera.MoveUpDown(args[2].GetSImmediate());
							break;

						case da3RESET:
							interpreter.ThreeDCamera.ResetCamera();
							break;
					}
					break;

				default:
					break;
			}

			return result;
		}

		const UInt16 dGetIsDebug = 0;
		const UInt16 dBetweenRoomChecks = 1;
		const UInt16 dGetPicRenderTime = 2;
		const UInt16 dGetRecentMaxFrameTime = 3;
		const UInt16 dGetRecentAnimTime = 4;

		/// <summary>
		/// Debug queries; unknown ones return Null.
		/// </summary>
		Reg DebugInfo(List<Reg> args)
		{
			Reg result = Reg.Null;

			switch (args[0].GetImmediate())
			{
				case dGetIsDebug:
					context.Set(args[1], interpreter.GetDebugSettings().EnabledDebug ? Reg.True : Reg.False);
					break;

				case dBetweenRoomChecks:
					InBetweenRoomValidate(args);
					break;

				case dGetPicRenderTime:
					result = Reg.MakeImmediate((UInt16)Pic.GetLastRenderPicTime());
					break;

				case dGetRecentMaxFrameTime:
					result = Reg.MakeImmediate(0);
					break;

				case dGetRecentAnimTime:
					// Average time per alpha draw, in microseconds.
					long ticksPerDraw = GraphicsSystem.g_alphaDraws == 0 ? 0 : GraphicsSystem.g_alphaTicks / GraphicsSystem.g_alphaDraws;
					result = Reg.MakeImmediate((UInt16)(ticksPerDraw / 10));
					break;

				default:
					break;
			}

			return result;
		}

		/// <summary>
		/// Only with debug enabled: any memory-heap block whose address is not among the arguments
		/// is logged as leaked, and every remaining clone is logged.
		/// </summary>
		void InBetweenRoomValidate(List<Reg> argExceptions)
		{
			if (interpreter.GetDebugSettings().EnabledDebug)
			{
				DynamicHeap heap = interpreter.GetMemoryHeap();
				heap.EnumerateHeapBlocks((start, length) =>
				{
					if (!argExceptions.Contains(new Reg(heap.SegmentId, start)))
					{
						Debug.Log(string.Format("Leaked heap block at ${0:x4} of length {1}", start, length));
					}
				});


				TypedHeap<Object> cloneHeap = interpreter.GetCloneHeap();
				foreach (var clonePair in cloneHeap.EnumerateObjects())
				{
					Debug.Log(string.Format("Leaked object: {0}", interpreter.ReadString(clonePair.Value.GetName())));
				}
			}
		}


		#region Colormap

		/// <summary>
		/// HSV to HSL in place: L = (2 - s) * v / 2, and saturation is rescaled unless L is 0 or 1;
		/// s 1 and v 1 give L 0.5 with s 1.
		/// </summary>
		public static void hsv2hsl(ref float hue, ref float sat, ref float val)
		{
			float L = (2.0f - sat) * val / 2.0f;
			if (L != 0f)
			{
				if (L == 1.0f)
				{
					sat = 0.0f;
				}
				else if (L < 0.5)
				{
					sat = sat * val / (L * 2f);
				}
				else
				{
					sat = sat * val / (2.0f - L * 2f);
				}
			}
			val = L;
		}

		/// <summary>
		/// HSL back to HSV in place: a = s * min(l, 1 - l), v = l + a and s = 2a / v; s 1 and l 0.5
		/// give v 1 and s 1.
		/// </summary>
		public static void hsl2hsv(ref float hue, ref float sat, ref float light)
		{
			float a = sat * (light < 0.5f ? light : 1f - light);
			sat = (2.0f * a / (light + a)); /* saturation */
			light = (light + a); /* value */
		}

		/// <summary>
		/// Builds a 256-entry color remap table, stores it under the next index starting at 1 and
		/// returns that index; SetColorMap selects it and GetColorMap looks it up.
		/// </summary>
		Reg DefineColorMap(List<Reg> args)
		{
			Reg result = Reg.Null;
			byte[] map = new byte[256];
			UInt16 kind = args[0].GetImmediate();

			Color[] baseColor = PaletteHelper.g_egaColorsUnditheredGamma;

			float percentageRed = 0;
			float percentageGreen = 0;
			float percentageBlue = 0;
			// The explicit kind reads a table instead of channel percentages.
			if (kind != dacmExplicit)
			{
				percentageRed = args[1].GetSImmediate() / 255f;
				percentageGreen = args[2].GetSImmediate() / 255f;
				percentageBlue = args[3].GetSImmediate() / 255f;
			}

			Color offset = Color.black;

			// A negative channel percentage adds 1 to that channel after multiplying, so -255 maps
			// r to 1 - r.
			if (percentageRed < 0)
			{
				offset.r = 1f;
			}

			if (percentageGreen < 0)
			{
				offset.g = 1f;
			}

			if (percentageBlue < 0)
			{
				offset.b = 1f;
			}

			Color colorShift = new Color(percentageRed, percentageGreen, percentageBlue);


			switch (kind)
			{
				case dacmChannels:
					for (int i = 0; i < 256; i++)
					{
						Color colorToMap = baseColor[i];
						// Each base color is scaled per channel and mapped back to the nearest
						// base palette index.
						colorToMap = (colorToMap * colorShift) + offset;

						map[i] = PaletteHelper.FindNearestColorIndex(baseColor, colorToMap);
					}
					break;

				case dacmExplicit:
					Reg mapAddress = args[1];
					for (int i = 0; i < 256; i++)
					{
						// Reads 256 words from the script array, keeping the low byte of each.
						UInt16 mapValue = context.Get(mapAddress + i * 2).GetImmediate();
						map[i] = (byte)mapValue;
					}
					break;

				case dacmHueSatLum:
					float percentageHue = args[4].GetSImmediate() / 255f;
					float percentageSat = args[5].GetSImmediate() / 255f;
					float percentageLight = args[6].GetSImmediate() / 255f;
					for (int i = 0; i < 256; i++)
					{
						float h, s, l;
						UnityEngine.Color.RGBToHSV(baseColor[i], out h, out s, out l);
						hsv2hsl(ref h, ref s, ref l);

						// Hue wraps into 0 to 1 while saturation and lightness clamp; adding 1
						// before the modulo keeps a negative sum positive for shifts down to -1.
						h += percentageHue; ++h; h %= 1f;
						s += percentageSat; s = Mathf.Clamp01(s);
						l += percentageLight; l = Mathf.Clamp01(l);
						hsl2hsv(ref h, ref s, ref l);

						Color colorToMap = Color.HSVToRGB(h, s, l);
						colorToMap = (colorToMap * colorShift) + offset;

						map[i] = PaletteHelper.FindNearestColorIndex(baseColor, colorToMap);

						// The stored entry comes from QuickLookup; the nearest-color search is
						// compared with it only to tally agreement in the static counters.
						map[i] = PaletteHelper.QuickLookup(colorToMap);
						byte actualIndex = PaletteHelper.FindNearestColorIndex(baseColor, colorToMap);
						if (actualIndex != map[i])
						{
							g_mismatches++;
						}
						else 
						{
							g_noMisMatch++;
						}
					}

					break;

				default:
					throw new InvalidOperationException("Unknown DefineColorMap");
			}

			colorMaps[nextColorMapIndex] = map;
			result = Reg.MakeImmediate(nextColorMapIndex);
			nextColorMapIndex++;

			return result;
		}

		static int g_mismatches;
		static int g_noMisMatch;

		#endregion

		Reg QueryJoystick(List<Reg> args)
		{
			ushort joyState = interpreter.GetDirectionFromController();

			return Reg.MakeImmediate(joyState);
		}

		Reg QueryDoubleSpeed(List<Reg> args)
		{
			return Input.GetButton("DoubleSpeed") ? Reg.True : Reg.False;
		}

		void QueryResolution(List<Reg> args)
		{
			context.Set(args[0], Reg.MakeImmediate((UInt16)SCIHelper.PicWidth));
			context.Set(args[1], Reg.MakeImmediate((UInt16)SCIHelper.PicHeight));
		}

		void PostProcess(List<Reg> args)
		{
			graphics.KernelPostProcess(args);
		}

		Reg IsKindOf(List<Reg> args)
		{
			Object targetObject = interpreter.GetObject(args[0]);
			Object checkedObect = interpreter.GetObject(args[1]);

			return IsKindOfHelper(targetObject, checkedObect) ? Reg.True : Reg.False;
		}

		/// <summary>
		/// Walks the superclass chain from self until a species matches pObj's or the chain ends.
		/// </summary>
		bool IsKindOfHelper(Object self, Object pObj)
		{
			if (self.GetSpeciesAddress() != pObj.GetSpeciesAddress())
			{
				var superClassAddress = self.GetSuperClassAddress();
				if (classHelper.IsValid(superClassAddress))
				{
					return IsKindOfHelper(interpreter.GetObject(superClassAddress), pObj);
				}

				return false;
			}

			return true;
		}

		/// <summary>
		/// 0 or no argument selects the standard remap.
		/// </summary>
		void SetColorMap(List<Reg> args)
		{
			if (args.Count < 1 || args[0].GetImmediate() == 0)
			{
				graphics.Port.ColorMap = 0;
			}
			else
			{
				UInt16 colorMap = args[0].GetImmediate();
				graphics.Port.ColorMap = (byte)colorMap;
			}
		}

		/// <summary>
		/// Remap tables keyed by the index DefineColorMap returned; index 0 is never stored because
		/// it stands for the standard remap.
		/// </summary>
		Dictionary<UInt16, byte[]> colorMaps = new Dictionary<ushort, byte[]>();
		UInt16 nextColorMapIndex = 1;
		public byte[] GetColorMap(byte index)
		{
			if (index == 0)
			{
				return Port.StandardRemap;
			}
			else
			{
				return colorMaps[index];
			}
		}

		/// <summary>
		/// Debug kernels accepted as no-ops.
		/// </summary>
		void InspectObj(List<Reg> args)
		{
		}

		void ShowSends(List<Reg> args)
		{
		}

		void ShowObjs(List<Reg> args)
		{
		}

		void ShowFree(List<Reg> args)
		{
		}

		void StackUsage(List<Reg> args)
		{
		}

		void Profiler(List<Reg> args)
		{
		}

		#endregion

		/// <summary>
		/// Normalized viewport for 3D mode, set by da3SET_VIEWPORT; Enable3D is set by da3ENABLE.
		/// </summary>
		public Rect ViewPort3D = new Rect(0f, 0f, 1f, 1f);
		public bool Enable3D;
	}
}
