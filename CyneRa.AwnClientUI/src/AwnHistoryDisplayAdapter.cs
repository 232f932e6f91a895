using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using CyneRa.AwnClient.DataGrid;
using CyneRa.AwnClient.Interface;
using CyneRa.AwnCollection;

namespace CyneRa.AwnClient
{
	[ToolboxBitmap(typeof(AwnHistoryDisplayAdapter))]
	public class AwnHistoryDisplayAdapter : AwnDisplayAdapterBase, IHistoryDisplayAdapter, IAdapterBase
	{
		/// <summary>
		/// Bitmaps for the result indicator, in the order LoadResultImages adds them. This is the same
		/// list instance that is handed to the result column.
		/// </summary>
		private readonly ArrayList resultImages;

		//-------------------------------------------------------------------------
		public AwnHistoryDisplayAdapter()
		{
			resultImages = new ArrayList();
			LoadResultImages();
		}

		//-------------------------------------------------------------------------
		[System.ComponentModel.Category("Appearance"),
		 System.ComponentModel.Description("localised string for date/time header")]
		public string ColumnHeaderDateTime { set; get; }

		//-------------------------------------------------------------------------
		[System.ComponentModel.Category("Appearance"),
		 System.ComponentModel.Description("localised string for result header")]
		public string ColumnHeaderResult { set; get; }

		//-------------------------------------------------------------------------
		[System.ComponentModel.Category("Appearance"),
		 System.ComponentModel.Description("localised string for service header")]
		public string ColumnHeaderService { set; get; }

		//-------------------------------------------------------------------------
		[System.ComponentModel.Category("Appearance"),
		 System.ComponentModel.Description("localised string for vehicle header")]
		public string ColumnHeaderVehicle { set; get; }

		//-------------------------------------------------------------------------
		[System.ComponentModel.Browsable(false)]
		public string OwnDLoc { get => OwnDisplayLocation; set => OwnDisplayLocation = value; }

		//-------------------------------------------------------------------------
		public override void BuildArray()
		{
			// Each send is appended to model wrapped with the current customer. Existing entries
			// in model are not removed here.
			foreach (AwnCore.Interfaces.IAwnSend elem in m_Prototype)
				model.Add(new AwnSendContainer(elem, _Customer));
			
		}

		//-------------------------------------------------------------------------
		public override void InitDataGrid()
		{
			DataGridTableStyle tableStyle = new DataGridTableStyle();
			DataGridTextBoxColumn serviceColumn = new DataGridTextColumn();
			DataGridTextBoxColumn vehicleColumn = new DataGridTextColumn();
			DataGridResultColumn resultColumn = new DataGridResultColumn();
			DataGridTextBoxColumn dateTimeColumn = new DataGridTextColumn();

			// must not allow reordering the columns because
			// sorting will be changed from the Method OnGridMouseUp
			_Attr.ReadOnly = true;

			// The DataGrid looks the style up under the bound list's type name, ArrayList here.
			tableStyle.MappingName = nameof(ArrayList);
        	// The grid's own sorting is turned off because header clicks are handled in
        	// OnGridMouseUp, which sorts m_Prototype instead.
        	tableStyle.AllowSorting = false;
        	tableStyle.ReadOnly = true;
        	// Hiding row headers makes the vehicle column the first visible column, index 0.
        	tableStyle.RowHeadersVisible = false; // removes the first column (containing indicator symbols only)
        	tableStyle.GridLineStyle = interceptor;
        	
        	_Attr.GridLineStyle = interceptor;

			// A table style refuses two columns of one mapping name, so each column is mapped to
			// the container property it shows.
			serviceColumn.MappingName = nameof(AwnSendContainer.Service);
			serviceColumn.HeaderText = ColumnHeaderService;
			serviceColumn.Width = 100;
			serviceColumn.ReadOnly = true;

			vehicleColumn.MappingName = nameof(AwnSendContainer.LicensePlate);
			vehicleColumn.HeaderText = ColumnHeaderVehicle;
			vehicleColumn.Width = 75;
			vehicleColumn.ReadOnly = true;

			dateTimeColumn.MappingName = nameof(AwnSendContainer.DateTime);
			dateTimeColumn.HeaderText = ColumnHeaderDateTime;
			dateTimeColumn.Width = 100;
			dateTimeColumn.ReadOnly = true;

			resultColumn.MappingName = nameof(AwnSendContainer.Result);
			resultColumn.HeaderText = ColumnHeaderResult;
			resultColumn.Width = 200;
			resultColumn.ReadOnly = true;
			
			resultColumn.Images = resultImages;

			// Column indices in OnGridMouseUp follow this add order (vehicle 0, service 1, date 2,
			// result 3), not the order the columns were created in. Reordering these lines changes
			// which sort key each header selects.
			tableStyle.GridColumnStyles.Add(vehicleColumn);
			tableStyle.GridColumnStyles.Add(serviceColumn);
			tableStyle.GridColumnStyles.Add(dateTimeColumn);
			tableStyle.GridColumnStyles.Add(resultColumn);

			
			// Clearing first means a repeated call leaves exactly one table style in place instead
			// of stacking styles.
			_Attr.TableStyles.Clear();
			_Attr.TableStyles.Add(tableStyle);

			// Attach event handlers to the DataGrid.
			// Note: if one of the columns is resized, the event gets raised for each column again
			// because the scrollbar must be set and a "resize" is called for each column.
			_Attr.MouseUp += OnGridMouseUp;
			// Only the three text columns trigger a resize. A width change on the result column
			// does not call OnColumnWidthChanged.
			serviceColumn.WidthChanged += OnColumnWidthChanged;
			vehicleColumn.WidthChanged += OnColumnWidthChanged;
			dateTimeColumn.WidthChanged += OnColumnWidthChanged;

			Refresh();
		}

