/*
 * Tests the history display adapter's grid: column widths and header texts, the rows shown for a
 * queried result list, sorting by header clicks, and dropping a deleted result. Results are first
 * stored by AwnService stations. Queried then starts an AwnHistoryClient bound to the adapter and
 * pumps Net until the query ends. Grid rows are read back through the grid's DataSource as
 * AwnSendContainer items.
 */
using System.Collections;
using System.Linq;
using System.Threading;
using CyneRa.AwnClient;
using CyneRa.AwnCollection;
using CyneRa.AwnCore;
using Xunit;

public class HistoryDisplayAdapterTests
{
    /// <summary>
    /// Builds a result send with a reference number, plate and result text; AsaStop is the default
    /// operation, and AsaResult is passed for the last result of an answer.
    /// </summary>
    private static AwnSend Result(string reference, string plate, string text, AwnOperation operation = AwnOperation.AsaStop)
    {
        Thread.Sleep(20); // the network stamps the time, which keys the result list
        return new AwnSend
        {
            Reference = new AwnReference { Id = AwnReferenceId.AsaResultTime, Reference = reference, LicensePlate = plate },
            Operation = operation,
            Result = text,
        };
    }

    /// <summary>Shows the adapter, joins it to a started history client and queries all results.</summary>
    private static AwnHistoryClient Queried(Net net, AwnHistoryDisplayAdapter adapter)
    {
        // Net serves as the synchronization context and supplies the config file and the save
        // directory.
        AwnHistoryClient client = new AwnHistoryClient { SynchronizationContext = net, ConfigFile = net.Config, ListSaveDir = net.Dir, Timeout = 300, UsedReference = AwnReferenceId.AsaResultTime };
        // The adapter is shown before it is joined to the client.
        net.Show(adapter);
        client.DisplayAdapter = adapter;
        // Active is set between BeginInit and EndInit, so activation takes effect when
        // initialisation ends.
        client.BeginInit();
        client.Active = true;
        client.EndInit();
        bool ended = false;
        // Subscribed before QueryResult so the end of the query cannot be missed; RunUntil keeps
        // pumping until it fires.
        client.QueryEndedEvent += (s, e) => ended = true;
        client.QueryResult(string.Empty, string.Empty, new AwnDateTime());
        net.RunUntil(() => ended);
        return client;
    }

    [Fact]
    public void ShowsItsFourColumns_WithHeaderTextsSetAfterConstruction()
    {
        using (Net net = new Net())
        {
            AwnHistoryDisplayAdapter adapter = new AwnHistoryDisplayAdapter();
            adapter.ColumnHeaderVehicle = "V";
            adapter.ColumnHeaderService = "S";
            adapter.ColumnHeaderDateTime = "D";
            adapter.ColumnHeaderResult = "R";
            net.Show(adapter);
            // The list is keyed by date, which the distinct time stamps from Result rely on.
            AwnSameRefCollection list = new AwnSameRefCollection { UseDateAsKey = true };
            list.Add(Result("X1", "LP1", "a"));
            adapter.SetList(list);
            adapter.Refresh();

            // Vehicle, service and date/time at their own widths, then the result column.
            System.Windows.Forms.DataGrid grid = Net.Grid(adapter);
            // Checks the widths of the first three cells of row 0; the result column's width is
            // not checked.
            Assert.Equal(new[] { 75, 100, 100 }, Enumerable.Range(0, 3).Select(c => grid.GetCellBounds(0, c).Width));
            Assert.Equal(new[] { "V", "S", "D", "R" }, grid.TableStyles[0].GridColumnStyles.Cast<System.Windows.Forms.DataGridColumnStyle>().Select(c => c.HeaderText));
        }
    }

    [Fact]
    public void ShowsResults_AndSortsByHeaderClick()
    {
        using (Net net = new Net())
        using (AwnService r = new AwnService { DId = "R" + net.Id, SynchronizationContext = net, Active = true })
        using (AwnService s = new AwnService { DId = "S" + net.Id, SynchronizationContext = net, Active = true })
        {
            // The result stations R and S store under their services' DIds; an AsaResult ends each answer.
            r.Send(Result("X1", "LP2", "b"));
            s.Send(Result("X2", "LP3", "a", AwnOperation.AsaResult));
            r.Send(Result("X3", "LP1", "c", AwnOperation.AsaResult));
            AwnHistoryDisplayAdapter adapter = new AwnHistoryDisplayAdapter();
            AwnHistoryClient client = Queried(net, adapter);

            System.Windows.Forms.DataGrid grid = Net.Grid(adapter);
            // Reads the rows as reference numbers, in the order the grid's bound list holds them.
            string[] Rows() => ((ArrayList)grid.DataSource).Cast<AwnSendContainer>().Select(r => r.Item.Reference.Reference).ToArray();
            Assert.Equal(client.ResultList.Select(s => s.Reference.Reference), Rows());
            Assert.Equal(3, Rows().Length);

            // Header order: vehicle, service, date, result.
            Net.ClickHeader(grid, 0);
            Assert.Equal(AwnCollectionSortKey.ByLicensePlate, client.ResultList.SortKey);
            // Plates LP1, LP2 and LP3 belong to X3, X1 and X2, giving X3, X1, X2.
            Assert.Equal(new[] { "X3", "X1", "X2" }, Rows());
            Net.ClickHeader(grid, 1);
            // DIds start with R or S, so X2, the only result from S, sorts last; the order of X1
            // and X3 is not checked.
            Assert.Equal(AwnCollectionSortKey.ByDId, client.ResultList.SortKey);
            Assert.Equal("X2", Rows()[2]);
            // Column 3 is the result column; texts a, b and c belong to X2, X1 and X3.
            Net.ClickHeader(grid, 3);
            Assert.Equal(AwnCollectionSortKey.ByResultText, client.ResultList.SortKey);
            Assert.Equal(new[] { "X2", "X1", "X3" }, Rows());
            client.Dispose();
        }
    }

    [Fact]
    public void DropsADeletedResultAtOnce()
    {
        using (Net net = new Net())
        using (AwnService r = new AwnService { DId = "R" + net.Id, SynchronizationContext = net, Active = true })
        {
            r.Send(Result("X1", "LP1", "a"));
            r.Send(Result("X2", "LP2", "b", AwnOperation.AsaResult));
            AwnHistoryDisplayAdapter adapter = new AwnHistoryDisplayAdapter();
            AwnHistoryClient client = Queried(net, adapter);
            // The grid must hold one row right after the call, with no Refresh or pumping in
            // between.
            client.DeleteResult(0, false);
            Assert.Single((ArrayList)Net.Grid(adapter).DataSource);
            client.Dispose();
        }
    }
}
