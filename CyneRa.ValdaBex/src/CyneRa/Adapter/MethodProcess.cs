using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CyneRa.Candidates;

#nullable disable
namespace CyneRa.Adapter;

/// <summary>
/// AllowMultiple lets the attribute appear several times on one target. Inherited = false keeps
/// derived types from picking it up.
/// </summary>
[ComVisible(true)]
[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter | AttributeTargets.Delegate, AllowMultiple = true, Inherited = false)]
internal sealed class MethodProcess : Attribute
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static MethodProcess()
    {
    }
    internal static bool StartVisitor() { return true; }
    internal static bool ManageVisitor() { return false; }
    private bool _InvocationProcess;

    /// <summary>
    /// Each flag has a getter and setter pair backed by its own field. All flags start false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public bool RegisterFactory() => _InvocationProcess;
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public void RevertFactory(bool e) { _InvocationProcess = e; }
    private bool _DicProcess;

    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public bool StartInitializer() => _DicProcess;
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public void DefineInitializer(bool e) { _DicProcess = e; }
    private bool callbackProcess;

    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public bool SetInitializer() => callbackProcess;

    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public void ViewInitializer(bool e) { callbackProcess = e; }
    private string specificationProcess;

    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public string InstantiateInitializer() => specificationProcess;

    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public void AssetInitializer(string e) { specificationProcess = e; }
}
