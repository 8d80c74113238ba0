/*
 * Wraps the address of one interpreted object together with a ClassHelper and exposes the object's
 * properties as typed C# properties. Each property is looked up by selector name on every access.
 * Reads go through ClassHelper.GetVariable and writes through SetVariable. Signed properties
 * reinterpret the stored 16-bit value as short, so negative coordinates survive a round trip.
 * Properties named with an _optional/_Optional suffix first ask HasVarSelector and return a fixed
 * default when the object lacks that property. The others leave a fatal error on the interpreter
 * if the property is missing. The struct keeps no property values of its own, so every copy reads
 * and writes the same object.
 */
namespace Jalsanix
{
    /// <remarks>
    /// Really hickey!  Wrapping records around objects...
    /// </remarks>

    internal struct Accessor
    {
        /// <summary>
        /// Address of the wrapped object; every property access passes it to classHelper as the
        /// object to read or write.
        /// </summary>
        Reg heapPtr;
        
        /// <summary>
        /// Does all selector lookups and slot reads and writes; the accessor only picks the
        /// property name and converts the value.
        /// </summary>
        ClassHelper classHelper;

        /// <summary>
        /// Operation codes kept in the low four bits of the object's channelMask property: 0–2 map
        /// to byte masks in channelMask, 3–6 pick a StepDown table in adjustExisting, and 7 enables
        /// blending in blendInfo_optional.
        /// </summary>
        const ushort MaskBoth = 0;
        const ushort MaskLeft = 1;
        const ushort MaskRight = 2;
        const ushort Darken2 = 3;
        const ushort Darken1 = 4;
        const ushort Lighten1 = 5;
        const ushort Lighten2 = 6;
        const ushort MaskAlpha = 7;
        /// <summary>
        /// Selects the low nibble (0x0F) that holds the operation code; the higher bits carry blend
        /// parameters.
        /// </summary>
        const ushort OperationMask = 15;

        public Accessor(Reg heapPtr, ClassHelper classHelper)
        {
            this.heapPtr = heapPtr;
            this.classHelper = classHelper;
        }

        public Reg HeapPtr { get { return heapPtr; } }

        /// <summary>
        /// Lets callers test the address before touching any property, since the getters below
        /// leave a fatal error when the address is not a valid object.
        /// </summary>
        public bool IsObject { get { return classHelper.IsValid(heapPtr); } }

        public Reg ObjectName
        {
            get { return classHelper.GetVariable(heapPtr, "name"); }
            set { classHelper.SetVariable(heapPtr, "name", value); }
        }

        /// <summary>
        /// Stores a raw 16-bit number as an immediate Reg; signed callers cast to ushort first, so
        /// -1 is written as 0xFFFF.
        /// </summary>
        void SetImmediate(string name, ushort value)
        {
            classHelper.SetVariable(heapPtr, name, Reg.MakeImmediate(value));
        }

        /// <summary>
        /// Returns the property's immediate 16-bit value; callers wanting a signed result cast it
        /// to short, so 0xFFFF reads back as -1.
        /// </summary>
        ushort GetImmediate(string name)
        {
            return classHelper.GetVariable(heapPtr, name).GetImmediate();
        }

        #region Graphical

        /// <summary>
        /// Shares the "state" slot with soundState and delegateState; the three are different views
        /// of one property, as a ControlState, a SoundState or a raw Reg.
        /// </summary>
        public ControlState state
        {
            get { return (ControlState)GetImmediate("state"); }
            set { SetImmediate("state", (ushort)value); }
        }

        public SoundState soundState
        {
            get { return (SoundState)GetImmediate("state"); }
            set { SetImmediate("state", (ushort)value); }
        }

        public int mark
        {
            get { return (short)GetImmediate("mark"); }
            set { SetImmediate("mark", (ushort)value); }
        }

