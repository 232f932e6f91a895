/*
 * Tests AwnHistoryClient against the Net fixture. Peers named after result stations store AsaStop
 * results and a closing AsaResult "Z". A started client queries them, and the tests check the end
 * counts passed to QueryEndedEvent, the order of ResultList and what the client sends back to a
 * station. Queries answer asynchronously, so each step waits through net.Context.RunUntil on a
 * count kept by an event handler, and Drain lets pending work finish before a peer's Received list
 * is read. HistoryGrid and HistoryListViewModel take the list through the display adapter, and
 * column widths are checked coming back from a file or from isolated storage.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using CyneRa.AwnClient;
using CyneRa.AwnClient.Interface;
using CyneRa.AwnClient.ViewModel;
using CyneRa.AwnCollection;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using Xunit;

namespace CyneRa.AwnClient.Tests
{
    /// <summary>A history grid that only keeps what the client hands it.</summary>
    internal sealed class HistoryGrid : IHistoryDisplayAdapter, IGridAdapter
    {
        public int Index { get; set; }
        public string OwnDisplayLocation { get; set; }
        public string OwnDLoc { get; set; }
        /// <summary>
        /// Set only through SetList, so a test sees exactly the collection the client handed to the
        /// adapter.
        /// </summary>
        public AwnSameRefCollection List { get; private set; }
        /// <summary>
        /// The client both reads and writes this: widths held here before deactivation reappear in
        /// a fresh grid after the next start, and widths from a saved file are written into it on
        /// activation.
        /// </summary>
        public int[] ColumnWidths { get; set; }
        public void SetList(AwnSameRefCollection list) => List = list;
        /// <summary>
        /// Does nothing; the tests read List and ColumnWidths directly instead of a redrawn
        /// display.
        /// </summary>
        public void Refresh() { }
    }

    public class HistoryClientTests
    {
        /// <summary>
        /// Builds one stored result with reference id AsaResultTime. Its Reference "X" + net.Id is
        /// the value Query asks for by default, its Order is the result's number, and its data is a
        /// file named after that number in net.Dir.
        /// </summary>
        private static IAwnSend Result(Net net, string no, AwnOperation operation)
        {
            return new AwnSend
            {
                Reference = new AwnReference { Id = AwnReferenceId.AsaResultTime, Reference = "X" + net.Id, Order = no },
                Pos = net.Pos,
                Operation = operation,
                Data = AwnFactory.CreateAwnFile(Path.Combine(net.Dir, no)),
            };
        }

        /// <summary>A result station (R or S, logged in under that service's DId) stores its results
        /// (AsaStop, one after the other in time) and then the AsaResult "Z" that ends an answer.
        /// The network manager answers that service's query from these.</summary>
        private static Peer Results(Net net, string station, params string[] orders)
        {
            // The station letter plus net.Id, e.g. "R" + Id, is the DId the peer logs in under; a
            // query for one device passes the same name.
            Peer r = net.Peer(station + net.Id);
            foreach (string no in orders)
            {
                r.Service.Send(Result(net, no, AwnOperation.AsaStop));
                // The short pause gives each result a later time than the one before, so the
                // list's date order follows the send order: S sending "2" then "1" lists "2"
                // first.
                Thread.Sleep(2);
            }
            // "Z" goes last as an AsaResult; it ends this station's answer and is listed after its
            // results, but the running count does not include it.
            r.Service.Send(Result(net, "Z", AwnOperation.AsaResult));
            return r;
        }

        /// <summary>
        /// QueryEndedEvent is subscribed and the adapter set before Net.Start, so no end is missed
        /// and the adapter gets restored widths on activation; ended receives e.Count of each
        /// finished query in order.
        /// </summary>
        private static AwnHistoryClient Started(Net net, List<int> ended, bool isolatedStorage = false, IHistoryDisplayAdapter adapter = null)
        {
            AwnHistoryClient c = net.History(isolatedStorage);
            c.QueryEndedEvent += (s, e) => ended.Add(e.Count);
            c.DisplayAdapter = adapter;
            Net.Start(c);
            return c;
        }

        /// <summary>
        /// Notes how many queries had ended, starts one and runs the context until exactly one more
        /// has ended. A null device asks every result service; value defaults to "X" + net.Id,
        /// which Result gives every stored result.
        /// </summary>
        private static void Query(Net net, AwnHistoryClient c, List<int> ended, string device = null, string value = null)
        {
            int before = ended.Count;
            c.QueryResult(device, value ?? "X" + net.Id, new AwnDateTime());
            net.Context.RunUntil(() => ended.Count == before + 1);
        }

        /// <summary>
        /// Order numbers in list order, including each "Z", which the assertions compare as arrays.
        /// </summary>
        private static string[] Orders(AwnHistoryClient c) => c.ResultList.Select(m => m.Reference.Order).ToArray();

        [Fact]
        public void Activation_IsRefusedWithoutLicence_AndStartsThroughISupportInitialize()
        {
            using (Net net = new Net())
            {
                // Widths saved under ListSaveDir (file name: entry 2540) come back on activation.
                File.WriteAllLines(Path.Combine(net.Dir, "2540"), new[] { "2", "40", "50" });
                AwnHistoryClient c = net.History();
                HistoryGrid grid = new HistoryGrid();
                c.DisplayAdapter = grid;

                // Setting Active directly fails because no licence can be read in the test host;
                // either exception type is accepted, and the client must stay inactive.
                Exception refused = Record.Exception(() => c.Active = true);
                Assert.True(refused is NullReferenceException || refused is InvalidOperationException, refused?.ToString());
                Assert.False(c.Active);

                // Net.Start activates where Active = true was refused. The grid then gets OwnDLoc
                // "L" + Id and the widths 40 and 50 from the file; its first line "2" does not
                // come back as a width.
                Net.Start(c);
                Assert.True(c.Active);
                Assert.Equal("L" + net.Id, grid.OwnDLoc);
                Assert.Equal(new[] { 40, 50 }, grid.ColumnWidths);
            }
        }

        [Fact]
        public void QueryResult_AsksEachResultServiceInTurn_FillsTheListByDate_AndEndsByTimeout()
        {
            using (Net net = new Net())
            {
                // S stores "2" then "1", and R stores "3"; each station also ends with its own
                // "Z".
                Results(net, "S", "2", "1");
                Results(net, "R", "3");
                var ended = new List<int>();
                var running = new List<int>();
                var messages = new List<IAwnMessage>();
                int connects = 0;
                AwnHistoryClient c = net.History();
                c.QueryEndedEvent += (s, e) => ended.Add(e.Count);
                c.QueryRunningEvent += (s, e) => running.Add(e.Count);
                c.MessageEvent += (s, e) => messages.Add(e.Message);
                c.ConnectEvent += (s, e) => connects++;
                c.Address = "127.0.0.1";
                Net.Start(c);

                // S, then R (the order rule is not a result service): each its own results, then "Z".
                Query(net, c, ended);
                // QueryRunningEvent reports the running total for each counted result: 1 and 2
                // from S, then 3 from R. The two "Z" entries are listed but not counted, so the
                // query ends with 3.
                Assert.Equal(new[] { 1, 2, 3 }, running);
                Assert.Equal(new[] { 3 }, ended);
                // One connect per service asked: S and R.
                Assert.Equal(2, connects);
                Assert.Equal(new[] { "2", "1", "Z", "3", "Z" }, Orders(c));
                // S and R log in under the DIds of the stations that sent the results: the network manager warns.
                Assert.Equal(2, messages.Count(m => m.Severity == AwnMessageSeverity.Warning));

                // A device id asks only that device's service; a device of no rule ends the query at once.
                Query(net, c, ended, "R" + net.Id);
                // Asking only R gives its single counted result and one further connect.
                Assert.Equal(1, ended[1]);
                Assert.Equal(3, connects);
                Query(net, c, ended, "UNKNOWN");
                // A device that belongs to no rule ends the query with 0.
                Assert.Equal(0, ended[2]);
                // The configured network-manager address stays for every service and query.
                Assert.Equal("127.0.0.1", c.Address);

                // Nothing answers: the query ends by timeout with -1; DeleteOnQuery emptied the list.
                c.Timeout = 300;
                c.DeleteOnQuery = true;
                Query(net, c, ended, value: "NONE" + net.Id);
                // -1 marks an end by timeout rather than a count of results.
                Assert.Equal(-1, ended[3]);
                Assert.Empty(c.ResultList);
            }
        }

        [Fact]
        public void AbortQuery_StopsAfterTheNextItem()
        {
            using (Net net = new Net())
            {
                // R stores "1", "2" and "3", then "Z".
                Results(net, "R", "1", "2", "3");
                var ended = new List<int>();
                var running = new List<int>();
                AwnHistoryClient c = Started(net, ended);
                c.QueryRunningEvent += (s, e) => running.Add(e.Count);

                c.QueryResult("R" + net.Id, "X" + net.Id, new AwnDateTime());
                // The abort is issued once the first counted result has been reported. The item
                // already underway still arrives, so the query ends with 2 and lists "1" and "2"
                // but no "Z".
                net.Context.RunUntil(() => running.Count == 1);
                c.AbortQuery();
                net.Context.RunUntil(() => ended.Count == 1);
                // Draining after the end shows that nothing more is added to the list once the
                // query has stopped.
                net.Context.Drain();
                Assert.Equal(new[] { 2 }, ended);
                Assert.Equal(new[] { "1", "2" }, Orders(c));
            }
        }

        [Fact]
        public void DeleteResult_RemovesTheEntry_AndOnTheServerSendsTheEmptyAsaResult()
        {
            using (Net net = new Net())
            {
                Peer r = Results(net, "R", "1", "2");
                var ended = new List<int>();
                AwnHistoryClient c = Started(net, ended);
                Query(net, c, ended, "R" + net.Id);

                // false removes entry 0 ("1") from the local list only.
                c.DeleteResult(0, false);
                Assert.Equal(new[] { "2", "Z" }, Orders(c));
                // true also sends the removal of "2" to the station, as the Received check below
                // shows.
                c.DeleteResult(0, true);
                Assert.Equal(new[] { "Z" }, Orders(c));

                net.Context.Drain();
                // Exactly one send with the "X" reference reached R, so the local-only delete
                // before sent nothing. That send is an AsaResult for "2" with empty AwnData.
                IAwnSend sent = Assert.Single(r.Received, m => m.Reference.Reference == "X" + net.Id);
                Assert.Equal(AwnOperation.AsaResult, sent.Operation);
                Assert.Equal("2", sent.Reference.Order);
                Assert.Equal(string.Empty, Assert.IsType<AwnData>(sent.Data).Data);
                // The network manager has removed "2": the next query does not bring it back.
                Query(net, c, ended, "R" + net.Id);
                Assert.Equal(1, ended[1]);
                Assert.Equal(new[] { "1", "Z" }, Orders(c));
            }
        }

        [Fact]
        public void AnAsaErrorCountsAndEndsTheAnswer_AndAResultOfNoRuleIsDeletedOnlyHere()
        {
            using (Net net = new Net())
            {
                // R stores one AsaStop and ends with an AsaError "E" instead of a "Z".
                Peer r = net.Peer("R" + net.Id);
                r.Service.Send(Result(net, "1", AwnOperation.AsaStop));
                Thread.Sleep(2);
                r.Service.Send(Result(net, "E", AwnOperation.AsaError));
                Peer q = net.Peer("Q" + net.Id);
                var ended = new List<int>();
                AwnHistoryClient c = Started(net, ended);
                // The query is not awaited here, so Q's send below arrives while R's service is
                // still connected.
                c.QueryResult("R" + net.Id, "X" + net.Id, new AwnDateTime());
                // A result that station Q sends while R's service is connected is listed too.
                q.Service.Send(Result(net, "Q", AwnOperation.AsaStop));
                net.Context.RunUntil(() => ended.Count == 1);
                // Three counted entries: "1", "E" and Q's result. The AsaError is counted and also
                // ends the answer.
                Assert.Equal(3, ended[0]);

                // Index 2 is Q's result. Deleting it with true removes it from the list, yet Q
                // receives nothing, since Q belongs to no rule.
                c.DeleteResult(2, true);
                net.Context.Drain();
                Assert.Equal(new[] { "1", "E" }, Orders(c));
                Assert.DoesNotContain(q.Received, m => m.Reference.Reference == "X" + net.Id);
            }
        }

        [Fact]
        public void ClearList_RaisesDataChanged_AndWidthsGoToIsolatedStorageOnDeactivation()
        {
            using (Net net = new Net())
            {
                Results(net, "R", "1");
                var ended = new List<int>();
                // Isolated storage is used and the grid already holds widths 7, 8 and 9, which
                // deactivation must save.
                AwnHistoryClient first = Started(net, ended, true, new HistoryGrid { ColumnWidths = new[] { 7, 8, 9 } });
                Query(net, first, ended, "R" + net.Id);
                int changed = 0;
                // Subscribed after the query, so only ClearList is counted, and it raises the
                // event exactly once.
                first.DataChangedEvent += (s, e) => changed++;
                first.ClearList();
                Assert.Empty(first.ResultList);
                Assert.Equal(1, changed);
                // Deactivation stores the grid's widths in isolated storage.
                first.Active = false;

                HistoryGrid grid = new HistoryGrid();
                // A second client on isolated storage writes the saved widths into a fresh grid on
                // start.
                Started(net, ended, true, grid);
                Assert.Equal(new[] { 7, 8, 9 }, grid.ColumnWidths);
            }
        }

        [Fact]
        public void HistoryListViewModel_MirrorsTheResultList()
        {
            using (Net net = new Net())
            {
                Results(net, "R", "1", "2");
                var ended = new List<int>();
                HistoryListViewModel vm = new HistoryListViewModel();
                var actions = new HashSet<NotifyCollectionChangedAction>();
                // The view model is the display adapter itself. CollectionChanged is subscribed
                // after the start, so only changes from the queries onward are collected.
                AwnHistoryClient c = Started(net, ended, adapter: vm);
                vm.CollectionChanged += (s, e) => actions.Add(e.Action);

                // The first answer adds the results, the second replaces them.
                Query(net, c, ended, "R" + net.Id);
                Query(net, c, ended, "R" + net.Id);
                // Mirrors compares the client's ResultList with the view model entry by entry.
                ViewModelTests.Mirrors(c.ResultList, vm);
                // Each item carries the client's own location "L" + net.Id.
                Assert.Equal("L" + net.Id, vm[0].OwnLocation);
                Assert.Equal(new[] { NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Replace }, actions.ToArray());

                // Assigning SortKey its own value still resorts the list, after which "Z" is first
                // and the view model still mirrors it.
                c.SortKey = c.SortKey;
                Assert.Equal("Z", vm[0].Order);
                ViewModelTests.Mirrors(c.ResultList, vm);
                c.DeleteResult(1, false);
                ViewModelTests.Mirrors(c.ResultList, vm);
                c.ClearList();
                Assert.Empty(vm);
                // NotifyCollectionChangedAction has five values, so the sort, the delete and the
                // clear together raised the remaining Move, Remove and Reset.
                Assert.Equal(5, actions.Count);
            }
        }
    }
}
