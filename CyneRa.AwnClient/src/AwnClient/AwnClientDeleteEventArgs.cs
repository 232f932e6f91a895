/*
 * Immutable event data carrying an IAwnSend and a selection flag, both fixed at construction and
 * exposed only through read-only properties.
 */
using System;
using CyneRa.AwnCore.Interfaces;

namespace CyneRa.AwnClient
{
    public sealed class AwnClientDeleteEventArgs : EventArgs
    {
        private readonly bool selected;
        private readonly IAwnSend send;
        public AwnClientDeleteEventArgs(IAwnSend send, bool selected) { this.send = send; this.selected = selected; }
        public bool Selected { get { return this.selected; } }
        public IAwnSend Send { get { return this.send; } }
    }
}
