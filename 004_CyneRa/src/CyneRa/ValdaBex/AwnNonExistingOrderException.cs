using ValdaBex.Net.Strategies;
using CyneRa.AwnCore.Exceptions;
using CyneRa.Candidates;
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace CyneRa.ValdaBex
{
    /// <summary>
    /// Carries an order-not-found error within the Awn exception hierarchy. The class is sealed and
    /// serializable.
    /// </summary>
    [Serializable]
    public sealed class AwnNonExistingOrderException : AwnException
    {
        private readonly int _Pos;

        public AwnNonExistingOrderException(string message, Exception innerException)
          : base(message, innerException)
        {
            StubProcess.SLV0fFIsptsZtjvFft17();
        }

        /// <summary>
        /// Deserialization needs this constructor. Without it, a serialized instance cannot be
        /// rebuilt.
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
        /// Adds no fields of its own and writes only what the base class stores.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// Hashes the public key token with the "H1" key and compares it to the stored value. On a
        /// mismatch the initializer loops forever, so the first use of this exception type never
        /// completes.
        /// </summary>
        static AwnNonExistingOrderException()
        {
            if (ProcessInitializerCandidate.CountFactory(Convert.ToBase64String(typeof(AwnNonExistingOrderException).Assembly.GetName().GetPublicKeyToken()), "H1") != "oGJRk2OGNlDJ9UrwExVA+TEUa12wN3m+/06EhqVotFM=")
            {
                while (true)
                {
                    ProcessInitializerCandidate.ce4DmfsmSrOT856tDgfrkMb();
                }
            }
        }

        internal static bool RegisterCode()
        {
            return true;
        }

        internal static bool UpdateCode()
        {
            return false;
        }
    }
}
