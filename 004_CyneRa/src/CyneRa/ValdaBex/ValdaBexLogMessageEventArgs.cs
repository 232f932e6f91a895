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
