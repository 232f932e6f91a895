using System;
using System.Collections.Concurrent;

namespace ValdaBex.Net.Expressions
{
    using System.Runtime.CompilerServices;
    using CyneRa.AwnCore;
    /// <summary>
    /// Holds status values of an ValdaBex client.
    /// </summary>
    internal class Wrapper
    {
        /// <summary>
        /// All status values are readonly, so a Wrapper is a fixed snapshot. Only Version is
        /// exposed as a property; the rest are methods.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal string Message()
        {
            return m_Message;
        }

        private readonly string m_Message;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal int Permission()
        {
            return m_Permission;
        }

        private readonly int m_Permission;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool CanCheck()
        {
            return m_CanCheck;
        }

        private readonly bool m_CanCheck;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool CanOperate()
        {
            return m_CanOperate;
        }

        /// <summary>
        /// CanCheck and CanOperate are separate flags. Neither is derived from Permission here.
        /// </summary>
        private readonly bool m_CanOperate;

        internal int Version { [MethodImpl(MethodImplOptions.NoInlining)] get => m_Version; }

        private readonly int m_Version;
    }
}
