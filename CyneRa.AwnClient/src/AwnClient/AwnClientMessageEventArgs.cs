/*
 * Immutable event data wrapping one IAwnMessage, set once in the constructor and exposed
 * read-only.
 */
using System;
using CyneRa.AwnCore.Interfaces;

namespace CyneRa.AwnClient
{
    public sealed class AwnClientMessageEventArgs : EventArgs
    {
        private readonly IAwnMessage message;
        public AwnClientMessageEventArgs(IAwnMessage message) { this.message = message; }
        public IAwnMessage Message { get { return this.message; } }
    }
}
