/*
 * Immutable event data pairing an IAwnSend, an IAwnOrder and a file name, all three assigned only
 * in the constructor.
 */
using System;
using CyneRa.AwnCore.Interfaces;

namespace CyneRa.AwnClient
{
    public sealed class AwnClientUpdateEventArgs : EventArgs
    {
        private readonly string fileName;
        private readonly IAwnOrder order;
        private readonly IAwnSend send;
        /// <summary>
        /// Arguments are stored as given with no null checks, so any property may return null.
        /// </summary>
        public AwnClientUpdateEventArgs(IAwnSend send, IAwnOrder order, string fileName) { this.send = send; this.order = order; this.fileName = fileName; }
        public string FileName { get { return this.fileName; } }
        public IAwnOrder Order { get { return this.order; } }
        public IAwnSend Send { get { return this.send; } }
    }
}
