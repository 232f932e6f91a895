/*
 * Defines a sealed, serializable exception derived from AwnException, and every instance
 * constructor, including the deserialization one, calls StubProcess.EnsureInitialized after the
 * base constructor runs. One constructor builds the base from a send object's Reference.Order with
 * no inner exception.
 */
using CyneRa.AwnCore.Exceptions;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security.Permissions;
using ValdaBex.Net.Strategies;

namespace CyneRa.ValdaBex
{
    [Serializable]
    public sealed class AwnAlreadyInsertedException : AwnException
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnAlreadyInsertedException(CyneRa.AwnCore.Interfaces.IAwnSend send) : base(send.Reference.Order, null) {
            StubProcess.EnsureInitialized();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnAlreadyInsertedException(string message, Exception innerException) : base(message, innerException) {
            StubProcess.EnsureInitialized();
        }
        /// <summary>
        /// Used when deserializing. It can be private because the class is sealed, and it repeats
        /// the initialization check from the public constructor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private AwnAlreadyInsertedException(SerializationInfo info, StreamingContext context) : base(info, context) {
            StubProcess.EnsureInitialized();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Serialized state is only what AwnException writes, because this class adds no fields
            // of its own.
            base.GetObjectData(info, context);
        }
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		static AwnAlreadyInsertedException()
		{
		}
		
        /// <summary>
        /// MoveCode always returns true and QueryCode always returns false, and neither reads any
        /// state.
        /// </summary>
        internal static bool MoveCode()
        {
            return true;
        }
        internal static bool QueryCode()
        {
            return false;
        }
    }
}
