using System.Globalization;

namespace CyneRa.Candidates
{
    /// <summary>
    /// Placeholder for the accessor of the hidden-string table, whose texts are not part of the
    /// sources: each entry is returned as its number, so every call yields a distinct, stable string.
    /// </summary>
    internal static class ProcessInitializerCandidate
    {
        internal static string ResolveFactory(int entry)
        {
            return entry.ToString(CultureInfo.InvariantCulture);
        }
    }
}
