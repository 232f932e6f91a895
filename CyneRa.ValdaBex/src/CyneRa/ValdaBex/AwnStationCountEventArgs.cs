using System;

namespace CyneRa.ValdaBex
{
    using System.Runtime.CompilerServices;
    /// <summary>
    /// Defines event arguments for the event changing the StationCount value of an ValdaBex service.
    /// </summary>
    public class AwnStationCountEventArgs : EventArgs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnStationCountEventArgs(int stationCount) { m_StationCount = stationCount; }

        /// <summary>
        /// Gets the StationCount value.
        /// </summary>
        public int StationCount { [MethodImpl(MethodImplOptions.NoInlining)] get => m_StationCount; }

        /// <summary>
        /// Readonly, so the count a handler reads cannot change after the event arguments are
        /// built.
        /// </summary>
        private readonly int m_StationCount;
    }
}
