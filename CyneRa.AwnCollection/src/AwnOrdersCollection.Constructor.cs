/*
 * Constructs the orders collection and calls UtilsTaskResolver.Warmup before any order groups can
 * be added to it.
 */
using System.Runtime.CompilerServices;
using AwnCollection.Net.Resolver;

// ReSharper disable once CheckNamespace
namespace CyneRa.AwnCollection
{
    public partial class AwnOrdersCollection
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnOrdersCollection() : base()
        {
            UtilsTaskResolver.Warmup();
        }
    }
}
