/*
 * Immutable event data holding a single integer count, fixed at construction.
 */
using System;

namespace CyneRa.AwnClient
{
    public sealed class AwnClientQueryEventArgs : EventArgs
    {
        private readonly int count;
        public AwnClientQueryEventArgs(int count) { this.count = count; }
        public int Count { get { return this.count; } }
    }
}
