/*
 * An empty static constructor plus two parameterless methods that return constant booleans.
 */
using System;using global::CyneRa.Candidates;internal class ActivationEntry{[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]static ActivationEntry()
{}
/// <summary>
/// Reads no state, so every call returns the same value.
/// </summary>
internal static bool StopVisitor(){return true;}
internal static bool MoveVisitor(){return false;}}
