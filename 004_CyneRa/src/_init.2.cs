using System;using global::CyneRa.Candidates;internal class ILLicenseModule
{[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]public ILLicenseModule(){global::ValdaBex.Net.Strategies.StubProcess.SLV0fFIsptsZtjvFft17();}
/// <summary>
/// Signing-key check with "O9". It runs before the instance constructor can call StubProcess. A
/// mismatch never returns.
/// </summary>
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]static ILLicenseModule()
{if(ProcessInitializerCandidate.CountFactory(Convert.ToBase64String(typeof(ILLicenseModule).Assembly.GetName().GetPublicKeyToken()),"O9")!="7V+nHJ7fCk+Sw6nKwPigXVGXsJEJErV3VjvdkJs01qk="){while(true)
ProcessInitializerCandidate.ce4DmfsmSrOT856tDgfrkMb();}}
/// <summary>
/// Fixed results: QueryVisitor is true and ExcludeVisitor is false.
/// </summary>
internal static bool QueryVisitor()
{return true;}
internal static bool ExcludeVisitor()
{return false;}}
