using System;

namespace CyneRa.ValdaBex
{
    using System.Runtime.CompilerServices;
    /// <summary>
    /// Defines event arguments for the event changing the Master value of an ValdaBex service.
    /// </summary>
    public class AwnMasterEventArgs : EventArgs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnMasterEventArgs(string master) { m_Master = master; }

        /// <summary>
        /// Gets the Master value.
        /// </summary>
        public string Master { [MethodImpl(MethodImplOptions.NoInlining)] get => m_Master; }

        /// <summary>
        /// Readonly, so every subscriber to the same event sees the same master value.
        /// </summary>
        private readonly string m_Master;
    }
}
