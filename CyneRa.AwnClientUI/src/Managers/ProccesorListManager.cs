using System.Globalization;

namespace AwnClientUI.Net.Managers
{
    /// <summary>
    /// Accessor of the display texts that the code keeps hidden. The table is not part of the
    /// sources, so each entry is given by its number as text: distinct and stable, never decoded.
    /// </summary>
    internal static class ProccesorListManager
    {
        internal static string DefineFilter(int m)
        {
            return m.ToString(CultureInfo.InvariantCulture);
        }
    }
}
