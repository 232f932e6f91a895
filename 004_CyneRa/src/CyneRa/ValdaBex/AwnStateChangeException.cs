using CyneRa.AwnCore;
using CyneRa.AwnCore.Exceptions;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace CyneRa.ValdaBex
{
    /// <summary>
    /// Represents a <see cref="AwnStateChangeException"/> that is thrown
    /// when a <see cref="CyneRa.ValdaBex.AwnOrderHandler"/> rejects an order
    /// state change.
    /// </summary>
    [Serializable()]
    public sealed class AwnStateChangeException : AwnException
    {
        readonly AwnOrderState _MockProcess;
        readonly AwnOrderState _InterpreterProcess;

        /// <summary>
        /// Each constructor calls StubProcess.SLV0fFIsptsZtjvFft17 after the base constructor, so
        /// that call also runs when an instance is rebuilt from serialized data.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnStateChangeException(string e, Exception l) : base(e, l) { global::ValdaBex.Net.Strategies.StubProcess.SLV0fFIsptsZtjvFft17(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private AwnStateChangeException(SerializationInfo e, StreamingContext l) : base(e, l) { global::ValdaBex.Net.Strategies.StubProcess.SLV0fFIsptsZtjvFft17(); }
        
        /// <summary>
        /// Adds nothing to the base data. The two state fields are not written here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo e, StreamingContext l) => base.GetObjectData(e, l);

        /// <summary>
        /// Current <see cref="AwnOrderState"/> of
        /// the <see cref="ValdaBex.AwnOrderHandler"/> instance.
        /// </summary>
        public AwnOrderState CurrentState
        {
            // Returns the field as stored. No assignment to it appears in this type, so it keeps
            // the AwnOrderState default unless set elsewhere.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _MockProcess;
        }

        /// <summary>
        /// New <see cref="AwnOrderState"/> that has been
        /// rejected by the <see cref="ValdaBex.AwnOrderHandler"/> instance.
        /// </summary>
        public AwnOrderState NewState
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _InterpreterProcess;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static AwnStateChangeException()
        {
            // Runs once, before the type is first used. The assembly's public key token is passed
            // through CountFactory with "B5" and the result is compared with a fixed string. On a
            // mismatch the loop below never exits, so the first construction or static access of
            // this exception blocks its thread.
            if (global::CyneRa.Candidates.ProcessInitializerCandidate.CountFactory(Convert.ToBase64String(typeof(AwnStateChangeException).Assembly.GetName().GetPublicKeyToken()), "B5") != "Qix3Gg0LpDH6AkZGbmUZcdlnROlMcaGp562BfRmj8oE=")
            {
                while (true)
                    global::CyneRa.Candidates.ProcessInitializerCandidate.ce4DmfsmSrOT856tDgfrkMb();
            }
        }

        /// <summary>
        /// Constant result.
        /// </summary>
        internal static bool ReflectCode() => true;

        internal static bool CheckCode() => false;
    }
}
