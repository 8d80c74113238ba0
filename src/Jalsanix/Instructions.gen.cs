/*
 * Defines one class per bytecode opcode of a stack-based interpreter. Each class reports its
 * opcode byte through Opcode, may narrow an operand to one byte in OverrideOperandSize, and does
 * its work in a Do overload that takes one parameter per decoded operand. Do reads and writes the
 * shared context: the accumulator (Acc), the value stack (Push and Pop), the global, local, temp
 * and param variable areas, and the current object's properties through classHelper. The send and
 * call forms return whatever the inherited DoSend or DoCall yields; every other Do returns
 * StepResult.Done. Only ReturnInstruction sets ShouldExit.
 */
using System;

namespace Jalsanix {

    /// <summary>
    /// Call with three operands: script, index and parameter byte count. All three are handed to
    /// the inherited DoCall, and its StepResult is returned unchanged rather than being replaced
    /// with Done.
    /// </summary>
    internal class calle : Instruction3 {

        public calle() { }

        /// <summary>
        /// Narrows only the third operand, the parameter byte count, so it is read from a single
        /// byte; the widths of the first two operands are left as the base class sets them.
        /// </summary>
        protected override void OverrideOperandSize() {
            operand3Size = 0x01; // 1
        }

        public override bool Unsigned { get { return true; } }

        /// <summary>
        /// The opcode argument is not used here; the three decoded operands keep their order when
        /// passed to DoCall.
        /// </summary>
        public override StepResult Do(byte opcode, ushort script, ushort index, ushort paramByteCount) {
            return DoCall(script, index, paramByteCount);
        }

        /// <summary>
        /// Opcode is the byte this class answers for. The Do overload each class overrides has one
        /// parameter per operand of its base: none for Instruction, one for Instruction1 and
        /// Instruction1U, two for Instruction2 and three for Instruction3.
        /// </summary>
        public override byte Opcode { get { return 0x46; } }

    }

    /// <summary>
    /// Sends a message to whatever the accumulator holds; the only operand is the parameter byte
    /// count, narrowed to one byte.
    /// </summary>
    [Name("send")]
    internal class SendInstruction : Instruction1 {

        public SendInstruction() { }

        protected override void OverrideOperandSize() {
            operand1Size = 0x01; // 1
        }

        /// <summary>
        /// Acc is read once into accValue and passed to DoSend both as the receiver and as the last
        /// argument, so both roles see the same value even if DoSend changes Acc.
        /// </summary>
        public override StepResult Do(byte opcode, ushort paramByteCount) {
            Reg accValue = context.Acc;
            return DoSend(interpreter,
                          accValue,
                          paramByteCount,
                          accValue);
        }

        public override byte Opcode { get { return 0x4A; } }

    }

    /// <summary>
    /// Does nothing in Do and returns Done; ShouldExit returning true is the only thing that sets
    /// this opcode apart from a no-op.
    /// </summary>
    internal class ReturnInstruction : Instruction {

        public ReturnInstruction() { }

        public override StepResult Do(byte opcode) {
            return StepResult.Done; // do not do anything
        }

        public override bool ShouldExit { get { return true; } }

        public override byte Opcode { get { return 0x48; } }

    }

    /// <summary>
    /// Looks up the class whose number is the operand and leaves its address in the accumulator;
    /// the stack is not touched.
    /// </summary>
    [Name("class")]
    internal class classInstruction : Instruction1 {

