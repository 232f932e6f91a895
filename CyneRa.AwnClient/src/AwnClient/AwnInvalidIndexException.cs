/*
 * Declares a serializable exception derived from AwnException; each constructor just forwards its
 * arguments to the matching base constructor.
 */
using System;
using System.Runtime.Serialization;

using CyneRa.AwnCore.Exceptions;

namespace CyneRa.AwnClient
{
    /// <summary>
    /// Incapsulation of this application-specified exception types.
    /// </summary>
    [Serializable]
    public class AwnInvalidIndexException : AwnException
    {
        public AwnInvalidIndexException(string message)
            : base(message)
        {
        }

        public AwnInvalidIndexException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor, called by the runtime formatter when the exception is
        /// deserialized.
        /// </summary>
        protected AwnInvalidIndexException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
