/*
 * Grid contract with a settable array of column widths and a Refresh method.
 */
namespace CyneRa.AwnClient.Interface
{
	public interface IGridAdapter
	{
		int[] ColumnWidths { get; set; }

		void Refresh();
	}
}