        /// <summary>
        /// Returns 0 when the object has no "speed" property instead of reporting an error.
        /// </summary>
        public ushort speed_optional
        {
            get
            {
                if (classHelper.HasVarSelector(heapPtr, "speed"))
                {
                    return classHelper.GetVariable(heapPtr, "speed").GetImmediate();
                }
                return 0;
            }
        }

        public ushort view
        {
            get { return GetImmediate("view"); }
            set { SetImmediate("view", value); }
        }

        public ushort max
        {
            get { return GetImmediate("max"); }
            set { SetImmediate("max", value); }
        }

        public int lsTop
        {
            get { return (short)GetImmediate("lsTop"); }
            set { SetImmediate("lsTop", (ushort)value); }
        }

        /// <summary>
        /// Same "lsTop" slot as lsTop, but as the whole Reg, so a value that is not a plain number
        /// can be stored or read without a 16-bit conversion.
        /// </summary>
        public Reg lsTopSelector
        {
            get
            {
                return
                    classHelper.GetVariable(heapPtr, "lsTop");
            }
            set { classHelper.SetVariable(heapPtr, "lsTop", value); }
        }

        public Reg delegateState
        {
            get { return classHelper.GetVariable(heapPtr, "state"); }
            set { classHelper.SetVariable(heapPtr, "state", value); }
        }

        public int lsLeft
        {
            get { return (short)GetImmediate("lsLeft"); }
            set { SetImmediate("lsLeft", (ushort)value); }
        }

        public int lsRight
        {
            get { return (short)GetImmediate("lsRight"); }
            set { SetImmediate("lsRight", (ushort)value); }
        }

        public int lsBottom
        {
            get { return (short)GetImmediate("lsBottom"); }
            set { SetImmediate("lsBottom", (ushort)value); }
        }

        public int PosX
        {
            get { return (short)GetImmediate("x"); }
            set { SetImmediate("x", (ushort)value); }
        }

        public int PosY
        {
            get { return (short)GetImmediate("y"); }
            set { SetImmediate("y", (ushort)value); }
        }

        public int PosZ
        {
            get { return (short)GetImmediate("z"); }
            set { SetImmediate("z", (ushort)value); }
        }

        /// <summary>
        /// Read-only; uses the Reg's signed immediate directly instead of casting an unsigned read.
        /// </summary>
        public int color
        {
            get { return classHelper.GetVariable(heapPtr, "color").GetSImmediate(); }
        }

        public int back
        {
            get { return classHelper.GetVariable(heapPtr, "back").GetSImmediate(); }
        }

        public ushort hiliteColor
        {
            get { return GetImmediate("hiliteColor"); }
            set { SetImmediate("hiliteColor", value); }
        }

        public ushort loliteColor
        {
            get { return GetImmediate("loliteColor"); }
            set { SetImmediate("loliteColor", value); }
        }

        public ushort foreground
        {
            get { return GetImmediate("foreground"); }
            set { SetImmediate("foreground", value); }
        }

        /// <summary>
        /// Gives Reg.Null when the object has no "textAC" property.
        /// </summary>
        public Reg textAC_Optional
        {
            get
            {
                if (classHelper.HasVarSelector(heapPtr, "textAC"))
                {
                    return classHelper.GetVariable(heapPtr, "textAC");
                }
                return Reg.Null;
            }
        }

        /// <summary>
        /// Gives 0 when the object has no "isDisplacement" property.
        /// </summary>
        public ushort isDisplacement_Optional
        {
            get
            {
                if (classHelper.HasVarSelector(heapPtr, "isDisplacement"))
                {
                    return classHelper.GetVariable(heapPtr, "isDisplacement").GetImmediate();
                }
                return 0;
            }
        }

