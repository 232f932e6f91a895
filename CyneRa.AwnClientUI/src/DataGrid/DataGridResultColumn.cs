/*
 * A text grid column that carries an ArrayList of images through the Images property; the code
 * here only stores that list and returns it.
 */
namespace CyneRa.AwnClient.DataGrid
{
    using System.Runtime.CompilerServices;
    using AwnClientUI.Net.Managers;
    using System.Collections;

    public class DataGridResultColumn : DataGridTextColumn
    {
        // Fields
        private ArrayList _Images;

        // Properties
        public ArrayList Images
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _Images;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _Images = value;
            }
        }
    }
}
