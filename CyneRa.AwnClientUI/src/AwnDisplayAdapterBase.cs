using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CyneRa.AwnClient.Interface;
using CyneRa.AwnCollection;

namespace CyneRa.AwnClient
{
	/// <summary>
	/// Control holding the DataGrid that the display adapters fill, one AwnSendContainer per row
	/// of the list set through SetList.
	/// </summary>
	public abstract class AwnDisplayAdapterBase : UserControl, IAdapterBase, IGridAdapter
	{
		/// <summary>
		/// Resource names of the state images, in ImageConstants order.
		/// </summary>
		private static readonly string[] m_Images =
		{
			"abort", "active", "activelocked", "car", "finished", "finisheddanger", "finishederror",
			"finishedok", "finishedwarning", "new", "notcompleted", "pause"
		};

		protected readonly System.Windows.Forms.DataGrid _Attr;
		protected AwnSameRefCollection m_Prototype;
		protected ArrayList model;
		protected string _Customer;
		protected DataGridLineStyle interceptor;
		private int m_Index;

		//-------------------------------------------------------------------------
		protected AwnDisplayAdapterBase()
		{
			m_Index = -1;
			model = new ArrayList();
			interceptor = DataGridLineStyle.Solid;
			_Attr = new System.Windows.Forms.DataGrid();
			_Attr.Dock = DockStyle.Fill;
			Controls.Add(_Attr);
		}

		//-------------------------------------------------------------------------
		public int Index
		{
			get { return m_Index; }
			set { m_Index = value; }
		}

		//-------------------------------------------------------------------------
		public string OwnDisplayLocation
		{
			get { return _Customer; }
			set { _Customer = value; }
		}

		//-------------------------------------------------------------------------
		public AwnSameRefCollection List
		{
			get { return m_Prototype; }
		}

		//-------------------------------------------------------------------------
		/// <summary>
		/// Widths of the table style's columns in their add order.
		/// </summary>
		public int[] ColumnWidths
		{
			get
			{
				GridColumnStylesCollection columns = Columns();
				int[] widths = new int[columns.Count];
				for (int i = 0; i < widths.Length; i++)
					widths[i] = columns[i].Width;
				return widths;
			}
			set
			{
				// A saved list may hold more widths than this grid has columns; the rest are
				// ignored.
				GridColumnStylesCollection columns = Columns();
				for (int i = 0; i < value.Length && i < columns.Count; i++)
					columns[i].Width = value[i];
			}
		}

		//-------------------------------------------------------------------------
		/// <summary>
		/// The table style's columns. InitDataGrid runs on first use only (a second run would add
		/// its handlers again), so header texts the host sets after construction are shown.
		/// </summary>
		private GridColumnStylesCollection Columns()
		{
			if (_Attr.TableStyles.Count == 0)
				InitDataGrid();
			return _Attr.TableStyles[0].GridColumnStyles;
		}

		//-------------------------------------------------------------------------
		/// <summary>
		/// Sets the grid up when the control is created, unless restoring widths already did.
		/// </summary>
		protected override void OnCreateControl()
		{
			base.OnCreateControl();
			Columns();
		}

		//-------------------------------------------------------------------------
		public void SetList(AwnSameRefCollection list)
		{
			m_Prototype = list;
		}

		//-------------------------------------------------------------------------
		public abstract void BuildArray();

		//-------------------------------------------------------------------------
		public abstract void InitDataGrid();

		//-------------------------------------------------------------------------
		/// <summary>
		/// Rebuilds the rows into a new model, binds the grid to it and selects the row at Index.
		/// </summary>
		public override void Refresh()
		{
			// Mono's DataGrid keeps row selection across DataSource changes, so the old model's
			// rows are unselected before the new one is bound.
			for (int i = 0; i < model.Count; i++)
				_Attr.UnSelect(i);
			model = new ArrayList();
			if (m_Prototype != null)
				BuildArray();
			_Attr.DataSource = model;
			if (m_Index >= 0 && m_Index < model.Count)
			{
				_Attr.CurrentRowIndex = m_Index;
				_Attr.Select(m_Index);
			}
			base.Refresh();
		}

		//-------------------------------------------------------------------------
		/// <summary>
		/// Lets the last column take the width the other columns leave free.
		/// </summary>
		public void ResizeDataGrid()
		{
			GridColumnStylesCollection columns = _Attr.TableStyles[0].GridColumnStyles;
			int width = _Attr.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
			for (int i = 0; i < columns.Count - 1; i++)
				width -= columns[i].Width;
			if (width > 0)
				columns[columns.Count - 1].Width = width;
		}

		//-------------------------------------------------------------------------
		/// <summary>
		/// The twelve state images, indexed by ImageConstants, scaled to the given height.
		/// </summary>
		public Bitmap[] GetBitmapsFromHeight(int height)
		{
			Bitmap[] bitmaps = new Bitmap[m_Images.Length];
			for (int i = 0; i < bitmaps.Length; i++)
			{
				using (Stream stream = typeof(AwnDisplayAdapterBase).Assembly.GetManifestResourceStream(
					"CyneRa.AwnClientUI.Net.Resources." + m_Images[i] + ".png"))
				using (Bitmap image = new Bitmap(stream))
					bitmaps[i] = new Bitmap(image, image.Width * height / image.Height, height);
			}
			return bitmaps;
		}
	}
}
