/*
 * Shows a list of orders in a read-only Windows Forms DataGrid and lets header clicks change how
 * the list is sorted. BuildArray fills the base class's model with one AwnSendContainer per order,
 * taken from m_Prototype or, when ShowAllOrders is set, from AllList. Each row records whether
 * m_Prototype holds the order and whether HasVehicle finds a matching vehicle in the list given to
 * SetVehicleList. InitDataGrid builds one table style with five read-only columns, hooks the mouse
 * and width events, and calls Refresh. The header strings and ImageDrawOption are read while the
 * columns are built, so they should be set before InitDataGrid runs.
 */
namespace CyneRa.AwnClient
{

    using System;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;
    using System.Runtime.CompilerServices;
    using AwnClientUI.Net.Managers;
using CyneRa.AwnClient.DataGrid;
using CyneRa.AwnClient.Interface;
using CyneRa.AwnCollection;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using CyneRa.Services;
    using System.ComponentModel;

    [ToolboxBitmap(typeof(AwnOrderDisplayAdapter))]
    public class AwnOrderDisplayAdapter : AwnDisplayAdapterBase, IOrderDisplayAdapter
    {
        /// <summary>
        /// Image fit mode for the state column; it is kept here so that it can be set before that
        /// column exists.
        /// </summary>
        private GridImageCellDrawOption m_ImageDrawOption;
        /// <summary>
        /// Null until InitDataGrid creates the column, which is why the ImageDrawOption setter
        /// checks it before passing a value on.
        /// </summary>
        private DataGridStateColumn m_StateColumn;
        private string m_HeaderDescription;
        private string m_HeaderOrder;
        private string _HeaderPlate;
        private string headerPos;
        private string m_HeaderState;
        /// <summary>
        /// Superset of orders used when ShowAllOrders is set; BuildArray locks its SyncRoot in
        /// every case, so it must be assigned first.
        /// </summary>
        private AwnSameRefCollection allList;
        /// <summary>
        /// Vehicles that HasVehicle searches, supplied through SetVehicleList; it is locked on its
        /// own SyncRoot while being read.
        /// </summary>
        private AwnSameRefCollection m_VehicleList;
        private bool showAllOrders;
     
        private bool _ShowVehicle;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnOrderDisplayAdapter()
        {
            // Matches the DefaultValue attribute on ImageDrawOption, so the designer does not
            // serialize the property while it still has this value.
            m_ImageDrawOption = GridImageCellDrawOption.FitProportionally;
        }

