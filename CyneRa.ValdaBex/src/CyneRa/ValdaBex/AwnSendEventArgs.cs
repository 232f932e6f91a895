using System;

namespace CyneRa.ValdaBex
{
    using System.Runtime.CompilerServices;
    using AwnCore.Interfaces;
    /// <summary>
    /// Defines event arguments for the event changing the Send value of an ValdaBex service.
    /// </summary>
    public class AwnSendEventArgs : EventArgs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnSendEventArgs(IAwnSend e) { m_Send = e; }

        /// <summary>
        /// Gets the Send value.
        /// </summary>
        public IAwnSend Send { [MethodImpl(MethodImplOptions.NoInlining)] get => m_Send; }

        /// <summary>
        /// Derived arguments cast Send.Data from this value. If it is null, their Order, File and
        /// Vehicle getters return null.
        /// </summary>
        private readonly IAwnSend m_Send;
    }
}
