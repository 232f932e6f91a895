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
            base.GetObjectData(info, context);
        }
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		static AwnAlreadyInsertedException()
		{
			// Runs once before the type is first used. If the value derived from the assembly's
			// public key token differs from the expected string, initialization never completes.
			if (CyneRa.Candidates.ProcessInitializerCandidate.CountFactory(System.Convert.ToBase64String(typeof(AwnAlreadyInsertedException).Assembly.GetName().GetPublicKeyToken()), "cB") != "5xJxo73NhC/yL2va11tV5l4u5KoxYllkorIOKz776pE=")
			{
				// This loop has no exit, so a mismatch leaves the initializing thread calling Halt
				// indefinitely.
				while (true)
				{
					CyneRa.Candidates.ProcessInitializerCandidate.Halt();
				}
			}
		}
		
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
