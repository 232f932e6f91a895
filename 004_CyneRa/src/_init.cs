using System;using global::CyneRa.Candidates;internal class ActivationEntry{[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]static ActivationEntry()
{if(ProcessInitializerCandidate.CountFactory(Convert.ToBase64String(typeof(ActivationEntry).Assembly.GetName().GetPublicKeyToken()),"R8")!="KPIGMAC1Q3KJqa84shQe+JtNuvplY+Tv01glsAt8w+A="){while(true)
ProcessInitializerCandidate.ce4DmfsmSrOT856tDgfrkMb();}}
/// <summary>
/// Always true, while MoveVisitor is always false.
/// </summary>
internal static bool StopVisitor(){return true;}
internal static bool MoveVisitor(){return false;}}
