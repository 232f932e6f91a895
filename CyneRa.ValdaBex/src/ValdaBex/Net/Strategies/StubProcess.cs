using System.Runtime.CompilerServices;

namespace ValdaBex.Net.Strategies;

internal class StubProcess
{
    /// <summary>
    /// NoInlining keeps this empty method as a separate call that is not folded into its callers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Prepare()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SLV0fFIsptsZtjvFft17()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void EnsureInitialized()
    {
    }

    private static bool _ContextProcess;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StubProcess()
    {
    }
}