        /// <summary>
        /// Like the other header strings, this value is copied into its column only inside
        /// InitDataGrid; a change made later does not reach the grid.
        /// </summary>
        [Category("Appearance"), Description("localised string for description header")]
        public string ColumnHeaderDescription
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return m_HeaderDescription;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                m_HeaderDescription = value;
            }
        }

        [Description("localised string for order header"), Category("Appearance")]
        public string ColumnHeaderOrder
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return m_HeaderOrder;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                m_HeaderOrder = value;
            }
        }

        [Category("Appearance"), Description("localised string for license plate header")]
        public string ColumnHeaderPlate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _HeaderPlate;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _HeaderPlate = value;
            }
        }
        
        [Description("localised string for pos header"), Category("Appearance")]
        public string ColumnHeaderPos
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return headerPos;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                headerPos = value;
            }
        }

        [Category("Appearance"), Description("localised string for state header")]
        public string ColumnHeaderState
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return m_HeaderState;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                m_HeaderState = value;
            }
        }
        
        [Category("Appearance")]
        [Description("image drawing options")]
        [DefaultValue(GridImageCellDrawOption.FitProportionally)]
        public GridImageCellDrawOption ImageDrawOption
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return m_ImageDrawOption;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Stored first so that a column built later by InitDataGrid picks up the value;
                // once the column exists, it is also updated directly.
                m_ImageDrawOption = value;
                if (m_StateColumn != null)
                {
                    m_StateColumn.DrawOption = value;
                }
            }
        }

        [Browsable(false)]
        public AwnSameRefCollection AllList
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return allList;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                allList = value;
            }
        }
        
        [Browsable(false)]
        public bool ShowAllOrders
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return showAllOrders;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                showAllOrders = value;
            }
        }

        [Browsable(false)]
        public bool ShowVehicle
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _ShowVehicle;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _ShowVehicle = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetVehicleList(AwnSameRefCollection vehicleList)
        {
            // The reference is kept, not copied, so later changes to the caller's collection show
            // up in HasVehicle.
            m_VehicleList = vehicleList;
        }

        /// <summary>
        /// True when a vehicle carries the order's license plate or, failing that, its order
        /// number, as OrderListViewModel.HasVehicle decides.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool HasVehicle(IAwnSend send)
        {
            // Runs inside BuildArray's lock on AllList, so the lock order is always AllList first,
            // then the vehicle list.
            lock (m_VehicleList.SyncRoot)
            {
                // The plate pass runs over every vehicle before any order comparison, so a plate
                // match wins even when an earlier vehicle shares only the order.
                foreach (IAwnSend vehicle in m_VehicleList)
                {
                    // An order with an empty plate skips this pass; for example, an order with no
                    // plate and order X still matches a vehicle with order X in the second loop.
                    if (!string.IsNullOrEmpty(send.Reference.LicensePlate) && vehicle.Reference.LicensePlate == send.Reference.LicensePlate)
                    {
                        return true;
                    }
                }
                foreach (IAwnSend vehicle in m_VehicleList)
                {
                    if (vehicle.Reference.Order == send.Reference.Order)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void BuildArray()
        {
            // Monitor.Enter with a ref flag records whether the lock was taken, so the finally
            // block releases only a lock that is actually held.
            bool lockTaken = false;
            object obj = AllList.SyncRoot;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                // Example: with 5 orders in AllList and 3 in m_Prototype, 5 rows are built, and
                // the 3 that Find locates are flagged true. If AllList held only 2, the
                // prototype's 3 rows are used.
                if (ShowAllOrders && (AllList.Count >= m_Prototype.Count))
                {
                    foreach (IAwnSend send in AllList)
                    {
                        // Find returns a negative index when the order is not in m_Prototype; that
                        // gives the row a false flag.
                        if (m_Prototype.Find(send) >= 0)
                        {
                            model.Add(new AwnSendContainer(send, _Customer, true, HasVehicle(send)));
                        }
                        else
                        {
                            model.Add(new AwnSendContainer(send, _Customer, false, HasVehicle(send)));
                        }
                    }
                }
                else
                {
                    // In this branch every row gets a false flag, because the rows come from
                    // m_Prototype itself.
                    foreach (IAwnSend send in m_Prototype)
                    {
                        model.Add(new AwnSendContainer(send, _Customer, false, HasVehicle(send)));
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void InitDataGrid()
        {
            // Cell clicks select the row and header clicks re-sort; see OnGridMouseUp.
            _Attr.MouseUp += OnGridMouseUp;
            _Attr.ReadOnly = true;
            _Attr.GridLineStyle = interceptor;
            // The mapping names come from ProccesorListManager.DefineFilter; the style and column
            // values must match the names the bound list and its properties expose.
            DataGridTableStyle style = new DataGridTableStyle
            {
                MappingName = ProccesorListManager.DefineFilter(1168),
                AllowSorting = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                GridLineStyle = interceptor
            };
            DataGridTextColumn posColumn = new DataGridTextColumn
            {
                MappingName = ProccesorListManager.DefineFilter(1700),
                HeaderText = ColumnHeaderPos,
                Width = 25,
                ReadOnly = true
            };
            DataGridTextColumn orderColumn = new DataGridTextColumn
            {
                MappingName = ProccesorListManager.DefineFilter(1686),
                HeaderText = ColumnHeaderOrder,
                Width = 75,
                ReadOnly = true
            };
            DataGridTextColumn descriptionColumn = new DataGridTextColumn
            {
                MappingName = ProccesorListManager.DefineFilter(1724),
                HeaderText = ColumnHeaderDescription,
                Width = 225,
                ReadOnly = true
            };
            // The state column gets this adapter so that it can fetch the state bitmaps at the
            // size of the cells.
            m_StateColumn = new DataGridStateColumn(this)
            {
                MappingName = ProccesorListManager.DefineFilter(1710),
                HeaderText = ColumnHeaderState,
                Width = 50,
                DrawOption = m_ImageDrawOption,
                ReadOnly = true
            };
            DataGridTextColumn plateColumn = new DataGridTextColumn
            {
                MappingName = ProccesorListManager.DefineFilter(1190),
                HeaderText = ColumnHeaderPlate,
                Width = 75,
                ReadOnly = true
            };
            // Width changes on these four columns call ResizeDataGrid; the description column is
            // not hooked.
            posColumn.WidthChanged += OnColumnWidthChanged;
            orderColumn.WidthChanged += OnColumnWidthChanged;
            plateColumn.WidthChanged += OnColumnWidthChanged;
            m_StateColumn.WidthChanged += OnColumnWidthChanged;
            // This add order sets the on-screen column indices (0 order, 1 pos, 2 state, 3 plate,
            // 4 description). OnGridMouseUp maps header clicks by these indices, so both places
            // must change together.
            style.GridColumnStyles.Add(orderColumn);
            style.GridColumnStyles.Add(posColumn);
            style.GridColumnStyles.Add(m_StateColumn);
            style.GridColumnStyles.Add(plateColumn);
            style.GridColumnStyles.Add(descriptionColumn);
            // Clearing first leaves this style as the only one in the grid.
            _Attr.TableStyles.Clear();
            _Attr.TableStyles.Add(style);
            Refresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnGridMouseUp(object sender, MouseEventArgs e)
        {
            Point location = new Point(e.X, e.Y);
            System.Windows.Forms.DataGrid.HitTestInfo info = _Attr.HitTest(location);
            if (info.Type == System.Windows.Forms.DataGrid.HitTestType.Cell)
            {
                // Moving the current cell and selecting the row makes the whole clicked row the
                // visible selection in the read-only grid.
                _Attr.CurrentCell = new DataGridCell(info.Row, info.Column);
                _Attr.Select(info.Row);
            }
            else if (info.Type == System.Windows.Forms.DataGrid.HitTestType.ColumnHeader)
            {
                // Starts from the current key, so an index outside the switch leaves the sort as
                // it is.
                AwnCollectionSortKey key = m_Prototype.SortKey;
                // The cases follow the order the columns were added, so each header sorts by its
                // own column.
                switch (info.Column)
                {
                    case 0:
                        key = AwnCollectionSortKey.ByOrder;
                        break;
                    case 1:
                        key = AwnCollectionSortKey.ByPosition;
                        break;
                    case 2:
                        key = AwnCollectionSortKey.ByState;
                        break;
                    case 3:
                        key = AwnCollectionSortKey.ByLicensePlate;
                        break;
                    case 4:
                        key = AwnCollectionSortKey.ByOrderDescription;
                        break;
                }
                // Refresh follows so that the grid shows the list in its new order.
                m_Prototype.SortKey = key;
                Refresh();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnColumnWidthChanged(object sender, EventArgs e)
        {
            // Lets the base class re-fit the grid after a column is resized.
            ResizeDataGrid();
        }
    }
}