        /// <summary>
        /// Decodes blending parameters from channelMask. The result is null when the property is
        /// missing, when the operation is not MaskAlpha, or when the alpha byte is 0xFF.
        /// </summary>
        public BlendInfo? blendInfo_optional
        {
            get
            {
                BlendInfo? blendInfo = null;
                // We want to read channel mask, AND it with 15 to get low nibble
                // We want to see mask alpha for this to work.
                if (classHelper.HasVarSelector(heapPtr, "channelMask"))
                {
                    ushort channelMask = classHelper.GetVariable(heapPtr, "channelMask").GetImmediate();

                    // Example: channelMask 0x8057 has low nibble 7. Its alpha is 0x80 (bits 8–15).
                    // Its source mode is (0x57 & 0x30) >> 4 = 1 and its destination mode is (0x57
                    // & 0xC0) >> 6 = 1. That gives a BlendInfo with Alpha 128 and both modes 1.
                    if ((channelMask & OperationMask) == MaskAlpha)
                    {
                        byte alpha = (byte)((channelMask & 0xFF00) >> 8);
                        if (alpha != 0xFF)
                        {
                            // Each blend mode is two bits wide, so both casts only ever produce
                            // values 0–3.
                            BlendMode sourceBlend = (BlendMode)((channelMask & 0x30) >> 4);
                            BlendMode destBlend = (BlendMode)((channelMask & 0xC0) >> 6);

                            blendInfo = new BlendInfo() { Alpha = alpha, DestBlend = destBlend, SourceBlend = sourceBlend };
                        }
                    }
                }
                return blendInfo;
            }
        }

        /// <summary>
        /// Picks a StepDown adjustment table from the low nibble of channelMask alone, so upper
        /// bits are ignored. For example, 0x0103 gives operation 3, which is stepDownMinusMinus.
        /// Operations 0–2 and 7–15, or a missing property, give null.
        /// </summary>
        public byte[] adjustExisting
        {
            get
            {
                if (classHelper.HasVarSelector(heapPtr, "channelMask"))
                {
                    ushort channelMask = classHelper.GetVariable(heapPtr, "channelMask").GetImmediate();
                    ushort operation = (ushort)(channelMask & OperationMask);

                    switch (operation)
                    {
                        case Darken2:
                            return StepDown.stepDownMinusMinus;
                        case Darken1:
                            return StepDown.stepDownMinus;
                        case Lighten1:
                            return StepDown.stepDownPlus;
                        case Lighten2:
                            return StepDown.stepDownPlusPlus;
                    }
                }
                return null;

            }
        }

        /// <summary>
        /// Unlike adjustExisting, this switches on the whole 16-bit value rather than the low
        /// nibble. A value with any upper bit set, such as 0x8057, matches no case and falls
        /// through to 0xff. So do a bare 7 and a missing property. Operations 3–6 give 0.
        /// </summary>
        public byte channelMask
        {
            get
            {
                if (classHelper.HasVarSelector(heapPtr, "channelMask"))
                {
                    ushort channelMask = classHelper.GetVariable(heapPtr, "channelMask").GetImmediate();

                    switch (channelMask)
                    {
                        case MaskBoth: // Both
                            return 0xff;
                        case MaskLeft:
                            return 0xF0;
                        case MaskRight:
                            return 0x0F;
                        case Darken2:
                            return 0x0;
                        case Darken1:
                            return 0x0;
                        case Lighten1:
                            return 0x0;
                        case Lighten2:
                            return 0x0;
                    }
                }
                return 0xff;
            }
        }

        /// <summary>
        /// Same "z" slot as PosZ, but gives 0 instead of an error when the object lacks it.
        /// </summary>
        public int z_Optional
        {
            get
            {
                if (classHelper.HasVarSelector(heapPtr, "z"))
                {
                    return (short)GetImmediate("z");
                }
                return 0;
            }
        }

        /// <summary>
        /// Gives an empty ScaleBits value (0) when the object has no "scaleSignal" property.
        /// </summary>
        public ScaleBits scaleSignal_Optional
        {
            get
            {
                if (classHelper.HasVarSelector(heapPtr, "scaleSignal"))
                {
                    return (ScaleBits)GetImmediate("scaleSignal");
                }
                return 0;
            }
        }

