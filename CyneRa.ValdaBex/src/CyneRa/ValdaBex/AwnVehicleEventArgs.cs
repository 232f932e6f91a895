namespace CyneRa.ValdaBex
{
    using System.Runtime.CompilerServices;
    using AwnCore;
    using AwnCore.Interfaces;
    /// <summary>
    /// Defines event arguments for the event changing the Vehicle value of an ValdaBex service.
    /// </summary>
    public class AwnVehicleEventArgs : AwnSendEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ValdaBex.AwnVehicleEventArgs" /> class.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnVehicleEventArgs(IAwnSend e) : base(e) { }

        /// <summary>
        /// Gets the Vehicle value.
        /// </summary>
        public IAwnVehicle Vehicle { [MethodImpl(MethodImplOptions.NoInlining)] get { if (Send != null && Send.Data is IAwnVehicle) { return Send.Data as IAwnVehicle; } return null; } }
    }
}
