/*
 * Exception for an order, optionally at a position, that cannot be found. The order string becomes
 * the message of the base AwnException, and the position is exposed through Pos. It is
 * serializable, with the private constructor and GetObjectData both deferring to the base class.
 */
using ValdaBex.Net.Strategies;
using CyneRa.AwnCore.Exceptions;
using CyneRa.Candidates;
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace CyneRa.ValdaBex
{
    [Serializable]
    public sealed class AwnNonExistingOrderException : AwnException
    {
        private readonly int _Pos;

        /// <summary>
        /// Pos is set only by this constructor; the message-based constructor leaves it at 0.
        /// </summary>
        public AwnNonExistingOrderException(string order, int pos)
          : base(order, null)
        {
            StubProcess.SLV0fFIsptsZtjvFft17();
            _Pos = pos;
        }

        public AwnNonExistingOrderException(string message, Exception innerException)
          : base(message, innerException)
        {
            StubProcess.SLV0fFIsptsZtjvFft17();
        }

        /// <summary>
        /// Used by the serialization formatter to rebuild the instance from the base class data.
        /// </summary>
        private AwnNonExistingOrderException(SerializationInfo info, StreamingContext context)
          : base(info, context)
        {
            StubProcess.SLV0fFIsptsZtjvFft17();
        }

        public int Pos
        {
            get
            {
                return _Pos;
            }
        }

        /// <summary>
        /// Demands serialization formatter permission from callers, then lets the base class write
        /// its data.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        static AwnNonExistingOrderException()
        {
        }

        internal static bool RegisterCode()
        {
            // Returns true unconditionally.
            return true;
        }

        internal static bool UpdateCode()
        {
            // Returns false unconditionally.
            return false;
        }
    }
}