        /// <summary>
        /// Same write as the priority setter, but takes the raw ushort.
        /// </summary>
        public void SetPriority(ushort value)
        {
            SetImmediate("priority", value);
        }

        public short priority
        {
            get { return ((short)GetImmediate("priority")); }
            set { SetImmediate("priority", (ushort)value); }
        }

        /// <summary>
        /// Lets callers probe any property name before using one of the accessors that report an
        /// error when the property is missing.
        /// </summary>
        public bool HasSelector(string name)
        {
            return classHelper.HasVarSelector(heapPtr, name);
        }

        public short Volume
        {
            get { return ((short)GetImmediate("vol")); }
            set { SetImmediate("vol", (ushort)value); }
        }

        public ushort loop
        {
            get { return GetImmediate("loop"); }
            set { SetImmediate("loop", value); }
        }

        public ushort cel
        {
            get { return GetImmediate("cel"); }
            set { SetImmediate("cel", value); }
        }

        /// <summary>
        /// Same write as the signal setter.
        /// </summary>
        public void SetSignal(SignalBits value)
        {
            SetImmediate("signal", (ushort)value);
        }

        public SignalBits signal
        {
            get { return ((SignalBits)GetImmediate("signal")); }
            set { SetImmediate("signal", (ushort)value); }
        }

        /// <summary>
        /// Gives AltSignalBits.None when the object has no "altSignal" property.
        /// </summary>
        public AltSignalBits altSignal_optional
        {
            get
            {
                if (classHelper.HasVarSelector(heapPtr, "altSignal"))
                {
                    return ((AltSignalBits)classHelper.GetVariable(heapPtr, "altSignal").GetImmediate());
                }
                return AltSignalBits.None;
            }
        }

        public ushort size
        {
            get { return GetImmediate("size"); }
            set { SetImmediate("size", value); }
        }

        public Reg points
        {
            get { return classHelper.GetVariable(heapPtr, "points"); }
        }

        #endregion

        #region Sound

        /// <summary>
        /// Same "signal" slot as signal, read and written as a raw ushort instead of SignalBits.
        /// </summary>
        public ushort soundSignal
        {
            get { return GetImmediate("signal"); }
            set { SetImmediate("signal", value); }
        }

        public ushort illegalBits
        {
            get { return GetImmediate("illegalBits"); }
            set { SetImmediate("illegalBits", value); }
        }
        #endregion

        #region AnimateObject

        public int brTop
        {
            get { return (short)GetImmediate("brTop"); }
            set { SetImmediate("brTop", (ushort)value); }
        }

        public int brBottom
        {
            get { return (short)GetImmediate("brBottom"); }
            set { SetImmediate("brBottom", (ushort)value); }
        }

        public int brLeft
        {
            get { return (short)GetImmediate("brLeft"); }
            set { SetImmediate("brLeft", (ushort)value); }
        }

        public int brRight
        {
            get { return (short)GetImmediate("brRight"); }
            set { SetImmediate("brRight", (ushort)value); }
        }

        public int DeltaX
        {
            get { return (short)GetImmediate("dx"); }
            set { SetImmediate("dx", (ushort)value); }
        }

        public int DeltaY
        {
            get { return (short)GetImmediate("dy"); }
            set { SetImmediate("dy", (ushort)value); }
        }

        public ushort b_xAxis
        {
            // The selector name keeps its hyphen ("b-xAxis"); only the C# name uses an underscore,
            // and the string must match the selector table exactly.
            get { return GetImmediate("b-xAxis"); }
            set { SetImmediate("b-xAxis", value); }
        }


        public int b_di
        {
            get { return (short)GetImmediate("b-di"); }
            set { SetImmediate("b-di", (ushort)value); }
        }

