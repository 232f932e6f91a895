/*
 * Tests AwnOrderClient on the Net fixture. Peers, and in one test an AwnOrderManagement service,
 * send orders and vehicles; a started client takes them in live or by query. The tests drive
 * selection and the order calls from StartOrder to FinishOrder, checking the state and operation
 * the peer receives and which events fire. Every check after an asynchronous step waits through
 * net.Context.RunUntil or Drain. Find turns an order number into a list index, and that index
 * feeds SelectedOrderIndex and HasVehicle. Later tests cover refusals, the saved lists and widths,
 * resuming or aborting a running order, and the connection echo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CyneRa.AwnClient;
using CyneRa.AwnCollection;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Exceptions;
using CyneRa.AwnCore.Interfaces;
using CyneRa.ValdaBex;
using Xunit;

namespace CyneRa.AwnClient.Tests
{
    public class OrderClientTests
    {
        /// <summary>
        /// Searches from index 0 with false as the last argument. It returns the list index, or a
        /// negative value while the order is not listed, as the wait for "Z" relies on. pos is only
        /// an output here; the search test shows it set to the order's Pos.
        /// </summary>
        private static int Find(AwnOrderClient c, string no)
        {
            int pos = -5;
            return c.SearchOrder(0, no, ref pos, false);
        }

        [Fact]
        public void Activation_IsRefusedWithoutLicence_AndStartsThroughISupportInitialize()
        {
            using (Net net = new Net())
            {
                AwnOrderClient c = net.Client();
                int connects = 0;
                var ended = new List<int>();
                c.ConnectEvent += (s, e) => connects++;
                c.QueryEndedEvent += (s, e) => ended.Add(e.Count);
                // QueryOnStart makes activation run a query, whose end the wait below needs;
                // Timeout bounds that query.
                c.QueryOnStart = true;
                c.Timeout = 300;

                // The licence reader looks for the resource in the entry assembly: the test host has
                // none (NullReferenceException); a program without the resource gets the
                // InvalidOperationException of Single.
                Exception refused = Record.Exception(() => c.Active = true);
                Assert.True(refused is NullReferenceException || refused is InvalidOperationException, refused?.ToString());
                Assert.False(c.Active);

                // Net.Start succeeds where Active = true was refused. The wait needs both the
                // single connect and the end of the start query.
                Net.Start(c);
                net.Context.RunUntil(() => connects == 1 && ended.Count == 1);
                Assert.True(c.Active);
                Assert.Equal("L" + net.Id, c.DataLocation);
                // The start query asks for the hidden "all" value (entry 3044), which no stored send
                // carries: the network manager answers with Cancel, which ends it with no order.
                Assert.Equal(0, ended[0]);
            }
        }

        [Fact]
        public void QueryOrderAndVehicle_FillTheListsFromWhatOthersSent()
        {
            using (Net net = new Net())
            {
                // The order service stores under the DId that the client queries under.
                Peer peer = net.Peer(net.OrderDId);
                // A and C carry the order DId and B a foreign one, so the client counts A and C
                // and only reports B.
                peer.Service.Send(net.Order("A", AwnOrderState.Created, net.OrderDId));
                peer.Service.Send(net.Order("B", AwnOrderState.Created, "FOREIGN"));
                peer.Service.Send(net.Order("C", AwnOrderState.Created, net.OrderDId));
                // The vehicle's plate "LPA" + Id is the one later matched to order A.
                peer.Service.Send(Net.Vehicle("LPA" + net.Id));
                AwnOrderClient c = net.Client();
                var running = new List<int>();
                var ended = new List<int>();
                c.QueryRunningEvent += (s, e) => running.Add(e.Count);
                c.QueryEndedEvent += (s, e) => ended.Add(e.Count);
                Net.Start(c);
                // Lets the start finish before the query is issued.
                net.Context.Drain();

                // An empty order number with net.Pos; as ShowAllOrders shows, the answer holds A,
                // B and C.
                c.QueryOrder(string.Empty, net.Pos);
                net.Context.RunUntil(() => ended.Count == 1);
                // The answer is View, View, Exit (= Result): A counts, foreign B only reports, C
                // counts and ends the query.
                Assert.Equal(new[] { 1, 1 }, running);
                Assert.Equal(2, ended[0]);
                Assert.Equal(new[] { "A", "C" }, c.OrderList.Select(m => m.Reference.Order));
                // ShowAllOrders adds the foreign B to the visible list (3 orders); false hides it
                // again.
                c.ShowAllOrders = true;
                Assert.Equal(3, c.OrderList.Count);
                c.ShowAllOrders = false;

                c.SortKey = AwnCollectionSortKey.ByOrder;
                // After ByOrder is assigned twice, C comes before A, the reverse of the listing
                // order A, C.
                c.SortKey = AwnCollectionSortKey.ByOrder;
                Assert.Equal("C", c.OrderList[0].Reference.Order);

                c.Timeout = 300;
                // The vehicle query ends by timeout with -1, yet the vehicle for A's plate has
                // still been taken in.
                c.QueryVehicle(string.Empty);
                net.Context.RunUntil(() => ended.Count == 2);
                Assert.Equal(-1, ended[1]);
                Assert.True(c.HasVehicle(Find(c, "A")));
                Assert.False(c.HasVehicle(Find(c, "C")));
                // An index past the list throws AwnInvalidIndexException instead of returning
                // false.
                Assert.Throws<AwnInvalidIndexException>(() => c.HasVehicle(5));
                // Selecting A makes Vehicle the vehicle whose plate matches A.
                c.SelectedOrderIndex = Find(c, "A");
                Assert.Equal("LPA" + net.Id, c.Vehicle.LicensePlate);

                // No order matches: the Cancel answer ends the query at once with 0, not by timeout.
                c.DeleteOnQuery = true;
                // Both queries start back to back with DeleteOnQuery set. After the third end, the
                // order list is empty and Vehicle is null.
                c.QueryOrder("NONE", -5);
                c.QueryVehicle("NONE");
                net.Context.RunUntil(() => ended.Count == 3);
                Assert.Equal(0, ended[2]);
                Assert.Empty(c.OrderList);
                Assert.Null(c.Vehicle);
            }
        }

        [Fact]
        public void AbortQuery_EndsTheRunningQueryWithItsCount()
        {
            using (Net net = new Net())
            {
                Peer peer = net.Peer(net.OrderDId);
                foreach (string no in new[] { "A", "B", "C" })
                    peer.Service.Send(net.Order(no, AwnOrderState.Created, net.OrderDId));
                AwnOrderClient c = net.Client();
                var ended = new List<int>();
                // Every QueryRunningEvent calls AbortQuery, so the query ends at its first counted
                // order with 1. The other orders still reach the list, as the wait for three
                // shows, and the Drain confirms that no second end follows.
                c.QueryRunningEvent += (s, e) => c.AbortQuery();
                c.QueryEndedEvent += (s, e) => ended.Add(e.Count);
                Net.Start(c);

                c.QueryOrder(string.Empty, net.Pos);
                net.Context.RunUntil(() => c.OrderList.Count == 3);
                net.Context.Drain();
                Assert.Equal(new[] { 1 }, ended);
            }
        }
    
        /// <summary>Started client with the given orders received live from a peer.</summary>
        private static AwnOrderClient Running(Net net, out Peer peer, params IAwnSend[] orders)
        {
            peer = net.Peer();
            AwnOrderClient c = net.Client();
            Net.Start(c);
            net.Context.Drain();
            foreach (IAwnSend m in orders)
                peer.Service.Send(m);
            net.Context.RunUntil(() => c.OrderList.Count == orders.Length);
            return c;
        }

        /// <summary>
        /// Drains first so every send of the client has reached the peer, then takes the latest
        /// send for that order number.
        /// </summary>
        private static IAwnSend LastSent(Net net, Peer peer, string no)
        {
            net.Context.Drain();
            return peer.Received.Last(m => m.Reference.Order == no);
        }

        [Fact]
        public void RunningAnOrder_StartUpdateFinish_SendTheStateAndRaiseTheEvents()
        {
            using (Net net = new Net())
            {
                AwnOrderClient c = Running(net, out Peer peer, net.Order("A", AwnOrderState.Created, net.OrderDId));
                var events = new List<KeyValuePair<string, AwnOrderState>>();
                c.StartingEvent += (s, e) => events.Add(new KeyValuePair<string, AwnOrderState>("start", e.Order.OrderState));
                c.UpdatingEvent += (s, e) => events.Add(new KeyValuePair<string, AwnOrderState>("update", e.Order.OrderState));
                c.FinishingEvent += (s, e) => events.Add(new KeyValuePair<string, AwnOrderState>("finish", e.Order.OrderState));

                c.SelectedOrderIndex = Find(c, "A");
                // StartOrder sends A to the peer as Processed with operation Query.
                c.StartOrder();
                Assert.Equal(AwnOrderState.Processed, ((AwnOrder)LastSent(net, peer, "A").Data).OrderState);
                Assert.Equal(AwnOperation.Query, LastSent(net, peer, "A").Operation);
                c.UpdateOrder();
                c.FinishOrder(AwnResult.NoError, "done", string.Empty);

                IAwnSend finished = LastSent(net, peer, "A");
                // Finishing sends A with operation Select, state Finished and the text "done" in
                // Result.
                Assert.Equal(AwnOperation.Select, finished.Operation);
                Assert.Equal(AwnOrderState.Finished, ((AwnOrder)finished.Data).OrderState);
                Assert.Equal("done", finished.Result);
                // FinishingEvent already sees Finished, so each event is raised after the new
                // state is set on the order.
                Assert.Equal(new[]
                {
                    new KeyValuePair<string, AwnOrderState>("start", AwnOrderState.Processed),
                    new KeyValuePair<string, AwnOrderState>("update", AwnOrderState.Processed),
                    new KeyValuePair<string, AwnOrderState>("finish", AwnOrderState.Finished),
                }, events);
                // A finished order no longer holds the selection.
                Assert.Equal(-1, c.SelectedOrderIndex);
            }
        }

        [Theory]
        [InlineData("abort")]
        [InlineData("interrupt")]
        [InlineData("unfinish")]
        public void EndingARunningOrder_SetsItsStateAndRaisesItsEvent(string how)
        {
            using (Net net = new Net())
            {
                AwnOrderClient c = Running(net, out Peer peer, net.Order("A", AwnOrderState.Created, net.OrderDId));
                var events = new List<string>();
                c.TerminatingEvent += (s, e) => events.Add("abort");
                c.InterruptingEvent += (s, e) => events.Add("interrupt");
                c.UnfinishingEvent += (s, e) => events.Add("unfinish");
                c.SelectedOrderIndex = Find(c, "A");
                c.StartOrder();

                AwnOrderState expected;
                if (how == "abort")
                {
                    c.AbortOrder(AwnResult.Nok, "stop", string.Empty);
                    expected = AwnOrderState.Abort;
                }
                else if (how == "interrupt")
                {
                    c.InterruptOrder(AwnResult.NoError);
                    expected = AwnOrderState.Interrupted;
                }
                else
                {
                    c.UnfinishOrder(AwnResult.Cond, "later", string.Empty);
                    expected = AwnOrderState.Unfinished;
                }

                // Only the event matching the call fires, and the sent order records both the new
                // state and the result code passed in.
                Assert.Equal(new[] { how }, events);
                Assert.Equal(expected, ((AwnOrder)LastSent(net, peer, "A").Data).OrderState);
                // Each call records the result it is given.
                Assert.Equal(how == "abort" ? AwnResult.Nok : how == "interrupt" ? AwnResult.NoError : AwnResult.Cond,
                    ((AwnOrder)LastSent(net, peer, "A").Data).ResultCode);
                Assert.Equal(-1, c.SelectedOrderIndex);

                // An interrupted or unfinished order is selected and started again; an aborted one is not.
                c.SelectedOrderIndex = Find(c, "A");
                if (how == "abort")
                {
                    // An aborted order cannot be selected again: the index stays -1.
                    Assert.Equal(-1, c.SelectedOrderIndex);
                    return;
                }
                c.StartOrder();
                Assert.Equal(AwnOrderState.Processed, ((AwnOrder)LastSent(net, peer, "A").Data).OrderState);
            }
        }

        [Fact]
        public void AnOrderOfTheOrderService_IsStartedAndFinishedThroughIt()
        {
            using (Net net = new Net())
            {
                AwnOrderManagement m = net.OrderService();
                AwnOrderStateEventArgs started = null, finished = null;
                m.OrderItemActivatedEvent += (s, e) => started = e;
                m.OrderItemFinishedEvent += (s, e) => finished = e;
                AwnOrderClient c = net.Client(), other = net.Client();
                Net.Start(c);
                Net.Start(other);
                net.Context.Drain();
                // The service processes a New order with Select, and both started clients list it.
                m.Process(net.Order("A", AwnOrderState.New, net.OrderDId, AwnOperation.Select));
                net.Context.RunUntil(() => c.OrderList.Count == 1 && other.OrderList.Count == 1);

                c.SelectedOrderIndex = 0;
                c.StartOrder();
                net.Context.RunUntil(() => started != null);
                net.Context.Drain();
                // After StartOrder, the service's stored copy and the client's copy are both
                // Processed, and the service has raised OrderItemActivatedEvent.
                Assert.Equal(AwnOrderState.Processed, ((AwnOrder)m.Orders[0][0].Data).OrderState);
                Assert.Equal(AwnOrderState.Processed, ((AwnOrder)c.OrderList[0].Data).OrderState);

                c.FinishOrder(AwnResult.NoError, "done", string.Empty);
                // Finishing reaches the service, which raises OrderItemFinishedEvent, and through
                // it the other client's copy also turns Finished.
                net.Context.RunUntil(() => finished != null && ((AwnOrder)other.OrderList[0].Data).OrderState == AwnOrderState.Finished);
                Assert.Equal(AwnOrderState.Finished, ((AwnOrder)m.Orders[0][0].Data).OrderState);
            }
        }

        [Fact]
        public void SelectionAndOrderCalls_RefuseWrongStateIndexOrInactiveClient()
        {
            using (Net net = new Net())
            {
                AwnOrderClient c = Running(net, out Peer peer,
                    net.Order("A", AwnOrderState.Created, net.OrderDId),
                    net.Order("B", AwnOrderState.Created, net.OrderDId),
                    net.Order("W", AwnOrderState.AwaitingPickup, net.OrderDId));

                // W is AwaitingPickup and cannot be selected. With no selection, StartOrder and
                // UpdateOrder throw AwnInvalidIndexException.
                c.SelectedOrderIndex = Find(c, "W");
                Assert.Equal(-1, c.SelectedOrderIndex);
                Assert.Throws<AwnInvalidIndexException>(() => c.StartOrder());
                Assert.Throws<AwnInvalidIndexException>(() => c.UpdateOrder());

                c.SelectedOrderIndex = Find(c, "A");
                c.StartOrder();
                // Starting the running A again is a wrong state, and ClearList is refused while an
                // order runs.
                Assert.Throws<AwnWrongStateException>(() => c.StartOrder());
                Assert.Throws<AwnDeleteException>(() => c.ClearList());
                // The running order holds the selection while only one order may be used.
                c.SelectedOrderIndex = Find(c, "B");
                Assert.Equal(Find(c, "A"), c.SelectedOrderIndex);

                // With UseMultipleOrders the selection may move away from the running A, even to
                // W.
                c.UseMultipleOrders = true;
                c.SelectedOrderIndex = Find(c, "W");
                Assert.Equal(Find(c, "W"), c.SelectedOrderIndex);
                c.SelectedOrderIndex = -1;
                // No selection gives an index error; B was never started, so finishing it is a
                // wrong state.
                Assert.Throws<AwnInvalidIndexException>(() => c.FinishOrder(AwnResult.NoError, "x", string.Empty));
                c.SelectedOrderIndex = Find(c, "B");
                Assert.Throws<AwnWrongStateException>(() => c.FinishOrder(AwnResult.NoError, "x", string.Empty));

                c.SelectedOrderIndex = Find(c, "A");
                // Once A is finished, ClearList is allowed and empties the list.
                c.FinishOrder(AwnResult.NoError, "x", string.Empty);
                c.ClearList();
                Assert.Empty(c.OrderList);

                AwnOrderClient idle = net.Client();
                // A client that was never started refuses these calls with AwnNotActiveException.
                Assert.Throws<AwnNotActiveException>(() => idle.StartOrder());
                Assert.Throws<AwnNotActiveException>(() => idle.QueryOrder(string.Empty, -5));
                Assert.Throws<AwnNotActiveException>(() => idle.InsertSend(Net.Vehicle("V")));
                Assert.Throws<AwnNotActiveException>(() => idle.AbortOrder(AwnResult.Nok, "x", string.Empty));
                // Without a loaded configuration there is no rule to post a result to.
                Assert.Throws<AwnIllegalServiceException>(() => idle.StoreResult(new AwnReference(), 1, string.Empty, "o", "t"));
            }
        }

        [Fact]
        public void SearchOrderInsertSendAndStoreResult_GoThroughTheService()
        {
            using (Net net = new Net())
            {
                Peer early = net.Peer(net.OrderDId);
                // Z is sent before the client starts, so it is not in the list when searched for
                // below.
                early.Service.Send(net.Order("Z" + net.Id, AwnOrderState.Created, net.OrderDId));
                AwnOrderClient c = Running(net, out Peer peer, net.Order("I", AwnOrderState.Created, net.OrderDId));

                int pos = -5;
                Assert.Equal(0, c.SearchOrder(0, "I", ref pos, true));
                Assert.Equal(net.Pos, pos);
                pos = -5;
                // With true the search misses Z (-1), yet Z appears in the list afterwards, which
                // the wait relies on.
                Assert.Equal(-1, c.SearchOrder(0, "Z" + net.Id, ref pos, true));
                net.Context.RunUntil(() => Find(c, "Z" + net.Id) >= 0);

                IAwnSend vehicle = Net.Vehicle("LPI" + net.Id);
                c.InsertSend(vehicle);
                Assert.True(c.HasVehicle(Find(c, "I")));
                Assert.Equal(AwnOperation.Entity, LastSent(net, peer, vehicle.Reference.Order).Operation);

                IAwnReference reference = new AwnReference { Order = "I", LicensePlate = "LPI" };
                // Position 7, result "out" and two files make four Write sends, one referencing
                // the order and one the plate per file. As the expected list shows, "text" goes to
                // the order DId and "image" to "R" + Id.
                c.StoreResult(reference, 7, string.Empty, "out", "text", "image");
                net.Context.RunUntil(() => peer.Received.Count(m => m.Operation == AwnOperation.Write) == 4);
                var posted = peer.Received.Where(m => m.Operation == AwnOperation.Write)
                    .Select(m => m.Header.DId + " " + (m.Reference.Id == AwnReferenceId.SendOrder ? "order " : "plate ") + ((IAwnFile)m.Data).FileName + " " + m.Pos + " " + m.Result);
                Assert.Equal(new[]
                {
                    net.OrderDId + " order text 7 out", net.OrderDId + " plate text 7 out",
                    "R" + net.Id + " order image 7 out", "R" + net.Id + " plate image 7 out",
                }, posted);
            }
        }

        [Fact]
        public void ListsAndWidths_AreSavedAndRestored_AndARunningOrderIsResumedOrAborted()
        {
            using (Net net = new Net())
            {
                // With ListSaveDir the three lists are written there (entries 3382, 3496, 3438); a
                // directory that does not exist yet, as on a first run, is created.
                AwnOrderClient inDir = net.Client();
                // The trailing separator makes this a directory path; the directory does not exist
                // yet.
                inDir.ListSaveDir = Path.Combine(net.Dir, "new") + Path.DirectorySeparatorChar;
                Net.Start(inDir);
                Assert.All(new[] { "3382", "3496", "3438" }, n => Assert.True(File.Exists(Path.Combine(net.Dir, "new", n))));
                inDir.Dispose();

                // Without it they go to isolated storage and come back on the next start.
                Peer peer = net.Peer();
                AwnOrderClient first = net.Client(isolatedStorage: true);
                first.DisplayAdapter = new GridAdapter { ColumnWidths = new[] { 11, 22, 33 } };
                Net.Start(first);
                net.Context.Drain();
                peer.Service.Send(net.Order("A", AwnOrderState.Created, net.OrderDId));
                peer.Service.Send(Net.Vehicle("LPA" + net.Id));
                net.Context.RunUntil(() => first.OrderList.Count == 1 && first.HasVehicle(0));
                first.SelectedOrderIndex = 0;
                // A is started and the client then deactivated while A is still running.
                first.StartOrder();
                first.Active = false;

                AwnOrderClient second = net.Client(isolatedStorage: true);
                GridAdapter grid = new GridAdapter();
                second.DisplayAdapter = grid;
                IAwnSend resumed = null;
                second.ResumedEvent += (s, e) => resumed = e.Send;
                // On start, the second client restores the widths and the vehicle, raises
                // ResumedEvent for A and selects it again at index 0.
                Net.Start(second);
                Assert.Equal(new[] { 11, 22, 33 }, grid.ColumnWidths);
                Assert.True(second.HasVehicle(0));
                Assert.Equal("A", resumed.Reference.Order);
                Assert.Equal(0, second.SelectedOrderIndex);

                // The second client still runs A, so a third start on this DLoc aborts it.
                AwnOrderClient third = net.Client(isolatedStorage: true);
                var events = new List<string>();
                third.CrashedEvent += (s, e) => events.Add("crashed");
                third.TerminatingEvent += (s, e) => events.Add("aborted");
                Net.Start(third);
                // CrashedEvent comes before TerminatingEvent, and A is set to Abort with result
                // code OrderRestore.
                Assert.Equal(new[] { "crashed", "aborted" }, events);
                AwnOrder order = (AwnOrder)third.OrderList[0].Data;
                Assert.Equal(AwnOrderState.Abort, order.OrderState);
                Assert.Equal(AwnResult.OrderRestore, order.ResultCode);
            }
        }

        [Fact]
        public void MonitorConnection_SendsTheEcho_AndNetworkManagerMessagesGoToMessageEvent()
        {
            using (Net net = new Net())
            {
                // A peer already logged in under the client's DId: the network manager tells the client.
                Peer peer = net.Peer(net.OrderDId);
                AwnOrderClient c = net.Client();
                var messages = new List<IAwnMessage>();
                c.MessageEvent += (s, e) => messages.Add(e.Message);
                Net.Start(c);
                // Waits for the single warning about the peer already logged in under the client's
                // DId.
                net.Context.RunUntil(() => messages.Count == 1);
                Assert.Equal(AwnMessageSeverity.Warning, messages[0].Severity);

                // Monitoring is switched off and on again before the timer is read from the
                // private m_EchoTimer field by reflection.
                c.MonitorConnection = false;
                c.MonitorConnection = true;
                // The echo timer runs every five minutes; the test lets it fire now.
                Timer echo = (Timer)typeof(AwnOrderClient).GetField("m_EchoTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);
                // Due time 0 fires the timer at once, and Infinite stops repeats. The echo reaches
                // the peer as a DataId reference with operation Select.
                echo.Change(0, Timeout.Infinite);
                net.Context.RunUntil(() => peer.Received.Any(m => m.Reference.Id == AwnReferenceId.DataId && m.Operation == AwnOperation.Select));
            }
        }
}
}
