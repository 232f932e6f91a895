using System.Globalization;

namespace CyneRa.Identifiers
{
    /// <summary>
    /// Accessor of the client texts that the code keeps hidden. The table is not part of the
    /// sources, so each entry is given by its number as text: distinct and stable, never decoded.
    /// </summary>
    internal static class Initializer
    {
        internal static string PublishListener(int m)
        {
            return m.ToString(CultureInfo.InvariantCulture);
        }
    }
}
