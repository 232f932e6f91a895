namespace CyneRa.ValdaBex
{
    using System.Runtime.CompilerServices;
    using AwnCore;
    using AwnCore.Interfaces;
    /// <summary>
    /// Defines event arguments for the event changing the Query value of an ValdaBex service.
    /// </summary>
    public class AwnQueryEventArgs : AwnVehicleEventArgs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnQueryEventArgs(IAwnSend e, int queryCount, bool restart, bool complete) : base(e) { m_QueryCount = queryCount; m_TimeOut = restart; m_Stopped = complete; }

        /// <summary>
        /// Gets the QueryCount value.
        /// </summary>
        public int QueryCount { [MethodImpl(MethodImplOptions.NoInlining)] get => m_QueryCount; }

        /// <summary>
        /// Gets the Stopped value.
        /// </summary>
        public bool Stopped { [MethodImpl(MethodImplOptions.NoInlining)] get => m_Stopped; }

        /// <summary>
        /// Gets the TimeOut value.
        /// </summary>
        public bool TimeOut { [MethodImpl(MethodImplOptions.NoInlining)] get => m_TimeOut; }

        /// <summary>
        /// Readonly, so one subscriber cannot change the progress count that later subscribers see.
        /// </summary>
        private readonly int m_QueryCount;

        /// <summary>
        /// Stopped and TimeOut are independent flags, and nothing here prevents both from being
        /// true.
        /// </summary>
        private readonly bool m_Stopped;

        private readonly bool m_TimeOut;
    }
}
