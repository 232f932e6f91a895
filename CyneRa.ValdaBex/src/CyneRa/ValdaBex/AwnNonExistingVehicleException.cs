/*
 * Exception whose message is an order string. It has no fields of its own, so all of its state,
 * including serialization, is handled by AwnException.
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
    public sealed class AwnNonExistingVehicleException : AwnException
    {
        /// <summary>
        /// The order string is passed as the exception message, with no inner exception.
        /// </summary>
        public AwnNonExistingVehicleException(string order)
          : base(order, null)
        {
            StubProcess.SLV0fFIsptsZtjvFft17();
        }

        public AwnNonExistingVehicleException(string message, Exception innerException)
          : base(message, innerException)
        {
            StubProcess.SLV0fFIsptsZtjvFft17();
        }

        /// <summary>
        /// Used by the serialization formatter to rebuild the instance from the base class data.
        /// </summary>
        private AwnNonExistingVehicleException(SerializationInfo info, StreamingContext context)
          : base(info, context)
        {
            StubProcess.SLV0fFIsptsZtjvFft17();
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

        static AwnNonExistingVehicleException()
        {
        }

        internal static bool PatchCode()
        {
            // Returns true unconditionally.
            return true;
        }

        internal static bool CreateCode()
        {
            // Returns false unconditionally.
            return false;
        }
    }
}
