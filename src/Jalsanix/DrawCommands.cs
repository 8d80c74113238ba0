/*
 * Plain data records for interpreter state. A debug record names the kind of call and its target.
 * A stack frame holds the instruction pointer, the local, temp and parameter segments with their
 * sizes, the current object and the stack pointer. Flag sets cover actor signals, event modifiers
 * and event types, alongside an input event record and performance counter selectors with their
 * display settings.
 */
using System;

namespace Jalsanix
{
    // Debug draw structures.
    internal struct DebugInfo
    {
        public DebugInfoType Type;
        public int MethodSelector;
        public Reg CodeObject;
        public int KernelCall;
        public int ProcedureScript;
        public int ProcedureIndex;
        public Reg ProcedureOffset;
        public Reg FunctionAddress;
    }

    internal struct StackFrame
    {
        public Reg InstructionPtr; // Address in code heap of start of opcode next to be executed
        public ScriptHeap ScriptHeap;
        public Reg VarLocal; // local variable segment
        public ushort MaxLocal;
        public Reg VarTemp; // temp variable segment
        public ushort MaxTemp;
        public Reg VarParam; // pointer to the function parameter variables (on stack)
        public ushort MaxParam;
        public Reg CurrentObject; // instance-offset
        public Reg StackPtr;
        public ushort RestModifier; // &rest modifier
        public bool IsSendDirect;

        /// <summary>
        /// DebugInfo is a struct held by value, so copying a frame copies its debug record as well.
        /// </summary>
        public DebugInfo DebugInfo;
    }

    [Flags]
    internal enum SignalBits : ushort
    {
        StopUpdate = 0x0001,
        Updated = 0x0002,
        NoUpdate = 0x0004,
        Hidden = 0x0008,
        FixedPri = 0x0010,
        AlwaysUpdate = 0x0020,
        ForceUpdate = 0x0040,
        Remove = 0x0080,
        Frozen = 0x0100,
        IsExtra = 0x0200,
        HitObstacle = 0x0400,
        ActorDoesntTurn = 0x0800,
        NoCycler = 0x1000,
        IgnoreHorizon = 0x2000,
        IgnoreActor = 0x4000,

        DisposeMe = 0x8000,
        /// <summary>
        /// FixedLoop and DelayedUpdate reuse the bits of ActorDoesntTurn and Remove, so a stored
        /// value cannot tell an alias from its original, and testing either name also matches the
        /// other.
        /// </summary>
        FixedLoop = ActorDoesntTurn,
        DelayedUpdate = Remove,
    }

    [Flags]
    internal enum EventModifiers
    {
        None = 0x0000,
        RightShift = 0x0001,
        LeftShift = 0x0002,
        Shift = RightShift | LeftShift,
        Ctrl = 0x0004,
        Alt = 0x0008,

        ScrollLockActive = 0x0010,
        NumLockActive = 0x0020,
        CapsLockActive = 0x0040,
        InsertActive = 0x0080,

        /// <summary>
        /// MouseLeft is zero, so a mask test against it always passes; MouseRight equals RightShift
        /// | LeftShift and so shares its bits with Shift.
        /// </summary>
        MouseLeft = 0x0000,
        MouseRight = 0x0003,

        /// <summary>
        /// Keeps the low eight bits, which cover every modifier bit defined above.
        /// </summary>
        Mask = 0x00ff
    }

    [Flags]
    internal enum EventType
    {
        Null = 0x0000,
        MouseButton = 0x0001,
        MouseButtonRelease = 0x0002,
        Keyboard = 0x0004,
        Movement = 0x0040,
        Said = 0x0080,
        /// <summary>
        /// Peek is the top bit of the 16-bit range, so All includes it along with every other type.
        /// </summary>
        Peek = 0x8000,
        All = 0xffff
    }

    internal struct Event
    {
        public EventType Type;
        public EventModifiers Modifiers; // state of Shifts, Alts and Ctrls
        public int x; // mouse position
        public int y;
        public ushort Message; // Said message
    }

    public enum PerfCounter
    {
        Update,
        DrawPic,
        InstructionCount,
    }
}

/// <summary>
/// Declared outside the namespace, so it names PerfCounter by its qualified name.
/// </summary>
internal struct PerfCounterInfo
{
    public Jalsanix.PerfCounter Counter;
    public bool ShowMs;
    public byte Color;
    public string FormatString;
}
