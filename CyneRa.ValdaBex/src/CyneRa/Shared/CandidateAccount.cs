namespace CyneRa.Shared
{
    /// <summary>
    /// Placeholder for the second accessor of the same hidden-string table (same numbers), so it
    /// hands over to ProcessInitializerCandidate.
    /// </summary>
    internal static class CandidateAccount
    {
        internal static string ConnectInitializer(int entry)
        {
            return CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(entry);
        }
    }
}