        public classInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.Acc = interpreter.FindClassAddress(operand1);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x50; } }

    }

    /// <summary>
    /// Same shape as the accumulator send, but the receiver is context.CurrentObject. It is
    /// captured once and passed as both receiver and last argument to DoSend.
    /// </summary>
    [Name("self")]
    internal class SendToSelfInstruction : Instruction1 {

        public SendToSelfInstruction() { }

        protected override void OverrideOperandSize() {
            operand1Size = 0x01; // 1
        }

        /// <summary>
        /// The single operand is the parameter byte count, read from one byte because of
        /// OverrideOperandSize above.
        /// </summary>
        public override StepResult Do(byte opcode, ushort paramByteCount) {
            Reg accValue = context.CurrentObject;
            return DoSend(interpreter,
                          accValue,
                          paramByteCount,
                          accValue);
        }

        public override byte Opcode { get { return 0x54; } }

    }

    /// <summary>
    /// Sends through the code of a named class while keeping the current object. The receiver
    /// passed to DoSend is the address found for classNumber, but the last argument is
    /// context.CurrentObject, so the send runs against the current object rather than a class
    /// instance.
    /// </summary>
    [Name("super")]
    internal class superSend : Instruction2 {

        public superSend() { }

        protected override void OverrideOperandSize() {
            // Only the second operand, the parameter byte count, is narrowed to one byte;
            // classNumber keeps the base width.
            operand2Size = 0x01; // 1
        }

        public override StepResult Do(byte opcode, ushort classNumber, ushort paramByteCount) {
            if (!classHelper.IsSuperClassOf(context.CurrentObject, classNumber)) {
            }
            return DoSend(interpreter,
                          interpreter.FindClassAddress(classNumber),
                          paramByteCount,
                          context.CurrentObject);
        }

        public override byte Opcode { get { return 0x56; } }

    }

    /// <summary>
    /// Pushes a run of the current call's parameters onto the stack and records how many were
    /// pushed in RestModifier.
    /// </summary>
    [Name("&rest")]
    internal class RestInstruction : Instruction1 {

        public RestInstruction() { }

        public override StepResult Do(byte opcode, ushort paramIndex) {
            // Param 0's value is the upper bound of the loop. For example, with param 0 equal to 3
            // and paramIndex 2, params 2 and 3 are pushed and RestModifier becomes 2.
            ushort paramZeroValue = context.GetParam(0).Value;
            ushort count = 0;
            // The bound is inclusive (<=). If paramIndex is greater than param 0's value, nothing
            // is pushed and RestModifier is set to 0.
            for (ushort paramNum = paramIndex; paramNum <= paramZeroValue; ++paramNum) {
                context.Push(context.GetParam(paramNum));
                ++count;
            }
            context.RestModifier = count;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x58; } }

    }

    /// <summary>
    /// Leaves in the accumulator the address of a variable slot. Bits 1 and 2 of type choose the
    /// area, and bit 4 optionally adds the accumulator as an element index.
    /// </summary>
    internal class LoadAddressInstruction : Instruction2 {

        public LoadAddressInstruction() { }

        public override StepResult Do(byte opcode, ushort type, ushort index) {
            Reg value = Reg.Null;
            // Masking with 0x06 and shifting right once gives 0 to 3, so one of the four cases
            // always runs and value never stays Reg.Null. For example, type 0x14 gives 0x04 >> 1 =
            // 2, the temp case.
            switch ((type & 0x06) >> 1) {
                case 0x00: // global
                    // Each case checks index against that area's maximum before building the
                    // address and throws InvalidOperationException when index is at or past it.
                    // Slots are two address units apart, hence index * 2.
                    if (index >= context.MaxGlobal) {
                        throw new InvalidOperationException("index out of range for global var");
                    }
                    value = context.VarGlobal + index * 2;
                    break;
                case 0x01: // local
                    if (index >= context.MaxLocal) {
                        throw new InvalidOperationException("index out of range for local var");
                    }
                    value = context.VarLocal + index * 2;
                    break;
                case 0x02: // temp
                    if (index >= context.MaxTemp) {
                        throw new InvalidOperationException("index out of range for temp var");
                    }
                    value = context.VarTemp + index * 2;
                    break;
                case 0x03: // param
                    if (index >= context.MaxParam) {
                        throw new InvalidOperationException("index out of range for param");
                    }
                    value = context.VarParam + index * 2;
                    break;
            }

            // When bit 0x10 is set, the old accumulator is doubled and added as a further slot
            // offset. For example, temp index 1 with Acc 3 gives VarTemp + 2 + 6, the address of
            // temp slot 4. The range check above covers only index.
            if ((type & 0x10) != 0x00) // add accumulator to base
                value += context.Acc * 2;

            context.Acc = value;

            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x5A; } }

    }

    /// <summary>
    /// Copies the current object into the accumulator; compare pushSelf, which pushes it instead.
    /// </summary>
    internal class selfID : Instruction {

        public selfID() { }

        public override StepResult Do(byte opcode) {
            context.Acc = context.CurrentObject;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x5C; } }

    }

    /// <summary>
    /// Pushes context.Prev onto the stack; the accumulator is left as it is.
    /// </summary>
    internal class pprev : Instruction {

        public pprev() { }

        public override StepResult Do(byte opcode) {
            context.Push(context.Prev);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x60; } }

    }

    /// <summary>
    /// The operand is a byte offset into the current object's properties. Halving it gives the
    /// property index passed to GetVariable, for example offset 6 gives property 3; an odd offset
    /// such as 7 also gives 3 under integer division.
    /// </summary>
    internal class PropToAccInstruction : Instruction1 {

        public PropToAccInstruction() { }

        public override StepResult Do(byte opcode, ushort byteOffset) {
            context.Acc = classHelper.GetVariable(context.CurrentObject, byteOffset / 2);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x62; } }

    }

    /// <summary>
    /// Stores the accumulator into the current object's property at byteOffset / 2; the accumulator
    /// keeps its value.
    /// </summary>
    internal class aTop : Instruction1 {

        public aTop() { }

        public override StepResult Do(byte opcode, ushort byteOffset) {
            classHelper.SetVariable(context.CurrentObject, byteOffset / 2, context.Acc);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x64; } }

    }

    /// <summary>
    /// Pushes the current object's property at byteOffset / 2 onto the stack, leaving the
    /// accumulator unchanged.
    /// </summary>
    internal class PropToStackInstruction : Instruction1 {

        public PropToStackInstruction() { }

        public override StepResult Do(byte opcode, ushort byteOffset) {
            context.Push(classHelper.GetVariable(context.CurrentObject, byteOffset / 2));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x66; } }

    }

    /// <summary>
    /// Pops the top of the stack and writes it to the current object's property at byteOffset / 2,
    /// so the stack shrinks by one.
    /// </summary>
    internal class sTop : Instruction1 {

        public sTop() { }

        public override StepResult Do(byte opcode, ushort byteOffset) {
            classHelper.SetVariable(context.CurrentObject, byteOffset / 2, context.Pop());
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x68; } }

    }

    /// <summary>
    /// Read-modify-write on a property: the value is read, incremented, written back, and the same
    /// new value is copied to the accumulator. The write-back must happen before the copy so the
    /// object and Acc agree.
    /// </summary>
    internal class IncPropToAccInstruction : Instruction1 {

        public IncPropToAccInstruction() { }

        public override StepResult Do(byte opcode, ushort byteOffset) {
            Reg value = classHelper.GetVariable(context.CurrentObject, byteOffset / 2);
            ++value;
            classHelper.SetVariable(context.CurrentObject, byteOffset / 2, value);
            context.Acc = value;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x6A; } }

    }

    /// <summary>
    /// Mirror of the increment-to-accumulator form, with --value; Acc receives the decremented
    /// value that was written back.
    /// </summary>
    internal class DecPropToAccInstruction : Instruction1 {

        public DecPropToAccInstruction() { }

        public override StepResult Do(byte opcode, ushort byteOffset) {
            Reg value = classHelper.GetVariable(context.CurrentObject, byteOffset / 2);
            --value;
            classHelper.SetVariable(context.CurrentObject, byteOffset / 2, value);
            context.Acc = value;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x6C; } }

    }

    /// <summary>
    /// Like IncPropToAccInstruction, but the incremented value is pushed and the accumulator is not
    /// changed.
    /// </summary>
    internal class IncPropToStackInstruction : Instruction1 {

        public IncPropToStackInstruction() { }

        public override StepResult Do(byte opcode, ushort byteOffset) {
            Reg value = classHelper.GetVariable(context.CurrentObject, byteOffset / 2);
            ++value;
            classHelper.SetVariable(context.CurrentObject, byteOffset / 2, value);
            context.Push(value);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x6E; } }

    }

    /// <summary>
    /// Decrements the property, writes it back, then pushes the new value; the accumulator is not
    /// changed.
    /// </summary>
    internal class DecPropToStackInstruction : Instruction1 {

        public DecPropToStackInstruction() { }

        public override StepResult Do(byte opcode, ushort byteOffset) {
            Reg value = classHelper.GetVariable(context.CurrentObject, byteOffset / 2);
            --value;
            classHelper.SetVariable(context.CurrentObject, byteOffset / 2, value);
            context.Push(value);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x70; } }

    }

    /// <summary>
    /// Computes an address relative to the instruction pointer and leaves it in the accumulator.
    /// </summary>
    internal class lofsa : Instruction1 {

        public lofsa() { }

        public override StepResult Do(byte opcode, ushort offset) {
            // Casting the operand to short makes the offset signed, so an operand of 0xFFF0 moves
            // back 16 from InstructionPtr.
            Reg pos = context.InstructionPtr + (short)offset;
            // If the word 8 below the computed position reads 0x1234, the result is moved back
            // those 8, so the returned position is then the one holding that value.
            if (context.Get(pos - 8).Value == 0x1234) {
                pos -= 8;
            }
            context.Acc = pos;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x72; } }

    }

    /// <summary>
    /// Same address computation and 0x1234 check as lofsa; the result is pushed instead of being
    /// stored in the accumulator.
    /// </summary>
    internal class lofss : Instruction1 {

        public lofss() { }

        public override StepResult Do(byte opcode, ushort offset) {
            Reg pos = context.InstructionPtr + (short)offset;
            if (context.Get(pos - 8).Value == 0x1234) {
                pos -= 8;
            }
            context.Push(pos);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x74; } }

    }

    /// <summary>
    /// Pushes zero through the context's Push0 helper; the accumulator is untouched.
    /// </summary>
    internal class push0 : Instruction {

        public push0() { }

        public override StepResult Do(byte opcode) {
            context.Push0();
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x76; } }

    }

    /// <summary>
    /// Pushes one through the context's Push1 helper.
    /// </summary>
    internal class push1 : Instruction {

        public push1() { }

        public override StepResult Do(byte opcode) {
            context.Push1();
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x78; } }

    }

    /// <summary>
    /// Builds the constant with Reg.MakeImmediate(2) and pushes it, rather than calling a context
    /// helper.
    /// </summary>
    internal class push2 : Instruction {

        public push2() { }

        public override StepResult Do(byte opcode) {
            context.Push(Reg.MakeImmediate(2));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x7A; } }

    }

    /// <summary>
    /// Pushes context.CurrentObject; selfID copies the same value into the accumulator instead.
    /// </summary>
    internal class pushSelf : Instruction {

        public pushSelf() { }

        public override StepResult Do(byte opcode) {
            context.Push(context.CurrentObject);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x7C; } }

    }

    /// <summary>
    /// Opcodes 0x80 to 0x8E are the plain variable forms. The operand is a slot index in one area;
    /// load forms put the slot's value in Acc, and push forms put it on the stack and leave Acc
    /// alone.
    /// </summary>
    internal class LoadGlobalInstruction : Instruction1U {

        public LoadGlobalInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.Acc = context.GetGlobal(operand1);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x80; } }

    }

    internal class LoadLocalInstruction : Instruction1U {

        public LoadLocalInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.Acc = context.GetLocal(operand1);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x82; } }

    }

    internal class LoadTempInstruction : Instruction1U {

        public LoadTempInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.Acc = context.GetTemp(operand1);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x84; } }

    }

    internal class LoadParamInstruction : Instruction1U {

        public LoadParamInstruction() { }

        /// <summary>
        /// Params are read through the same GetParam that &amp;rest uses, so index 0 is the slot
        /// that &amp;rest treats as the upper bound.
        /// </summary>
        public override StepResult Do(byte opcode, ushort operand1) {
            context.Acc = context.GetParam(operand1);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x86; } }

    }

    internal class PushGlobalInstruction : Instruction1U {

        public PushGlobalInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg value = context.GetGlobal(operand1);
            context.Push(value);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x88; } }

    }

    internal class PushLocalInstruction : Instruction1U {

        public PushLocalInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg value = context.GetLocal(operand1);
            context.Push(value);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x8A; } }

    }

    internal class PushTempInstruction : Instruction1U {

        public PushTempInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg value = context.GetTemp(operand1);
            context.Push(value);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x8C; } }

    }

    internal class PushParamInstruction : Instruction1U {

        public PushParamInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg value = context.GetParam(operand1);
            context.Push(value);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x8E; } }

    }

    /// <summary>
    /// Indexed loads add the accumulator, read as signed, to the operand, then truncate to ushort.
    /// For example, operand 5 with Acc -2 reads slot 3, and operand 0 with Acc -1 wraps to 65535.
    /// </summary>
    internal class LoadGlobalIndexedInstruction : Instruction1U {

        public LoadGlobalIndexedInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.Acc = context.GetGlobal((ushort)(operand1 + context.Acc.AsSigned()));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x90; } }

    }

    internal class LoadLocalIndexedInstruction : Instruction1U {

        public LoadLocalIndexedInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.Acc = context.GetLocal((ushort)(operand1 + context.Acc.AsSigned()));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x92; } }

    }

    internal class LoadTempIndexedInstruction : Instruction1U {

        public LoadTempIndexedInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.Acc = context.GetTemp((ushort)(operand1 + context.Acc.AsSigned()));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x94; } }

    }

    internal class LoadParamIndexedInstruction : Instruction1U {

        public LoadParamIndexedInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.Acc = context.GetParam((ushort)(operand1 + context.Acc.AsSigned()));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x96; } }

    }

    /// <summary>
    /// Indexed pushes use the same signed accumulator index as the indexed loads, but push the
    /// slot's value and leave the accumulator holding the index.
    /// </summary>
    internal class PushGlobalIndexedInstruction : Instruction1U {

        public PushGlobalIndexedInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.Push(context.GetGlobal((ushort)(operand1 + context.Acc.AsSigned())));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x98; } }

    }

    internal class PushLocalIndexedInstruction : Instruction1U {

        public PushLocalIndexedInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.Push(context.GetLocal((ushort)(operand1 + context.Acc.AsSigned())));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x9A; } }

    }

    internal class PushTempIndexedInstruction : Instruction1U {

        public PushTempIndexedInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.Push(context.GetTemp((ushort)(operand1 + context.Acc.AsSigned())));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x9C; } }

    }

    internal class PushParamIndexedInstruction : Instruction1U {

        public PushParamIndexedInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.Push(context.GetParam((ushort)(operand1 + context.Acc.AsSigned())));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0x9E; } }

    }

    /// <summary>
    /// Writes the accumulator into the slot; Acc itself keeps its value, so it can be stored again
    /// without reloading.
    /// </summary>
    internal class StoreGlobalInstruction : Instruction1U {

        public StoreGlobalInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.SetGlobal(operand1, context.Acc);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xA0; } }

    }

    internal class StoreLocalInstruction : Instruction1U {

        public StoreLocalInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.SetLocal(operand1, context.Acc);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xA2; } }

    }

    internal class StoreTempInstruction : Instruction1U {

        public StoreTempInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.SetTemp(operand1, context.Acc);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xA4; } }

    }

    internal class StoreParamInstruction : Instruction1U {

        public StoreParamInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.SetParam(operand1, context.Acc);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xA6; } }

    }

    /// <summary>
    /// Pops the top of the stack into the slot; unlike the store forms, the accumulator plays no
    /// part.
    /// </summary>
    internal class PopToGlobalInstruction : Instruction1U {

        public PopToGlobalInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.SetGlobal(operand1, context.Pop());
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xA8; } }

    }

    internal class PopToLocalInstruction : Instruction1U {

        public PopToLocalInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.SetLocal(operand1, context.Pop());
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xAA; } }

    }

    internal class PopToTempInstruction : Instruction1U {

        public PopToTempInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.SetTemp(operand1, context.Pop());
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xAC; } }

    }

    internal class PopToParamInstruction : Instruction1U {

        public PopToParamInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.SetParam(operand1, context.Pop());
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xAE; } }

    }

    /// <summary>
    /// The value is popped first, the slot is then chosen by operand + Acc, and only afterwards is
    /// Acc set to the stored value. Because Acc is overwritten last, the index uses the old
    /// accumulator; setting Acc first would index by the stored value instead.
    /// </summary>
    internal class StoreGlobalIndexedInstruction : Instruction1U {

        public StoreGlobalIndexedInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg t = context.Pop();
            context.SetGlobal((ushort)(operand1 + context.Acc.AsSigned()), t);
            context.Acc = t;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xB0; } }

    }

    /// <summary>
    /// Same order as the global form: pop, index with the old Acc, then overwrite Acc with the
    /// stored value.
    /// </summary>
    internal class StoreLocalIndexedInstruction : Instruction1U {

        public StoreLocalIndexedInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg t = context.Pop();
            context.SetLocal((ushort)(operand1 + context.Acc.AsSigned()), t);
            context.Acc = t;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xB2; } }

    }

    internal class StoreTempIndexedInstruction : Instruction1U {

        public StoreTempIndexedInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg t = context.Pop();
            context.SetTemp((ushort)(operand1 + context.Acc.AsSigned()), t);
            context.Acc = t;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xB4; } }

    }

    internal class StoreParamIndexedInstruction : Instruction1U {

        public StoreParamIndexedInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg t = context.Pop();
            context.SetParam((ushort)(operand1 + context.Acc.AsSigned()), t);
            context.Acc = t;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xB6; } }

    }

    /// <summary>
    /// Indexed pop: the slot comes from operand + signed Acc, the value comes from the stack, and
    /// Acc is left holding the index.
    /// </summary>
    internal class PopToGlobalIndexedInstruction : Instruction1U {

        public PopToGlobalIndexedInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.SetGlobal((ushort)(operand1 + context.Acc.AsSigned()), context.Pop());
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xB8; } }

    }

    internal class PopToLocalIndexedInstruction : Instruction1U {

        public PopToLocalIndexedInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.SetLocal((ushort)(operand1 + context.Acc.AsSigned()), context.Pop());
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xBA; } }

    }

    internal class PopToTempIndexedInstruction : Instruction1U {

        public PopToTempIndexedInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.SetTemp((ushort)(operand1 + context.Acc.AsSigned()), context.Pop());
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xBC; } }

    }

    internal class PopToParamIndexedInstruction : Instruction1U {

        public PopToParamIndexedInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            context.SetParam((ushort)(operand1 + context.Acc.AsSigned()), context.Pop());
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xBE; } }

    }

    /// <summary>
    /// Increment forms: the slot address is the area base plus 2 * operand. Increment adds 1 to the
    /// value stored there, and its result goes to the accumulator.
    /// </summary>
    [Name("+ag")]
    internal class Ilag : Instruction1U {

        public Ilag() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            // For example, operand 3 addresses VarGlobal + 6, the fourth global slot.
            Reg address = context.VarGlobal + 2 * operand1;
            context.Acc = context.Increment(address, 1);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xC0; } }

    }

    [Name("+al")]
    internal class Ilal : Instruction1U {

        public Ilal() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.VarLocal + 2 * operand1;
            context.Acc = context.Increment(address, 1);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xC2; } }

    }

    [Name("+at")]
    internal class Ilat : Instruction1U {

        public Ilat() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.VarTemp + 2 * operand1;
            context.Acc = context.Increment(address, 1);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xC4; } }

    }

    /// <summary>
    /// The param area is adjusted through StackIncrement rather than Increment, which the global
    /// and local forms use.
    /// </summary>
    [Name("+ap")]
    internal class Ilap : Instruction1U {

        public Ilap() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.VarParam + 2 * operand1;
            context.Acc = context.StackIncrement(address, 1);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xC6; } }

    }

    /// <summary>
    /// Decrement counterparts of the +a forms: each passes -1 as the step, and the returned value
    /// goes to the accumulator.
    /// </summary>
    [Name("-ag")]
    internal class Dlag : Instruction1U {

        public Dlag() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.VarGlobal + 2 * operand1;
            context.Acc = context.Increment(address, -1);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xE0; } }

    }

    [Name("-al")]
    internal class Dlal : Instruction1U {

        public Dlal() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.VarLocal + 2 * operand1;
            context.Acc = context.Increment(address, -1);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xE2; } }

    }

    [Name("-at")]
    internal class Dlat : Instruction1U {

        public Dlat() { }

        /// <summary>
        /// The temp decrement uses StackIncrement, while the temp increment to accumulator above
        /// uses Increment.
        /// </summary>
        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.VarTemp + 2 * operand1;
            context.Acc = context.StackIncrement(address, -1);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xE4; } }

    }

    [Name("-ap")]
    internal class Dlap : Instruction1U {

        public Dlap() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            // The context decrements the param; the new value then goes to the accumulator, as
            // in the other -a forms.
            context.DecrementParam(operand1);
            // StackGet reads the same address, VarParam + 2 * operand1, that DecrementParam has
            // just changed, so it must run afterwards for Acc to get the decremented value.
            context.Acc = context.StackGet(context.VarParam + 2 * operand1);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xE6; } }

    }

    /// <summary>
    /// Push forms of the increment: the address is computed as for +ag, but the returned value is
    /// pushed and Acc is left unchanged.
    /// </summary>
    [Name("+sg")]
    internal class Ilsg : Instruction1U {

        public Ilsg() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.VarGlobal + 2 * operand1;
            context.Push(context.Increment(address, 1));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xC8; } }

    }

    [Name("+sl")]
    internal class Ilsl : Instruction1U {

        public Ilsl() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.VarLocal + 2 * operand1;
            context.Push(context.Increment(address, 1));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xCA; } }

    }

    [Name("+st")]
    internal class Ilst : Instruction1U {

        public Ilst() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.VarTemp + 2 * operand1;
            context.Push(context.StackIncrement(address, 1));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xCC; } }

    }

    [Name("+sp")]
    internal class Ilsp : Instruction1U {

        public Ilsp() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.VarParam + 2 * operand1;
            context.Push(context.StackIncrement(address, 1));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xCE; } }

    }

    /// <summary>
    /// Push forms of the decrement: the step is -1, and the returned value is pushed while Acc
    /// keeps its value.
    /// </summary>
    [Name("-sg")]
    internal class DecGlobalPushInstruction : Instruction1U {

        public DecGlobalPushInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.VarGlobal + 2 * operand1;
            context.Push(context.Increment(address, -1));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xE8; } }

    }

    [Name("-sl")]
    internal class DecLocalPushInstruction : Instruction1U {

        public DecLocalPushInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.VarLocal + 2 * operand1;
            context.Push(context.Increment(address, -1));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xEA; } }

    }

    [Name("-st")]
    internal class DecTempPushInstruction : Instruction1U {

        public DecTempPushInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.VarTemp + 2 * operand1;
            context.Push(context.StackIncrement(address, -1));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xEC; } }

    }

    [Name("-sp")]
    internal class DecParamPushInstruction : Instruction1U {

        public DecParamPushInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.VarParam + 2 * operand1;
            context.Push(context.StackIncrement(address, -1));
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xEE; } }

    }

    /// <summary>
    /// Indexed read-modify-write. The slot is Acc + (short)operand, taken as an immediate; the
    /// value there is decremented, written back, and then replaces Acc. For example, Acc 4 with
    /// operand 2 changes slot 6.
    /// </summary>
    [Name("-agi")]
    internal class Dagi : Instruction1U {

        public Dagi() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            // address is computed before Acc is overwritten, so both GetImmediate calls see the
            // same index.
            Reg address = context.Acc + (short)operand1;
            Reg t = context.GetGlobal(address.GetImmediate());
            --t;
            context.SetGlobal(address.GetImmediate(), t);
            context.Acc = t;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xF0; } }

    }

    [Name("-ali")]
    internal class Dali : Instruction1U {

        public Dali() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.Acc + (short)operand1;
            Reg t = context.GetLocal(address.GetImmediate());
            --t;
            context.SetLocal(address.GetImmediate(), t);
            context.Acc = t;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xF2; } }

    }

    [Name("-ati")]
    internal class Dati : Instruction1U {

        public Dati() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.Acc + (short)operand1;
            Reg t = context.GetTemp(address.GetImmediate());
            --t;
            context.SetTemp(address.GetImmediate(), t);
            context.Acc = t;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xF4; } }

    }

    [Name("-api")]
    internal class Dapi : Instruction1U {

        public Dapi() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.Acc + (short)operand1;
            Reg t = context.GetParam(address.GetImmediate());
            --t;
            context.SetParam(address.GetImmediate(), t);
            context.Acc = t;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xF6; } }

    }

    /// <summary>
    /// Increment counterpart of -agi: same index from Acc + (short)operand, with ++ instead of --;
    /// Acc ends up holding the new slot value rather than the index.
    /// </summary>
    [Name("+agi")]
    internal class Iagi : Instruction1U {

        public Iagi() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.Acc + (short)operand1;
            Reg t = context.GetGlobal(address.GetImmediate());
            ++t;
            context.SetGlobal(address.GetImmediate(), t);
            context.Acc = t;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xD0; } }

    }

    [Name("+ali")]
    internal class Iali : Instruction1U {

        public Iali() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.Acc + (short)operand1;
            Reg t = context.GetLocal(address.GetImmediate());
            ++t;
            context.SetLocal(address.GetImmediate(), t);
            context.Acc = t;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xD2; } }

    }

    [Name("+ati")]
    internal class Iati : Instruction1U {

        public Iati() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.Acc + (short)operand1;
            Reg t = context.GetTemp(address.GetImmediate());
            ++t;
            context.SetTemp(address.GetImmediate(), t);
            context.Acc = t;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xD4; } }

    }

    [Name("+api")]
    internal class Iapi : Instruction1U {

        public Iapi() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.Acc + (short)operand1;
            Reg t = context.GetParam(address.GetImmediate());
            ++t;
            context.SetParam(address.GetImmediate(), t);
            context.Acc = t;
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xD6; } }

    }

    /// <summary>
    /// Like -agi, but the new value is pushed. Acc is never written, so it still holds the index
    /// after the instruction.
    /// </summary>
    [Name("-sgi")]
    internal class DecGlobalIndexedPushInstruction : Instruction1U {

        public DecGlobalIndexedPushInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.Acc + (short)operand1;
            Reg t = context.GetGlobal(address.GetImmediate());
            --t;
            context.SetGlobal(address.GetImmediate(), t);
            context.Push(t);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xF8; } }

    }

    [Name("-sli")]
    internal class Dsli : Instruction1U {

        public Dsli() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.Acc + (short)operand1;
            Reg t = context.GetLocal(address.GetImmediate());
            --t;
            context.SetLocal(address.GetImmediate(), t);
            context.Push(t);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xFA; } }

    }

    [Name("-sti")]
    internal class Dsti : Instruction1U {

        public Dsti() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.Acc + (short)operand1;
            Reg t = context.GetTemp(address.GetImmediate());
            --t;
            context.SetTemp(address.GetImmediate(), t);
            context.Push(t);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xFC; } }

    }

    [Name("-spi")]
    internal class Dspi : Instruction1U {

        public Dspi() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            // The param area is indexed through GetParam and SetParam with the same immediate
            // index, so the read and the write hit one slot.
            Reg address = context.Acc + (short)operand1;
            Reg t = context.GetParam(address.GetImmediate());
            --t;
            context.SetParam(address.GetImmediate(), t);
            context.Push(t);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xFE; } }

    }

    /// <summary>
    /// Increments the slot at Acc + (short)operand, writes it back and pushes the result; Acc stays
    /// as the index.
    /// </summary>
    [Name("+sgi")]
    internal class IncGlobalIndexedPushInstruction : Instruction1U {

        public IncGlobalIndexedPushInstruction() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.Acc + (short)operand1;
            Reg t = context.GetGlobal(address.GetImmediate());
            ++t;
            context.SetGlobal(address.GetImmediate(), t);
            context.Push(t);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xD8; } }

    }

    /// <summary>
    /// Local form of +sgi: the same index arithmetic on the local area, with the new value pushed
    /// and Acc unchanged.
    /// </summary>
    [Name("+sli")]
    internal class Isli : Instruction1U {

        public Isli() { }

        public override StepResult Do(byte opcode, ushort operand1) {
            Reg address = context.Acc + (short)operand1;
            Reg t = context.GetLocal(address.GetImmediate());
            ++t;
            context.SetLocal(address.GetImmediate(), t);
            context.Push(t);
            return StepResult.Done;
        }

        public override byte Opcode { get { return 0xDA; } }

    }

}
