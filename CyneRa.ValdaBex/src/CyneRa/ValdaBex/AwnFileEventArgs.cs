namespace CyneRa.ValdaBex
{
    using System.Runtime.CompilerServices;
    using AwnCore.Interfaces;
    /// <summary>
    /// Defines event arguments for the event changing the File value of an ValdaBex service.
    /// </summary>
    public class AwnFileEventArgs : AwnSendEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ValdaBex.AwnFileEventArgs" /> class.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnFileEventArgs(IAwnSend e) : base(e) { }

        /// <summary>
        /// Gets the File value.
        /// </summary>
        public IAwnFile File { [MethodImpl(MethodImplOptions.NoInlining)] get { if (Send != null && Send.Data is IAwnFile) { return Send.Data as IAwnFile; } return null; } }
    }
}
