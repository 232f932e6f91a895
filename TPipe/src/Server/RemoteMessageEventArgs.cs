/*
 * Carries one message exchanged with a remote party to event handlers: the remote name, its
 * protocol message type and its text content. Received and sent messages use two classes with the
 * same members, each filled once by its constructor and read-only outside it.
 */
using System;
using TPipe.Communication.Protocol;

namespace TPipe.Server
{
    public class RemoteMessageReceivedEventArgs : EventArgs
    {
        public string RemoteName { get; private set; }
        public MessageType Type { get; private set; }
        public string Content { get; private set; }

        /// <summary>
        /// Arguments are stored unchanged, so a null name or content reaches handlers as null.
        /// </summary>
        public RemoteMessageReceivedEventArgs(string remoteName, MessageType messageType, string content)
        {
            RemoteName = remoteName;
            Type = messageType;
            Content = content;
        }
    }

    /// <summary>
    /// Being a separate type from the received-message args, it cannot be passed where those are
    /// expected.
    /// </summary>
    public class RemoteMessageSentEventArgs : EventArgs
    {
        public string RemoteName { get; private set; }
        public MessageType Type { get; private set; }
        public string Content { get; private set; }

        public RemoteMessageSentEventArgs(string remoteName, MessageType messageType, string content)
        {
            RemoteName = remoteName;
            Type = messageType;
            Content = content;
        }
    }
}
