/*
 * Holds the interpreter's running state: the accumulator and previous value, the global variable
 * table, a fixed array of call frames, and stacks of send frames and pending operation state
 * frames. Each call frame holds its own instruction pointer, stack pointer, variable tables and
 * current object. Most properties read or write the current frame, and PushStackFrame starts a new
 * frame as a copy of the caller's. Get and Set look up the heap from the address segment and check
 * memory breakpoints. The Stack* methods and temp and parameter access go straight to the stack
 * FixedHeap. A bad variable index sets interpreter.FatalError, except that reads in non-strict
 * mode only log, and every failed read returns Reg.Invalid.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Jalsanix
{
    /// <summary>
    /// A multi-step operation that can span several interpreter steps.
    /// ContinueAndPopCurrentStateFrameIfDone calls Continue until it returns Done, then calls
    /// Uninitialize and returns the frame to its pool.
    /// </summary>
    abstract class OperationStateFrame : PooledObject
    {
        public abstract StepResult Continue();
        public abstract void Uninitialize();
    }

    class ExecutionContext
    {
        FixedHeap stackHeap;
        Interpreter interpreter;
        const int MaxStackFrames = 100;
        int currentStackFrame = 0;
        /// <summary>
        /// Slots 0 to MaxStackFrames. The extra slot holds the frame pushed when the limit is
        /// reached.
        /// </summary>
        StackFrame[] stackFrames = new StackFrame[MaxStackFrames + 1];
        Stack<ushort> sendFrames = new Stack<ushort>();
        Stack<OperationStateFrame> operationStateFrames = new Stack<OperationStateFrame>();

        public Reg Acc;
        public Reg Prev;

        public Reg VarGlobal;
        public ushort MaxGlobal;

        public Reg StackBase;

        public ExecutionContext(Interpreter interpreter)
        {
            this.interpreter = interpreter;
            // The heap registered for the stack segment must already exist and be a FixedHeap, or
            // this cast throws.
            stackHeap = (FixedHeap)interpreter.GetHeapBySegmentId(SegmentIds.Stack);
        }

        /// <summary>
        /// Copies word by word through Get and Set, at byte offsets i * 2, so memory breakpoints
        /// fire for each word written. The copy runs from low addresses to high.
        /// </summary>
        public void MemCpy(Reg dest, Reg src, ushort wordCount)
        {
            for (ushort i = 0; i < wordCount; ++i)
            {
                Set(dest + i * 2, Get(src + i * 2));
            }
        }

        /// <summary>
        /// Also caches the ScriptHeap for the pointer's segment. The InstructionPtr setter does not
        /// update that cache, so a move to another segment must go through this method.
        /// </summary>
        public void SetInstructionPtr(Reg ptr)
        {
            stackFrames[currentStackFrame].InstructionPtr = ptr;
            stackFrames[currentStackFrame].ScriptHeap = (ScriptHeap)interpreter.GetHeapBySegmentId(ptr.Segment);
        }

        public ScriptHeap GetCurrentInstructionHeap()
        {
            return stackFrames[currentStackFrame].ScriptHeap;
        }

        public Reg InstructionPtr
        {
            get
            {
                return stackFrames[currentStackFrame].InstructionPtr;
            }
            set
            {
                stackFrames[currentStackFrame].InstructionPtr = value;
            }
        }

        public Reg StackPtr
        {
            get
            {
                return stackFrames[currentStackFrame].StackPtr;
            }
            set
            {
                stackFrames[currentStackFrame].StackPtr = value;
                // Throws once the pointer reaches StackTop. Push, Pushi, Push1 and Push0 add to
                // the frame's field directly, so they skip this check.
                if (stackFrames[currentStackFrame].StackPtr.Value >= interpreter.StackTop.Value)
                {
                    throw new InvalidOperationException("Stack overflow");
                }
            }
        }

        public Reg VarLocal
        {
            get
            {
                return stackFrames[currentStackFrame].VarLocal;
            }
            set
            {
                stackFrames[currentStackFrame].VarLocal = value;
            }
        }

        public ushort MaxLocal
        {
            get { return stackFrames[currentStackFrame].MaxLocal; }
            set { stackFrames[currentStackFrame].MaxLocal = value; }
        }

        public Reg VarTemp
        {
            get
            {
                return stackFrames[currentStackFrame].VarTemp;
            }
            set
            {
                stackFrames[currentStackFrame].VarTemp = value;
            }
        }

        public ushort MaxTemp
        {
            get { return stackFrames[currentStackFrame].MaxTemp; }
            set { stackFrames[currentStackFrame].MaxTemp = value; }
        }

        public Reg VarParam
        {
            get
            {
                return stackFrames[currentStackFrame].VarParam;
            }
            set
            {
                stackFrames[currentStackFrame].VarParam = value;
            }
        }

        public ushort MaxParam
        {
            get { return stackFrames[currentStackFrame].MaxParam; }
            set { stackFrames[currentStackFrame].MaxParam = value; }
        }

        public Reg CurrentObject
        {
            get
            {
                return stackFrames[currentStackFrame].CurrentObject;
            }
            set
            {
                stackFrames[currentStackFrame].CurrentObject = value;
            }
        }

        public ushort RestModifier
        {
            get { return stackFrames[currentStackFrame].RestModifier; }
            set { stackFrames[currentStackFrame].RestModifier = value; }
        }

        public bool IsSendDirect
        {
            get { return stackFrames[currentStackFrame].IsSendDirect; }
            set { stackFrames[currentStackFrame].IsSendDirect = value; }
        }

        public DebugInfo DebugInfo
        {
            get
            {
                return stackFrames[currentStackFrame].DebugInfo;
            }
            set
            {
                stackFrames[currentStackFrame].DebugInfo = value;
            }
        }

        /// <summary>
        /// The index of the current frame, 0 when only the base frame exists; StackDepth is this
        /// plus one.
        /// </summary>
        public int StackFrameCount
        {
            get
            {
                return currentStackFrame;
            }
        }

        /// <summary>
        /// Yields the current frame first and the base frame last.
        /// </summary>
        internal IEnumerable<StackFrame> StackFrames()
        {
            for (int i = currentStackFrame; i >= 0; i--)
            {
                yield return stackFrames[i];
            }
        }

        /// <summary>
        /// Index 0 is the current frame and 1 its caller; an index below the base frame returns a
        /// default StackFrame.
        /// </summary>
        internal StackFrame GetFrameAtIndex(int index)
        {
            int loc = currentStackFrame - index;
            if (loc >= 0)
            {
                return stackFrames[currentStackFrame - index];
            }
            else
            {
                return default(StackFrame);
            }
        }

        /// <summary>
        /// Drops every frame and starts again with an empty base frame.
        /// </summary>
        public void ResetStack()
        {
            currentStackFrame = 0;
            stackFrames[currentStackFrame] = new StackFrame();
        }

        public Reg GetLocal(ushort index)
        {
            if (VarLocal != Reg.Null && index < MaxLocal)
            {
                // Locals are words, so local 3 lies 6 bytes after VarLocal.
                return Get(VarLocal + (ushort)(index * 2));
            }
            string message = string.Format("Trying to get local variable {0}, but there are only {1}.", index, MaxLocal);
            if (interpreter.Settings.Strict)
            {
                interpreter.FatalError = message;
            }
            else
            {
                UnityEngine.Debug.Log(message);
            }
            return Reg.Invalid;
        }

        public void SetLocal(ushort index, Reg value)
        {
            if (VarLocal != Reg.Null && index < MaxLocal)
            {
                Set(VarLocal + (ushort)(index * 2), value);
            }
            else
            {
                interpreter.FatalError = string.Format("Invalid local var index: {0}", index);
            }
        }

        public Reg GetTemp(ushort index)
        {
            // Unlike locals and globals, there is no null check on VarTemp, and access goes
            // straight to the stack heap.
            if (index < MaxTemp)
            {
                return stackHeap.StaticReadWord((ushort)(VarTemp.Value + index * 2));
            }
            string message = string.Format("Trying to get temp variable {0}, but there are only {1}.", index, MaxTemp);
            if (interpreter.Settings.Strict)
            {
                interpreter.FatalError = message;
            }
            else
            {
                UnityEngine.Debug.Log(message);
            }
            return Reg.Invalid;
        }

        public void SetTemp(ushort index, Reg value)
        {
            if (index < MaxTemp)
            {
                stackHeap.StaticWriteWord((ushort)(VarTemp.Value + index * 2), value);
            }
            else
            {
                interpreter.FatalError = string.Format("Invalid temp var index: {0}", index);
            }
        }

        public Reg GetParam(ushort index)
        {
            if (index < MaxParam)
            {
                return stackHeap.StaticReadWord((ushort)(stackFrames[currentStackFrame].VarParam.Value + index * 2));
            }
            string message = string.Format("Trying to get parameter {0}, but there are only {1}.", index, MaxParam);
            if (interpreter.Settings.Strict)
            {
                interpreter.FatalError = message;
            }
            else
            {
                UnityEngine.Debug.Log(message);
            }
            return Reg.Invalid;
        }

        public void SetParam(ushort index, Reg value)
        {
            // Setting requires a non-null VarParam, while GetParam checks only the index.
            if (VarParam != Reg.Null && index < MaxParam)
            {
                StackSet(VarParam + (ushort)(index * 2), value);
            }
            else
            {
                interpreter.FatalError = string.Format("Trying to set parameter {0}, but there are only {1}.", index, MaxParam);
            }
        }

        public Reg GetGlobal(ushort index)
        {
            if (VarGlobal != Reg.Null && index < MaxGlobal)
            {
                return Get(VarGlobal + (ushort)(index * 2));
            }
            string message = string.Format("Trying to get global {0}, but there are only {1}.", index, MaxGlobal);
            if (interpreter.Settings.Strict)
            {
                interpreter.FatalError = message;
            }
            else
            {
                UnityEngine.Debug.Log(message);
            }
            return Reg.Invalid;
        }

        public void SetGlobal(ushort index, Reg value)
        {
            if (VarGlobal != Reg.Null && index < MaxGlobal)
            {
                Set(VarGlobal + (ushort)(index * 2), value);
            }
            else
            {
                interpreter.FatalError = string.Format("Invalid global var index: {0}. Max global is {1}", index, MaxGlobal);
            }
        }

        public int StackDepth
        {
            get
            {
                return currentStackFrame + 1;
            }
        }

        public void PushStackFrame(bool isSend)
        {
            ++currentStackFrame;
            // The array has room for the frame past the limit, so the call that overflows still
            // has a frame to finish in; the pause stops the code before it runs.
            stackFrames[currentStackFrame] = stackFrames[currentStackFrame - 1];
            // At the limit the copy is still made, but the interpreter is paused with a fatal
            // error and IsSendDirect keeps the caller's value.
            if (currentStackFrame >= MaxStackFrames)
            {
                interpreter.FatalError = "Stack overflow detected.";
                interpreter.IsPaused = true;
                return;
            }
            IsSendDirect = isSend;
        }

        public void PopStackFrame()
        {
            // There is no lower bound check, and the popped slot keeps its values until the next
            // push overwrites it.
            --currentStackFrame;
        }

        
        public Stack<ushort> SendFrames
        {
            get
            {
                return sendFrames;
            }
        }

        public OperationStateFrame CurrentStateFrame
        {
            get
            {
                // Null when no operation is pending.
                return operationStateFrames.Count == 0 ? null : operationStateFrames.Peek();
            }
        }

        public void PushStateFrame(OperationStateFrame frame)
        {
            operationStateFrames.Push(frame);
        }

        /// <summary>
        /// Each frame is returned to its pool without Uninitialize being called.
        /// </summary>
        public void ClearAllStateFrames()
        {
            while (operationStateFrames.Count > 0)
            {
                operationStateFrames.Peek().Return();
                operationStateFrames.Pop();
            }
        }

        public StepResult ContinueAndPopCurrentStateFrameIfDone()
        {
            // At least one state frame must be pushed, because Stack<T>.Peek throws on an empty
            // stack.
            StepResult result = operationStateFrames.Peek().Continue();
            if (result == StepResult.Done)
            {
                operationStateFrames.Peek().Uninitialize();
                operationStateFrames.Peek().Return();
                operationStateFrames.Pop();
            }
            return result;
        }

        public void PushSendFrame()
        {
            sendFrames.Push(0); //0 is the smallest value in the C sense, but the largest number in terms of vars
        }

        /// <summary>
        /// For a send-direct frame, the top send frame keeps the largest link seen so far, and that
        /// value is returned: with 3 on top and link 5, the top becomes 5 and 5 is returned.
        /// Otherwise link is returned unchanged. A send frame must have been pushed first.
        /// </summary>
        public ushort UpdateSendFrameLink(ushort link)
        {
            if (IsSendDirect)
            {
                ushort top = sendFrames.Pop();
                top = Math.Max(top, link);
                sendFrames.Push(top);
                return top;
            }
            return link;
        }

        public ushort GetCurrentSendFrameMaxTempVarIndices()
        {
            return sendFrames.Peek();
        }

        public void PopSendFrame()
        {
            sendFrames.Pop();
        }

        public Reg Pop()
        {
            // Moves the pointer down through the checked StackPtr setter before reading the word
            // it now points at.
            StackPtr -= 2;
            return stackHeap.StaticReadWord(StackPtr.Value);
        }

        public Reg PeekStack()
        {
            // Reads the top word without moving the stack pointer.
            Reg address = StackPtr - 2;
            return interpreter.GetHeapBySegmentId(SegmentIds.Stack).ReadWord(address.Value);
        }

        public void Push(Reg value)
        {
            // Writes at the current pointer and then advances it by one word.
            stackHeap.StaticWriteWord(StackPtr.Value, value);
            stackFrames[currentStackFrame].StackPtr.Value += 2;
        }

        public void AdjustInstructionPtr(ushort offset)
        {
            // Ushort addition wraps past 0xFFFF, so a backward jump can be given as its two's
            // complement.
            stackFrames[currentStackFrame].InstructionPtr.Value += offset;
        }

        public void DecrementParam(ushort paramIndex)
        {
            // Decrements the parameter's value in place; its segment is kept.
            stackHeap.StaticDecrement((ushort)(stackFrames[currentStackFrame].VarParam.Value + 2 * paramIndex));
        }

        public void Pushi(ushort value)
        {
            // Stored as an immediate number.
            stackHeap.StaticWriteImmediateQuick(StackPtr.Value, value);
            stackFrames[currentStackFrame].StackPtr.Value += 2;
        }

        public void Push1()
        {
            stackHeap.StaticWriteImmediateQuick(StackPtr.Value, 1);
            stackFrames[currentStackFrame].StackPtr.Value += 2;
        }

        public void Push0()
        {
            stackHeap.StaticWriteImmediateQuick(StackPtr.Value, 0);
            stackFrames[currentStackFrame].StackPtr.Value += 2;
        }

        public void Set(Reg index, Reg value)
        {
            // A failing heap write is turned into a fatal error instead of propagating. The
            // breakpoint check below runs even then.
            try
            {
                interpreter.GetHeapBySegmentId(index.GetSegment()).WriteWord(index.Value, value);
            }
            catch (Exception e)
            {
                interpreter.FatalError = e.Message;
            }
            // A memory breakpoint matches on the exact address; with the Value flag it also needs
            // the written value to match. When several match, the last one checked sets
            // BreakpointHit.
            foreach (var breakpoint in interpreter.Breakpoints)
            {
                if (breakpoint.Active && (breakpoint.Type & BreakpointType.Memory) != 0 && index == breakpoint.Address)
                {
                    if ((breakpoint.Type & BreakpointType.Value) == 0 || value == breakpoint.Value)
                    {
                        interpreter.BreakpointHit = interpreter.Breakpoints.IndexOf(breakpoint);
                    }
                }
            }
        }

        /// <summary>
        /// Uses only the offset of index, and skips both error capture and breakpoints.
        /// </summary>
        public void StackSet(Reg index, Reg value)
        {
            stackHeap.StaticWriteWord(index.Value, value);
        }

        public Reg Get(Reg index)
        {
            // Unlike Set, an exception from the heap is not caught here.
            return interpreter.GetHeapBySegmentId(index.GetSegment()).ReadWord(index.Value);
        }

        public Reg StackGet(Reg index)
        {
            return stackHeap.StaticReadWord(index.Value);
        }

        public byte GetByte(Reg index)
        {
            return interpreter.GetHeapBySegmentId(index.GetSegment()).ReadByte(index.Value);
        }

        public Reg Increment(Reg index, short increment)
        {
            Reg current = Get(index);
            // Wraps, so adding -1 to 0 gives 0xFFFF; the segment is kept.
            unchecked { current.Value = (ushort)(current.Value + increment); }
            Set(index, current);
            return current;
        }

        public Reg StackIncrement(Reg index, short increment)
        {
            Reg current = StackGet(index);
            unchecked { current.Value = (ushort)(current.Value + increment); }
            StackSet(index, current);
            return current;
        }

        public ushort GetSingle(Reg index, bool unsigned)
        {
            byte b = interpreter.GetHeapBySegmentId(index.GetSegment()).ReadByte(index.Value);
            // Sign-extends when signed: byte 0xFF gives 0xFFFF, or 255 when unsigned.
            return unsigned ? b : (ushort)(sbyte)b;
        }

        public void SetSingle(Reg index, byte value)
        {
            interpreter.GetHeapBySegmentId(index.GetSegment()).WriteByte(index.Value, value);
        }

        /// <summary>
        /// Writes four words: top, left, bottom and right. For x=10, y=20, width 30 and height 40,
        /// it writes 20, 10, 60 and 40.
        /// </summary>
        public void WriteRect(Reg index, Rectangle rect)
        {
            Set(index, Reg.MakeImmediate((ushort)rect.y));
            Set(index + 2, Reg.MakeImmediate((ushort)rect.x));
            Set(index + 4, Reg.MakeImmediate((ushort)(rect.Height + rect.y)));
            Set(index + 6, Reg.MakeImmediate((ushort)(rect.Width + rect.x)));
        }

        public void WriteToStream(Reg address, ushort byteCount, MemoryStream saveStream)
        {
            var heap = interpreter.GetHeapBySegmentId(address.GetSegment());
            for (ushort i = 0; i < byteCount; ++i)
            {
                saveStream.WriteByte(heap.ReadByte((ushort)(address.Value + i)));
            }
        }

        /// <summary>
        /// At the end of the stream ReadByte returns -1, which the byte cast turns into 0xFF.
        /// </summary>
        public void ReadFromStream(Reg address, ushort byteCount, MemoryStream loadStream)
        {
            var heap = interpreter.GetHeapBySegmentId(address.GetSegment());
            for (ushort i = 0; i < byteCount; ++i)
            {
                heap.WriteByte((ushort)(address.Value + i), (byte)loadStream.ReadByte());
            }
        }
    }
}
