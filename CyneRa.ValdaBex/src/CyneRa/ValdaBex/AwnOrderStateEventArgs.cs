namespace CyneRa.ValdaBex
{
    using System.Runtime.CompilerServices;
    using AwnCore;
    using AwnCore.Interfaces;
    /// <summary>
    /// Defines event arguments for the event changing the Order value of an ValdaBex service.
    /// </summary>
    public class AwnOrderStateEventArgs : AwnSendEventArgs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnOrderStateEventArgs(IAwnSend e, AwnOrderState orderState) : base(e) { m_OrderState = orderState; }

        /// <summary>
        /// Gets the Order value.
        /// </summary>
        public IAwnOrder Order { [MethodImpl(MethodImplOptions.NoInlining)] get { IAwnOrder data = null; if (Send != null) { data = Send.Data as IAwnOrder; } if (data != null) { return data; } return null; } }

        /// <summary>
        /// Gets the OrderState value.
        /// </summary>
        public AwnOrderState OrderState { [MethodImpl(MethodImplOptions.NoInlining)] get => m_OrderState; }

        /// <summary>
        /// The state is kept apart from Order, which is null whenever the sent data is missing or
        /// is not an IAwnOrder.
        /// </summary>
        private readonly AwnOrderState m_OrderState;
    }
}
