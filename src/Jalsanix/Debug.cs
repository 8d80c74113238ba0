/*
 * Kinds of recorded debug calls, and breakpoint kinds as power-of-two flags that combine, such as
 * Instruction | OneShot.
 */
namespace Jalsanix
{
    internal enum DebugInfoType
    {
        Send,
        Kernel,
        CallExport,
        CallInternal,
    }

    [System.Flags]
    internal enum BreakpointType
    {
        Memory = 1,
        Instruction = 2,
        OneShot = 4,
        Value = 8,
        Kernel = 16,
        Provisional = 32,
        PropertyWrite = 64,
    }
}
