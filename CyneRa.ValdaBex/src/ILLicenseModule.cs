/*
 * Keeps no state: creating an instance only calls one static method on StubProcess, and the two
 * static queries ignore all input.
 */
using System;using global::CyneRa.Candidates;internal class ILLicenseModule
{[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]public ILLicenseModule(){global::ValdaBex.Net.Strategies.StubProcess.SLV0fFIsptsZtjvFft17();}
/// <summary>
/// The static constructor's body is empty, so it adds no initialization work of its own.
/// </summary>
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]static ILLicenseModule()
{}
/// <summary>
/// Fixed results: QueryVisitor is true and ExcludeVisitor is false.
/// </summary>
internal static bool QueryVisitor()
{return true;}
internal static bool ExcludeVisitor()
{return false;}}
