/*
 * Carries one received message to event handlers. The message type and its text are set in the
 * constructor, and the private setters keep them read-only after that.
 */
using Newtonsoft.Json;
using System;

namespace TPipe.Communication.Protocol
{
    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageType Type
        {
            get;
            private set;
        }

        public string Content
        {
            get;
            private set;
        }

        public MessageReceivedEventArgs(MessageType messageType, string content)
        {
            Type = messageType;
            Content = content;
        }
    }
}
