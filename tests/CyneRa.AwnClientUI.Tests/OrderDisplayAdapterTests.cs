/*
 * Tests the order display adapter, covering: - which rows show a vehicle and which row is
 * highlighted; - how header clicks sort the client's list; - which state image each row paints and
 * how it is scaled; - mouse selection, foreign orders under ShowAllOrders, and the column widths
 * the client saves. Joined feeds the adapter its lists directly, while the larger test drives an
 * AwnOrderClient over Net. StateImage swaps in coloured images by reflection, paints one cell and
 * maps the colour back to an image index.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CyneRa.AwnClient;
using CyneRa.AwnClient.DataGrid;
using CyneRa.AwnCollection;
using CyneRa.AwnCore;
using Xunit;

public class OrderDisplayAdapterTests
{
    /// <summary>Paints the adapter's own state column for a row and tells which of twelve
    /// distinctly coloured stand-in images it drew (the shipped ones are blank), or -1.</summary>
    private static int StateImage(AwnOrderDisplayAdapter adapter, int row, int x)
    {
        System.Windows.Forms.DataGrid grid = Net.Grid(adapter);
        // The third grid column is the state column.
        DataGridStateColumn column = (DataGridStateColumn)grid.TableStyles[0].GridColumnStyles[2];
        // Image i is filled with red 20 times i and no green: image 3 has red 60, so a pixel
        // reading back red 60 means index 3.
        Bitmap[] images = Enumerable.Range(0, 12).Select(i => { Bitmap b = new Bitmap(16, 16); using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.FromArgb(255, 20 * i, 0, 0)); return b; }).ToArray();
        // Overwrites the column's private image array so the painted colour identifies which image
        // was drawn.
        typeof(DataGridStateColumn).GetField("_StateImages", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(column, images);
        using (Bitmap canvas = new Bitmap(50, 20))
        {
            // Paints the cell for the given row over a white background, taking the row from the
            // CurrencyManager of the grid's DataSource.
            using (Graphics g = Graphics.FromImage(canvas))
                typeof(DataGridStateColumn).GetMethod("Paint", BindingFlags.NonPublic | BindingFlags.Instance, null,
                    new[] { typeof(Graphics), typeof(Rectangle), typeof(CurrencyManager), typeof(int), typeof(Brush), typeof(Brush), typeof(bool) }, null)
                    .Invoke(column, new object[] { g, new Rectangle(0, 0, 50, 20), (CurrencyManager)grid.BindingContext[grid.DataSource], row, Brushes.White, Brushes.Black, false });
            Color c = canvas.GetPixel(x, 10);
            // The white background has green 255 and no image has any green, so green 255 means
            // nothing was drawn at x; otherwise red divided by 20 gives the index, e.g. red 220
            // gives 11.
            return c.G == 255 ? -1 : c.R / 20;
        }
    }

    /// <summary>An adapter given lists as the client gives them: orders A, B and C, and a vehicle for A.</summary>
    private static AwnOrderDisplayAdapter Joined()
    {
        AwnSameRefCollection orders = new AwnSameRefCollection();
        foreach (string no in new[] { "A", "B", "C" })
            orders.Add(Net.Order(no, 1, AwnOrderState.New, "O"));
        AwnSameRefCollection vehicles = new AwnSameRefCollection();
        vehicles.Add(new AwnSend { Reference = new AwnReference { Id = AwnReferenceId.Vehicle, Reference = "LPA", LicensePlate = "LPA" }, Data = new AwnVehicle { LicensePlate = "LPA" } });
        // AllList and the displayed list are the same collection here.
        AwnOrderDisplayAdapter adapter = new AwnOrderDisplayAdapter { AllList = orders };
        adapter.SetList(orders);
        adapter.SetVehicleList(vehicles);
        return adapter;
    }

    [Fact]
    public void MarksTheOrderThatHasAVehicle()
    {
        using (AwnOrderDisplayAdapter adapter = Joined())
        {
            adapter.Refresh();
            // Of A, B and C, only A reports a vehicle from the one-entry vehicle list.
            Assert.Equal(new[] { true, false, false }, ((ArrayList)Net.Grid(adapter).DataSource).Cast<AwnSendContainer>().Select(r => r.HasVehicle));
        }
    }

    [Fact]
    public void HighlightsOnlyTheRowAtIndex()
    {
        using (Net net = new Net())
        {
            AwnOrderDisplayAdapter adapter = Joined();
            net.Show(adapter);
            adapter.Index = 0;
            adapter.Refresh();
            // Moving Index from 0 to 2 must clear the highlight on row 0 as well as set it on row
            // 2.
            adapter.Index = 2;
            adapter.Refresh();
            System.Windows.Forms.DataGrid grid = Net.Grid(adapter);
            Assert.Equal(new[] { false, false, true }, Enumerable.Range(0, 3).Select(grid.IsSelected));
        }
    }

    [Fact]
    public void ShowsOrders_DrawsStates_SelectsAndSortsByClick_ReportsColumnWidths()
    {
        using (Net net = new Net())
        {
            // Five orders at positions 1 to 5: A is active at another location, C finished Nok, D
            // paused, and E belongs to the FOREIGN DId.
            net.Peer.Send(Net.Order("B", 1, AwnOrderState.Active, net.OrderDId, net.DLoc));
            net.Peer.Send(Net.Order("A", 3, AwnOrderState.Active, net.OrderDId, "ELSEWHERE"));
            net.Peer.Send(Net.Order("C", 2, AwnOrderState.Finished, net.OrderDId, result: AwnResult.Nok));
            net.Peer.Send(Net.Order("D", 4, AwnOrderState.Paused, net.OrderDId));
            net.Peer.Send(Net.Order("E", 5, AwnOrderState.Aborted, "FOREIGN"));
            AwnOrderClient client = new AwnOrderClient { SynchronizationContext = net, ConfigFile = net.Config, ListSaveDir = net.Dir, Timeout = 1000 };
            AwnOrderDisplayAdapter adapter = new AwnOrderDisplayAdapter();
            net.Show(adapter);
            client.DisplayAdapter = adapter;
            // Active is set between BeginInit and EndInit; Drain then pumps the activation and,
            // after QueryOrder, the answers.
            client.BeginInit();
            client.Active = true;
            client.EndInit();
            net.Drain();
            client.QueryOrder(string.Empty, -5);
            net.Drain();

            System.Windows.Forms.DataGrid grid = Net.Grid(adapter);
            Func<string[]> rows = () => ((ArrayList)grid.DataSource).Cast<AwnSendContainer>().Select(r => r.Order).ToArray();
            Assert.Equal(client.OrderList.Select(s => s.Reference.Order), rows());
            // E, sent under the FOREIGN DId, stays out until ShowAllOrders.
            Assert.Equal(4, rows().Length);

            // Header clicks sort the client's list by the clicked column; the grid shows the new order.
            Net.ClickHeader(grid, 0);
            Assert.Equal(AwnCollectionSortKey.ByOrder, client.SortKey);
            Assert.Equal(new[] { "A", "B", "C", "D" }, rows());
            Net.ClickHeader(grid, 1);
            Assert.Equal(AwnCollectionSortKey.ByPosition, client.SortKey);
            // Positions are B 1, C 2, A 3, D 4.
            Assert.Equal(new[] { "B", "C", "A", "D" }, rows());

            // Every bitmap returned for height 20 is 20 pixels high.
            Assert.All(adapter.GetBitmapsFromHeight(20), b => Assert.Equal(20, b.Height));
            // State images: active here, finished with error, active elsewhere (locked), paused;
            // FitProportionally scales the 16x16 image to the 20 high cell, NoResize does not.
            Assert.Equal(new[] { ImageConstants.ImageActive, ImageConstants.ImageFinishedError, ImageConstants.ImageActiveLocked, ImageConstants.ImagePause },
                Enumerable.Range(0, 4).Select(i => StateImage(adapter, i, 2)));
            // x 18 lies beyond the unscaled 16 pixel image, so a colour there shows the image was
            // stretched to the 20 pixel cell; with NoResize the same pixel stays background.
            Assert.Equal(ImageConstants.ImageActive, StateImage(adapter, 0, 18));
            adapter.ImageDrawOption = GridImageCellDrawOption.NoResize;
            Assert.Equal(-1, StateImage(adapter, 0, 18));

            // A click on a cell selects its row.
            Rectangle cell = grid.GetCellBounds(2, 1);
            // Clicks 3 pixels inside the cell at row 2, column 1; that row must become selected
            // and current.
            Net.Click(grid, cell.X + 3, cell.Y + 3);
            Assert.True(grid.IsSelected(2));
            Assert.Equal(2, grid.CurrentRowIndex);

            // All orders: the foreign one too, only the client's own ones marked (shown bold).
            client.ShowAllOrders = true;
            net.Drain();
            AwnSendContainer[] all = ((ArrayList)grid.DataSource).Cast<AwnSendContainer>().ToArray();
            // E, the foreign order, is now among the rows; it alone is not marked as matching, and
            // its row paints the abort image.
            Assert.Equal(5, all.Length);
            Assert.Equal(new[] { "E" }, all.Where(r => !r.MatchingOrder).Select(r => r.Order));
            Assert.Equal(ImageConstants.ImageAbort, StateImage(adapter, Array.FindIndex(all, r => r.Order == "E"), 2));

            // The widths the client saves on deactivation are the adapter's.
            adapter.ColumnWidths = new[] { 80, 30, 60, 90, 210 };
            client.Active = false;
            net.Drain();
            // One file in the save directory must hold, after its first line, a 5 matching the
            // number of widths and then the five widths in order.
            Assert.Contains(Directory.GetFiles(net.Dir), f => File.ReadAllLines(f).Skip(1).SequenceEqual(new[] { "5", "80", "30", "60", "90", "210" }));
            client.Dispose();
        }
    }
}
