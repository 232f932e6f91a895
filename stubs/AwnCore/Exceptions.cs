// Stand-in for the exceptions of the core library CyneRa.AwnCore (not available here):
// the base exception of the product and the two the core library throws.
using System;
using System.Runtime.Serialization;

namespace CyneRa.AwnCore.Exceptions
{
    [Serializable]
    public class AwnException : Exception
    {
        public AwnException() { }

        public AwnException(string message) : base(message) { }

        public AwnException(string message, Exception innerException) : base(message, innerException) { }

        protected AwnException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>Thrown when a service or component is used while it is not active.</summary>
    [Serializable]
    public class AwnNotActiveException : AwnException
    {
        public AwnNotActiveException(string message) : base(message) { }

        protected AwnNotActiveException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>Thrown when no service is configured for a request.</summary>
    [Serializable]
    public class AwnIllegalServiceException : AwnException
    {
        public AwnIllegalServiceException(string message) : base(message) { }

        protected AwnIllegalServiceException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
