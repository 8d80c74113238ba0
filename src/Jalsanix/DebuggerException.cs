using System;

namespace Jalsanix
{
    /// <summary>
    /// Thrown by debugger plugins for bad input; the message is meant for the console user.
    /// </summary>
    class DebuggerException : Exception
    {
        public DebuggerException(string message)
            : base(message)
        {
        }
    }
}