		//-------------------------------------------------------------------------
		private void OnGridMouseUp(object sender, MouseEventArgs mousePosition)
		{
			Point point = new Point(mousePosition.X, mousePosition.Y);
			System.Windows.Forms.DataGrid.HitTestInfo hitTestInformation = _Attr.HitTest(point);

			// must set 'CurrentCell' because otherwise the method 'Select' would select the same
			// row several times. It would not be possible to select (highlight) another row
			if (hitTestInformation.Type == System.Windows.Forms.DataGrid.HitTestType.Cell)
			{
				// CurrentCell is moved before Select so that each click highlights the clicked
				// row.
				_Attr.CurrentCell = new DataGridCell(hitTestInformation.Row, hitTestInformation.Column);
				_Attr.Select(hitTestInformation.Row);
			}

			if (hitTestInformation.Type == System.Windows.Forms.DataGrid.HitTestType.ColumnHeader)
			{
				AwnCollectionSortKey sortKey = m_Prototype.SortKey;

				// A header index outside 0 to 3 leaves the current sort key unchanged, so the
				// refresh below still runs with the old order.
				switch (hitTestInformation.Column)
				{
					case 0:
						sortKey = AwnCollectionSortKey.ByLicensePlate;
						break;
					case 1:
						sortKey = AwnCollectionSortKey.ByDId;
						break;
					case 2:
						sortKey = AwnCollectionSortKey.ByDate;
						break;
					case 3:
						sortKey = AwnCollectionSortKey.ByResultText;
						break;
				}

				// Setting the key alone does not reorder the grid. The refresh is what shows the
				// new order.
				m_Prototype.SortKey = sortKey;
				Refresh();
			}
		}

		//-------------------------------------------------------------------------
		private void LoadResultImages()
		{
			// data used by the DataGridResultColumn used to draw result indicator
			Stream imageStream;

			// The result column takes its images from this list by position. A missing resource is
			// skipped without leaving a gap, so every later image moves down one index.
			imageStream = this.GetType().Assembly.GetManifestResourceStream(
				"CyneRa.AwnClientUI.Net.Resources.statok-ea.gif");
			if (imageStream != null)
				resultImages.Add(new Bitmap(imageStream));

			imageStream = this.GetType().Assembly.GetManifestResourceStream(
				"CyneRa.AwnClientUI.Net.Resources.statok-fb.gif");
			if (imageStream != null)
				resultImages.Add(new Bitmap(imageStream));

			imageStream = this.GetType().Assembly.GetManifestResourceStream(
				"CyneRa.AwnClientUI.Net.Resources.statok-pedit.gif");
			if (imageStream != null)
				resultImages.Add(new Bitmap(imageStream));

			imageStream = this.GetType().Assembly.GetManifestResourceStream(
				"CyneRa.AwnClientUI.Net.Resources.statok-ghost.gif");
			if (imageStream != null)
				resultImages.Add(new Bitmap(imageStream));

			imageStream = this.GetType().Assembly.GetManifestResourceStream(
				"CyneRa.AwnClientUI.Net.Resources.statok-unknown.gif");
			if (imageStream != null)
				resultImages.Add(new Bitmap(imageStream));
		}

		//-------------------------------------------------------------------------
		private void OnColumnWidthChanged(object sender, EventArgs eventArgs)
		{
			ResizeDataGrid();
		}
	}
}
