/*
 * Holds interpreter instructions that act on the current routine's frame. Two of them increment a
 * temp or param in place and push the new value. Yield saves the instruction pointer, rest
 * modifier, params and temps into a heap block kept in the current object's delegate state.
 * Restore reads that block back in the same order to rebuild the frame, and changes nothing until
 * a yield has stored a block.
 */
using System;

namespace Jalsanix
{
    [Name("+sti")]
    class Isti : Instruction1U
    {
        public override StepResult Do(byte opcode, UInt16 operand1)
        {
            // The operand is read as signed and added to the accumulator to pick the temp; with
            // Acc 3 and operand 0xFFFF the index is 3 - 1 = 2.
            Reg index = context.Acc + (Int16)operand1;
            Reg value = context.GetTemp(index.GetImmediate());
            ++value;
            context.SetTemp(index.GetImmediate(), value);
            // The value pushed is the one after the increment.
            context.Push(value);
            return StepResult.Done;
        }

        public override byte Opcode
        {
            get { return 0xdc; }
        }
    }
    [Name("+spi")]
    class Ispi : Instruction1U
    {

        public override StepResult Do(byte opcode, UInt16 operand1)
        {
            // Same signed indexing as +sti but on params, and the incremented param is pushed.
            Reg index = context.Acc + (Int16)operand1;
            Reg value = context.GetParam(index.GetImmediate());
            ++value;
            context.SetParam(index.GetImmediate(), value);
            context.Push(value);
            return StepResult.Done;
        }

        public override byte Opcode
        {
            get { return 0xde; }
        }
    }
    [Name("yield")]
    class YieldInstruction : Instruction
    {
        public override StepResult Do(byte opcode)
        {
            Accessor a = new Accessor(context.CurrentObject, this.classHelper);
            Reg memBase = a.delegateState;
            // The block of an earlier yield was sized for that routine, which may have had fewer
            // params or temps than this one, so it is given back and a block sized anew.
            if (memBase.Segment == SegmentIds.Memory)
            {
                interpreter.GetMemoryHeap().FreeMemory(memBase.Value, false);
                memBase = Reg.Null;
            }
            // A delegate state that is neither a memory-segment address nor Null is kept and
            // written over as it is.
            if (memBase == Reg.Null)
            {
                // Block is sized from this yield's counts: four header words plus every param
                // and temp, two bytes each. With 3 params and 5 temps this is 8 + 6 + 10 = 24
                // bytes.
                int memSize = 0;
                memSize += context.MaxParam * 2;
                memSize += context.MaxTemp * 2;
                memSize += 4 * 2;
                DynamicHeap heap = interpreter.GetMemoryHeap();
                memBase = new Reg(heap.SegmentId, heap.AllocateMemory((UInt16)memSize));
                a.delegateState = memBase;
            }

            // Layout from here: instruction pointer, rest modifier, param count, params, temp
            // count, temps, each two bytes; restore reads it in this order.
            context.Set(memBase, context.InstructionPtr);
            memBase += 2;

            context.Set(memBase, Reg.MakeImmediate(context.RestModifier));
            memBase += 2;

            context.Set(memBase, Reg.MakeImmediate(context.MaxParam));
            memBase += 2;

            context.MemCpy(memBase, context.VarParam, context.MaxParam);
            memBase += context.MaxParam * 2;

            context.Set(memBase, Reg.MakeImmediate(context.MaxTemp));
            memBase += 2;

            context.MemCpy(memBase, context.VarTemp, context.MaxTemp);
            memBase += context.MaxTemp * 2;
            // The accumulator is cleared after the frame is saved.
            context.Acc = Reg.Null;
            return StepResult.Done;
        }

        public override byte Opcode
        {
            get { return 0x4c; }
        }
        public override bool ShouldExit { get { return true; } }
    }
    [Name("restore")]
    class Irestore : Instruction
    {
        public override StepResult Do(byte opcode)
        {
            ExecutionContext c = interpreter.ExecutionContext;
            Accessor a = new Accessor(c.CurrentObject, this.classHelper);
            Reg memBase = a.delegateState;
            // yield has been called before
            if (memBase != Reg.Null)
            {
                c.SetInstructionPtr(c.Get(memBase));
                memBase += 2;

                c.RestModifier = c.Get(memBase).GetImmediate();
                memBase += 2;

                c.MaxParam = c.Get(memBase).GetImmediate();
                memBase += 2;

                c.MemCpy(c.VarParam, memBase, c.MaxParam);
                memBase += c.MaxParam * 2;

                c.MaxTemp = c.Get(memBase).GetImmediate();
                memBase += 2;

                // Temps are placed right after the params and the stack pointer right after the
                // temps, so the frame is rebuilt as one contiguous run from VarParam.
                c.VarTemp = c.VarParam + c.MaxParam * 2;
                c.MemCpy(c.VarTemp, memBase, c.MaxTemp);
                memBase += c.MaxTemp * 2;

                c.StackPtr = c.VarTemp + c.MaxTemp * 2;
            }
            return StepResult.Done;
        }

        public override byte Opcode
        {
            get { return 0x4e; }
        }
    }
}
