using System;
using System.Linq;

namespace CyneRa.ValdaBex
{
    using System.Runtime.CompilerServices;
    using AwnCore.Interfaces;
    /// <summary>
    /// Defines event arguments for the error event from an ValdaBex service.
    /// </summary>
    public sealed class ValdaBexErrorEventArgs : EventArgs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ValdaBexErrorEventArgs(ValdaBexError error, string message, IAwnMessage innerMessage) { m_Error = error; m_Message = message; m_InnerMessage = innerMessage; }

        /// <summary>
        /// Gets the Error value.
        /// </summary>
        public ValdaBexError Error { [MethodImpl(MethodImplOptions.NoInlining)] get => m_Error; }


        /// <summary>
        /// Gets the InnerMessage value.
        /// </summary>
        public IAwnMessage InnerMessage { [MethodImpl(MethodImplOptions.NoInlining)] get => m_InnerMessage; }


        /// <summary>
        /// Gets the Message value.
        /// </summary>
        public string Message { [MethodImpl(MethodImplOptions.NoInlining)] get => m_Message; }

        /// <summary>
        /// Error, inner message and text are stored separately. A handler must not assume
        /// InnerMessage is present.
        /// </summary>
        private readonly ValdaBexError m_Error;
        private readonly IAwnMessage m_InnerMessage;
        private readonly string m_Message;
    }
}