        public int b_i1
        {
            get { return (short)GetImmediate("b-i1"); }
            set { SetImmediate("b-i1", (ushort)value); }
        }

        public int b_i2
        {
            get { return (short)GetImmediate("b-i2"); }
            set { SetImmediate("b-i2", (ushort)value); }
        }

        public int b_incr
        {
            get { return (short)GetImmediate("b-incr"); }
            set { SetImmediate("b-incr", (ushort)value); }
        }
        #endregion

        #region MoveCycler

        public Reg client
        {

            get
            {
                return classHelper.GetVariable(heapPtr, "client");
            }
            set
            {
                classHelper.SetVariable(heapPtr, "client", value);
            }
        }

        public int yStep
        {
            get { return (short)GetImmediate("yStep"); }
            set { SetImmediate("yStep", (ushort)value); }
        }

        public int xStep
        {
            get { return (short)GetImmediate("xStep"); }
            set { SetImmediate("xStep", (ushort)value); }
        }

        #endregion

        #region Overlaid

        /// <summary>
        /// Gives Reg.Null when the object has no "masker" property.
        /// </summary>
        public Reg masker_optional
        {
            get
            {
                return classHelper.HasVarSelector(heapPtr, "masker") ?
                    classHelper.GetVariable(heapPtr, "masker") : Reg.Null;
            }
        }

        /// <summary>
        /// Defaults to -1, not 0, when the object has no "remap" property.
        /// </summary>
        public short remap_optional
        {
            get
            {
                return
                    classHelper.HasVarSelector(heapPtr, "remap") ?
                    classHelper.GetVariable(heapPtr, "remap").GetSImmediate() : (short)-1;
            }
        }

        /// <summary>
        /// Defaults to 0 when the object has no "rotation" property.
        /// </summary>
        public short rotation_optional
        {
            get
            {
                return
                    (classHelper.HasVarSelector(heapPtr, "rotation")) ?
                    classHelper.GetVariable(heapPtr, "rotation").GetSImmediate() : (short)0;
            }
        }

        /// <summary>
        /// Defaults to 100 when the object has no "scale" property.
        /// </summary>
        public short scale_optional
        {
            get
            {
                return
                    (classHelper.HasVarSelector(heapPtr, "scale")) ?
                    classHelper.GetVariable(heapPtr, "scale").GetSImmediate() : (short)100;
            }
        }
        #endregion

        #region Motion

        public ushort moveSpeed
        {
            get { return GetImmediate("moveSpeed"); }
            set { SetImmediate("moveSpeed", value); }
        }

        public ushort number
        {
            get { return GetImmediate("number"); }
            set { SetImmediate("number", value); }
        }

        public ushort b_moveCnt
        {
            get { return GetImmediate("b-moveCnt"); }
            set { SetImmediate("b-moveCnt", value); }
        }
        #endregion

        #region Polygon
        /// <summary>
        /// PolygonType, ControlType and type all read the same "type" slot, as a raw number, a
        /// ControlType or an EventType.
        /// </summary>
        public ushort PolygonType
        {
            get
            {
                return GetImmediate("type");
            }
        }

        public ControlType ControlType
        {
            get
            {
                return (ControlType)GetImmediate("type");
            }
            set
            {
                SetImmediate("type", (ushort)value);
            }
        }

        public Reg values
        {
            get { return classHelper.GetVariable(heapPtr, "values"); }
        }
        #endregion

        #region Event

        public EventType type
        {
            get { return (EventType)GetImmediate("type"); }
            set { SetImmediate("type", (ushort)value); }
        }

        public EventModifiers modifiers
        {
            get { return (EventModifiers)GetImmediate("modifiers"); }
            set { SetImmediate("modifiers", (ushort)value); }
        }

        public ushort message
        {
            get { return GetImmediate("message"); }
            set { SetImmediate("message", value); }
        }

        public int nsTop
        {
            get { return (short)GetImmediate("nsTop"); }
            set { SetImmediate("nsTop", (ushort)value); }
        }

