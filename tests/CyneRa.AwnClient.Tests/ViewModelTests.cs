/*
 * Tests that the two view models keep one container for every send of the list they mirror, in the
 * same order. The list is swapped, extended, resorted, filtered and cleared along the way. Mirrors
 * is the shared check. The order test drives a client through Net, and the peer's sends reach the
 * view model only while Net pumps queued work with Drain and RunUntil.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using CyneRa.AwnClient.ViewModel;
using CyneRa.AwnCollection;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using Xunit;

namespace CyneRa.AwnClient.Tests
{
    public class ViewModelTests
    {
        /// <summary>
        /// Checks the count and then, position by position, that each container wraps the very same
        /// send instance rather than an equal copy.
        /// </summary>
        internal static void Mirrors(IList<IAwnSend> list, IList<AwnSendContainer> vm)
        {
            Assert.Equal(list.Count, vm.Count);
            for (int i = 0; i < vm.Count; i++)
                Assert.Same(list[i], vm[i].Item);
        }

        [Fact]
        public void HistoryListViewModel_SetList_MirrorsAListThatAlreadyHoldsItems()
        {
            IAwnSend Result(string no) => new AwnSend { Reference = new AwnReference { Id = AwnReferenceId.AsaResultTime, Reference = no, Order = no } };
            AwnSameRefCollection first = new AwnSameRefCollection { Result("1"), Result("2") }, second = new AwnSameRefCollection { Result("3") };
            HistoryListViewModel vm = new HistoryListViewModel();
            // The first list already holds two items before SetList, so the view model must build
            // containers from existing content, not only from later change events.
            vm.SetList(first);
            Mirrors(first, vm);
            vm.SetList(second);
            Mirrors(second, vm);
            // An item added to the current list after SetList must appear without another SetList,
            // so the view model has to follow the list's own changes.
            second.Add(Result("4"));
            Mirrors(second, vm);
        }

        [Fact]
        public void OrderListViewModel_MirrorsTheClientsLists()
        {
            using (Net net = new Net())
            {
                Peer peer = net.Peer();
                AwnOrderClient c = net.Client();
                OrderListViewModel vm = new OrderListViewModel();
                var actions = new HashSet<NotifyCollectionChangedAction>();
                // Records every kind of change event raised; the last check needs all five
                // NotifyCollectionChangedAction values.
                vm.CollectionChanged += (s, e) => actions.Add(e.Action);
                c.DisplayAdapter = vm;
                Net.Start(c);
                net.Context.Drain();
                peer.Service.Send(Net.Vehicle("LPA" + net.Id));
                peer.Service.Send(net.Order("A", AwnOrderState.Created, net.OrderDId));
                peer.Service.Send(net.Order("B", AwnOrderState.Created, net.OrderDId));
                peer.Service.Send(net.Order("F", AwnOrderState.Created, "FOREIGN"));
                // The order sent under the FOREIGN DId is not shown, so two entries are awaited;
                // Drain then runs whatever is still queued.
                net.Context.RunUntil(() => vm.Count == 2);
                net.Context.Drain();

                Mirrors(c.OrderList, vm);
                // Only the first order reports a vehicle.
                Assert.Equal(new[] { true, false }, vm.Select(x => x.HasVehicle));
                Assert.All(vm, x => Assert.True(x.MatchingOrder));
                c.SelectedOrderIndex = 1;
                Assert.Equal(new[] { false, true }, vm.Select(x => x.Selected));

                // B sent again replaces its entry, which stays selected.
                IAwnSend b = net.Order("B", AwnOrderState.Created, net.OrderDId);
                ((AwnOrder)b.Data).OrderText = "new";
                peer.Service.Send(b);
                net.Context.RunUntil(() => vm[1].OrderTxt == "new");
                Assert.True(vm[1].Selected);

                // Assigning the same key a second time reverses the direction, so B sorts ahead of
                // A.
                c.SortKey = AwnCollectionSortKey.ByOrder;
                c.SortKey = AwnCollectionSortKey.ByOrder;
                Mirrors(c.OrderList, vm);
                Assert.Equal("B", vm[0].Order);
                // The sort moved B from 1 to 0: selecting A, now at 1, moves the mark from B to A.
                c.SelectedOrderIndex = 1;
                Assert.Equal(new[] { false, true }, vm.Select(x => x.Selected));
                c.SelectedOrderIndex = 0;

                // A handed to another station leaves the station's list.
                peer.Service.Send(net.Order("A", AwnOrderState.Created, "FOREIGN"));
                net.Context.RunUntil(() => vm.Count == 1);
                Mirrors(c.OrderList, vm);

                // With all orders shown, the foreign ones join: F, B, A under the still reversed
                // order sort. Only B still matches the station, and the selection stays on B.
                c.ShowAllOrders = true;
                Mirrors(c.OrderList, vm);
                Assert.Equal(new[] { "F", "B", "A" }, vm.Select(x => x.Order));
                Assert.Equal(new[] { false, true, false }, vm.Select(x => x.MatchingOrder));
                Assert.Equal("B", vm.Single(x => x.Selected).Order);

                c.ClearList();
                Assert.Empty(vm);
                // Adds, removes, replaces, moves and resets were all raised during the run.
                Assert.Equal(5, actions.Count);
            }
        }
    }
}
