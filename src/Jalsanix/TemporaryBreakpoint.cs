/*
 * A one-shot break condition that is tested before and after each instruction. It clears itself as
 * soon as it fires, and it stays inert after Reset until its fields are set again.
 */
namespace Jalsanix
{
    class TemporaryBreakpoint
    {
        public bool All = false;
        public string[] OpcodesToStopOn = null;
        public bool Before = false;
        /// <summary>
        /// -1 means no depth limit.
        /// </summary>
        public int StackDepthMustBeLessThenOrEqual = -1;

        public TemporaryBreakpoint()
        {
        }

        public void Reset()
        {
            this.All = false;
            this.Before = false;
            this.OpcodesToStopOn = null;
            this.StackDepthMustBeLessThenOrEqual = -1;
        }

        /// <summary>
        /// The phase must match. Then either All or a matching opcode name triggers a break, but
        /// the depth limit can still veto it. On a hit the breakpoint resets, so it fires once.
        /// </summary>
        public bool ShouldBreak(bool isBefore, Instruction instruction, ExecutionContext context)
        {
            bool result = false;
            if (isBefore == this.Before)
            {
                if (All)
                {
                    result = true;
                }
                else if (OpcodesToStopOn != null)
                {
                    // Opcode names are compared with the text of instruction.ToString().
                    string opcodeName = instruction.ToString();
                    foreach (string otherName in OpcodesToStopOn)
                    {
                        if (otherName == opcodeName)
                        {
                            result = true;
                        }
                    }
                }
            }

            if (StackDepthMustBeLessThenOrEqual != -1 && context.StackDepth > StackDepthMustBeLessThenOrEqual)
            {
                result = false;
            }

            if (result)
            {
                Reset();
            }

            return result;
        }
    }
}
