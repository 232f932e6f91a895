using System;
using System.Linq;

namespace CyneRa.ValdaBex
{
    using System.Runtime.CompilerServices;
    /// <summary>
    /// Defines event arguments for the event of the log message from an ValdaBex service.
    /// </summary>
    public sealed class ValdaBexLogMessageEventArgs : EventArgs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ValdaBexLogMessageEventArgs(string logMessage) { m_LogMessage = logMessage; }

        /// <summary>
        /// Gets the LogMessage value.
        /// </summary>
        public string LogMessage { [MethodImpl(MethodImplOptions.NoInlining)] get => m_LogMessage; }

        /// <summary>
        /// Readonly, so every subscriber receives the same log text.
        /// </summary>
        private readonly string m_LogMessage;
    }
}
