using System.Globalization;

namespace CyneRa.Shared
{
    /// <summary>
    /// Accessor of the collection texts that the code keeps hidden. The table is not part of the
    /// sources, so each entry is given by its number as text: distinct and stable, never decoded.
    /// </summary>
    internal static class Facade
    {
        internal static string EnableAuthentication(int m)
        {
            return m.ToString(CultureInfo.InvariantCulture);
        }
    }
}
