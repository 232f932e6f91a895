using System.Runtime.CompilerServices;

namespace AwnCollection.Net.Resolver
{
    internal static class UtilsTaskResolver
    {
        /// <summary>
        /// NoInlining keeps this empty method as a separate call that is not folded into its callers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Warmup()
        {
        }
    }
}
