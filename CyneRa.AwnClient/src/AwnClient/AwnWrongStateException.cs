#region Usings

using CyneRa.AwnCore.Exceptions;
using CyneRa.Identifiers;
using System;
using System.Runtime.Serialization;

#endregion Usings

namespace CyneRa.AwnClient
{
    /// <summary>
    /// AwnWrongStateException.
    /// </summary>
    [Serializable]
    public class AwnWrongStateException : AwnException
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">The message.</param>
        public AwnWrongStateException(string message)
      : this(message, null)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="inner">The inner.</param>
        public AwnWrongStateException(string message, Exception inner)
      : base(message, inner)
        {
            // Every instance built with this constructor calls AuthenticationDescriptorID.Reset,
            // and it does so as soon as the exception is created.
            AuthenticationDescriptorID.Reset();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        protected AwnWrongStateException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Deserialising the exception calls the same Reset as the public constructor.
            AuthenticationDescriptorID.Reset();
        }

        #endregion Constructors
    }
}
