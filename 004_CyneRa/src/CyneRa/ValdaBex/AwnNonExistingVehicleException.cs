using ValdaBex.Net.Strategies;
using CyneRa.AwnCore.Exceptions;
using CyneRa.Candidates;
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace CyneRa.ValdaBex
{
    /// <summary>
    /// Carries a vehicle-not-found error within the Awn exception hierarchy. It has no extra data
    /// beyond the message and the inner exception.
    /// </summary>
    [Serializable]
    public sealed class AwnNonExistingVehicleException : AwnException
    {
        public AwnNonExistingVehicleException(string message, Exception innerException)
          : base(message, innerException)
        {
            StubProcess.SLV0fFIsptsZtjvFft17();
        }

        /// <summary>
        /// Deserialization needs this constructor. Without it, a serialized instance cannot be
        /// rebuilt.
        /// </summary>
        private AwnNonExistingVehicleException(SerializationInfo info, StreamingContext context)
          : base(info, context)
        {
            StubProcess.SLV0fFIsptsZtjvFft17();
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// Checks the "a2" hash of the assembly public key token. On a mismatch the initializer
        /// never returns, so constructing or touching this type hangs.
        /// </summary>
        static AwnNonExistingVehicleException()
        {
            if (ProcessInitializerCandidate.CountFactory(Convert.ToBase64String(typeof(AwnNonExistingVehicleException).Assembly.GetName().GetPublicKeyToken()), "a2") != "U+g2o5iDg4WzRsyQsFJVyYIVKSSNnBsgW8+fwmrde3M=")
            {
                while (true)
                {
                    ProcessInitializerCandidate.ce4DmfsmSrOT856tDgfrkMb();
                }
            }
        }

        internal static bool PatchCode()
        {
            return true;
        }

        internal static bool CreateCode()
        {
            return false;
        }
    }
}
