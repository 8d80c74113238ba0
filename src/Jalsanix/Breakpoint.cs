namespace Jalsanix
{
    /// <summary>
    /// A user breakpoint in Interpreter.Breakpoints. The fields that matter depend on Type:
    /// Instruction and Memory use Address (Memory with Value also Value), Kernel uses Address.Value
    /// as the kernel function number, Provisional uses ProvisionalSymbol, and PropertyWrite uses
    /// Object and PropIndex.
    /// </summary>
    class Breakpoint
    {
        public bool Active = true;
        public BreakpointType Type;
        public Reg Address;
        public Reg Value;
        public ProvisionalSymbol ProvisionalSymbol;
        public Object Object;
        public int PropIndex;

        public override string ToString()
        {
            string target;
            if ((Type & BreakpointType.Kernel) != 0)
            {
                target = "kernel " + Address.Value;
            }
            else if ((Type & BreakpointType.Provisional) != 0)
            {
                target = (ProvisionalSymbol.ClassName == null ? "" : ProvisionalSymbol.ClassName + " ") + "selector " + ProvisionalSymbol.Selector;
            }
            else if ((Type & BreakpointType.PropertyWrite) != 0)
            {
                target = "property " + PropIndex;
            }
            else if ((Type & BreakpointType.Value) != 0)
            {
                target = Address + " = " + Value;
            }
            else
            {
                target = Address.ToString();
            }
            return string.Format("{0} [{1}] {2}", Active ? "on " : "off", Type, target);
        }
    }
}
