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
        readonly AwnOrderState _CurrentState;
        readonly AwnOrderState _NewState;

        /// <summary>
        /// Each constructor calls StubProcess.SLV0fFIsptsZtjvFft17 after the base constructor, so
        /// that call also runs when an instance is rebuilt from serialized data.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnStateChangeException(AwnOrderState currentState, AwnOrderState newState) : base(null, null) { global::ValdaBex.Net.Strategies.StubProcess.SLV0fFIsptsZtjvFft17(); _CurrentState = currentState; _NewState = newState; }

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
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _CurrentState;
        }

        /// <summary>
        /// New <see cref="AwnOrderState"/> that has been
        /// rejected by the <see cref="ValdaBex.AwnOrderHandler"/> instance.
        /// </summary>
        public AwnOrderState NewState
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _NewState;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static AwnStateChangeException()
        {
        }

        /// <summary>
        /// Constant result.
        /// </summary>
        internal static bool ReflectCode() => true;

        internal static bool CheckCode() => false;
    }
}
