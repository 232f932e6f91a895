using System;

namespace CyneRa.ValdaBex
{
    using System.Runtime.CompilerServices;
    /// <summary>
    /// Defines event arguments for the event which fires before an order is deleted.
    /// </summary>
    public sealed class AwnBeforeDeleteOrderEventArgs : EventArgs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnBeforeDeleteOrderEventArgs(string order, bool isActive) { m_Order = order; m_IsActive = isActive; m_CancelDelete = isActive; }

        /// <summary>
        /// Gets or sets the CancelDelete value.
        /// </summary>
        public bool CancelDelete { [MethodImpl(MethodImplOptions.NoInlining)] get => m_CancelDelete; [MethodImpl(MethodImplOptions.NoInlining)] set => m_CancelDelete = value; }

        /// <summary>
        /// Gets the IsActive value.
        /// </summary>
        public bool IsActive { [MethodImpl(MethodImplOptions.NoInlining)] get => m_IsActive; }

        /// <summary>
        /// Gets the Order value.
        /// </summary>
        public string Order { [MethodImpl(MethodImplOptions.NoInlining)] get => m_Order; }

        /// <summary>
        /// This is the only mutable field. A handler sets CancelDelete to veto the deletion. With
        /// several subscribers, the last value written wins.
        /// </summary>
        private bool m_CancelDelete;

        /// <summary>
        /// Readonly. Handlers can read whether the order is active but cannot change it.
        /// </summary>
        private readonly bool m_IsActive;

        private readonly string m_Order;
    }
}
