namespace CyneRa.Identifiers
{
    /// <summary>
    /// Called when an AwnWrongStateException is created; its callers show no state for it to
    /// reset, so it does nothing.
    /// </summary>
    internal static class AuthenticationDescriptorID
    {
        internal static void Reset()
        {
        }
    }
}
