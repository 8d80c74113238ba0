/*
 * Result of one step: nothing, yield, or finished.
 */
namespace Jalsanix
{
    internal enum StepResult
    {
        None,
        Yield,
        Done,
    }
}
