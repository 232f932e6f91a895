/*
 * Holds five status values for a client, fixed once by the constructor and never changed
 * afterwards, since every field is readonly. Each accessor returns one stored field as is:
 * SortProcess the message, InterruptProcess the permission, RestartProcess canCheck, VerifyProcess
 * canOperate, and Version the version.
 */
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
        /// Stores the arguments without checking them, so a null message or any int permission or
        /// version passes through unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal Wrapper(string message, bool canCheck, bool canOperate, int permission, int version)
        {
            m_Message = message;
            m_CanCheck = canCheck;
            m_CanOperate = canOperate;
            m_Permission = permission;
            m_Version = version;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal string SortProcess()
        {
            return m_Message;
        }

        private readonly string m_Message;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal int InterruptProcess()
        {
            return m_Permission;
        }

        private readonly int m_Permission;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool RestartProcess()
        {
            return m_CanCheck;
        }

        private readonly bool m_CanCheck;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool VerifyProcess()
        {
            return m_CanOperate;
        }

        private readonly bool m_CanOperate;

        internal int Version { [MethodImpl(MethodImplOptions.NoInlining)] get => m_Version; }

        private readonly int m_Version;
    }
}
