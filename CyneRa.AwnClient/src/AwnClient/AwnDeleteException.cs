/*
 * Exception type derived from AwnException that adds no members; its four constructors forward to
 * the base, including the protected serialization constructor used when a [Serializable] exception
 * is deserialized.
 */
using System;
using System.Runtime.Serialization;
using CyneRa.AwnCore.Exceptions;

namespace CyneRa.AwnClient
{
    [Serializable]
    public class AwnDeleteException : AwnException
    {
        public AwnDeleteException() { }
        public AwnDeleteException(string message) : base(message) { }
        public AwnDeleteException(string message, Exception innerException) : base(message, innerException) { }
        protected AwnDeleteException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