        public int nsBottom
        {
            get { return (short)GetImmediate("nsBottom"); }
            set { SetImmediate("nsBottom", (ushort)value); }
        }

        public int nsLeft
        {
            get { return (short)GetImmediate("nsLeft"); }
            set { SetImmediate("nsLeft", (ushort)value); }
        }

        public int nsRight
        {
            get { return (short)GetImmediate("nsRight"); }
            set { SetImmediate("nsRight", (ushort)value); }
        }

        public ushort claimed
        {
            get { return GetImmediate("claimed"); }
            set { SetImmediate("claimed", value); }
        }
        #endregion

        #region Save

        public Reg underBits
        {
            get { return classHelper.GetVariable(heapPtr, "underBits"); }
            set { classHelper.SetVariable(heapPtr, "underBits", value); }
        }
        #endregion

        #region Cursor

        public ushort cursor
        {
            get { return GetImmediate("cursor"); }
            set { SetImmediate("cursor", value); }
        }

        #endregion

        #region Motion

        public int xLast
        {
            get { return (short)GetImmediate("xLast"); }
            set { SetImmediate("xLast", (ushort)value); }
        }

        public int yLast
        {
            get { return (short)GetImmediate("yLast"); }
            set { SetImmediate("yLast", (ushort)value); }
        }

        #endregion

        #region DialogControl

        public Reg elements
        {

            get { return classHelper.GetVariable(heapPtr, "elements"); }
            set { classHelper.SetVariable(heapPtr, "elements", value); }

        }

        #endregion

        #region TextControl

        public ushort font
        {
            get { return GetImmediate("font"); }
            set { SetImmediate("font", value); }
        }

        public ushort mode
        {
            get { return GetImmediate("mode"); }
            set { SetImmediate("mode", value); }
        }

        public Reg text
        {
            get { return classHelper.GetVariable(heapPtr, "text"); }
            set { classHelper.SetVariable(heapPtr, "text", value); }
        }
        #endregion

        #region Extra Extensions


        public Reg handle
        {
            get { return classHelper.GetVariable(heapPtr, "handle"); }
            set { classHelper.SetVariable(heapPtr, "handle", value); }
        }

        /// <summary>
        /// Converts the four ns edges into origin and size. For example, left 10, top 20, right 110
        /// and bottom 70 give x 10, y 20, Width 100 and Height 50. Each edge is a separate property
        /// read.
        /// </summary>
        public Rectangle nsRect
        {
            get
            {
                var rect = new Rectangle();
                rect.x = nsLeft;
                rect.y = nsTop;
                rect.Width = nsRight - rect.x;
                rect.Height = nsBottom - rect.y;
                return rect;
            }
        }

        /// <summary>
        /// Same conversion as nsRect, applied to the br edges.
        /// </summary>
        public Rectangle brRect
        {
            get
            {
                var rect = new Rectangle();
                rect.x = brLeft;
                rect.y = brTop;
                rect.Width = brRight - rect.x;
                rect.Height = brBottom - rect.y;
                return rect;
            }
        }

        /// <summary>
        /// Same conversion as nsRect, applied to the ls edges.
        /// </summary>
        public Rectangle lsRect
        {
            get
            {
                var rect = new Rectangle();
                rect.x = lsLeft;
                rect.y = lsTop;
                rect.Width = lsRight - rect.x;
                rect.Height = lsBottom - rect.y;
                return rect;
            }
        }

        /// <summary>
        /// Writes the rectangle's four edges into the ls properties as four separate property
        /// writes. Edge values outside 16 bits are truncated by the ushort cast in each setter.
        /// </summary>
        public void SetLastSeen(Rectangle celRect)
        {
            lsLeft = celRect.Left;
            lsRight = celRect.Right;
            lsBottom = celRect.Bottom;
            lsTop = celRect.Top;
        }

        #endregion
    }
}
