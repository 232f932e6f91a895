/*
 * Runs the order-management service end to end in xunit. Create and Client build stations and
 * clients and add them to owned, so Dispose stops them newest first and then removes this
 * instance's temporary directory. Start puts a licence into the private licenseWrapper field and
 * activates inside a BeginInit/EndInit pair, so a test attaches its handlers before calling it.
 * OrderSend builds order items keyed by order and position. ReceiveUntil drains what reaches a
 * client and acknowledges each item. The tests cover licensing, master/slave negotiation, state
 * rules, client queries, deletion and the saved state files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CyneRa.AwnCollection;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using CyneRa.Candidates;
using CyneRa.ValdaBex;
using ValdaBex.Net.Expressions;
using Xunit;

namespace CyneRa.ValdaBex.Tests
{
    /// <summary>
    /// All tests share the process-wide network-manager stand-in, so they run one after the other.
    /// Every start goes behind the licence check: the test sets the internal licence info and
    /// starts through BeginInit / Active = true / EndInit. The order management takes incoming
    /// items with Receive(true) and never calls SayReady, and the stand-in announces the next item
    /// only after SayReady, so each test lets one item at most reach a station, right after start
    /// (before the map's first negotiation tick).
    /// </summary>
    public sealed class OrderManagementTests : IDisposable
    {
        /// <summary>
        /// Upper bound for every wait on an event or an incoming item, so a missing answer fails an
        /// assertion instead of hanging the run.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Each xunit test gets a fresh instance and so a fresh GUID folder, which keeps one test's
        /// saved order state from being read by another; "N" formats the GUID as 32 hex digits with
        /// no dashes.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "valdabex-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds every station and client in creation order, so Dispose can stop them even when an
        /// assertion fails halfway through a test.
        /// </summary>
        private readonly List<IDisposable> owned = new List<IDisposable>();

        public OrderManagementTests()
        {
            // Created before any station exists, so the parent of each SaveDirectory is already
            // there.
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Runs backwards, so the object created last is disposed first.
            for (int i = owned.Count - 1; i >= 0; i--)
                owned[i].Dispose();
            // Handlers of the stopped stations may still be finishing on worker threads.
            for (int i = 0; Directory.Exists(dir); i++)
            {
                try
                {
                    Directory.Delete(dir, true);
                }
                catch (IOException) when (i < 20)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private AwnOrderManagement Create(string dId, string dLoc, ValdaBexMode mode)
        {
            // Every station saves below dir/state, so Dispose's folder deletion also removes its
            // files. SynchronizationContext is null, and the tests' handlers use only thread-safe
            // signals and counters.
            AwnOrderManagement m = new AwnOrderManagement { SynchronizationContext = null, DId = dId, DLoc = dLoc, Mode = mode, SaveDirectory = Path.Combine(dir, "state") };
            // Registered before it is returned, so a test never has to dispose a station itself.
            owned.Add(m);
            return m;
        }

        /// <summary>Standard licence unless a trial is asked for (then an expired one).</summary>
        private static void Start(AwnOrderManagement m, bool expiredTrial = false)
        {
            // The field is looked up by name through reflection and set on this instance only. The
            // second and third Wrapper arguments are always opposite, both driven by expiredTrial.
            FieldInfo field = typeof(AwnOrderManagement).GetField("licenseWrapper", BindingFlags.Instance | BindingFlags.NonPublic);
            field.SetValue(m, new Wrapper("customer", !expiredTrial, expiredTrial, 0, 1));
            // The wrapper is in place before Active is set inside the init pair, so the start
            // reads the injected licence. Handlers attached after Start can miss ConnectEvent or
            // ErrorEvent.
            m.BeginInit();
            m.Active = true;
            m.EndInit();
        }

        private AwnService Client(string dId, string dLoc)
        {
            // LoginOnActive together with Active in the initializer logs the client in as soon as
            // it is built, before the test sends through it.
            AwnService c = new AwnService { DId = dId, DLoc = dLoc, LoginOnActive = true, Active = true };
            owned.Add(c);
            return c;
        }

        private static IAwnSend OrderSend(string order, int pos, AwnOrderState state, AwnOperation operation)
        {
            // A fresh send each call. The order number goes in the reference and the state goes in
            // an AwnOrder as Data, which tests read back through Orders[i][j].Data.
            IAwnSend send = AwnFactory.CreateAwnSend(null);
            send.Reference.Id = AwnReferenceId.Order;
            send.Reference.Order = order;
            send.Pos = pos;
            send.Operation = operation;
            send.Data = new AwnOrder { OrderState = state };
            return send;
        }

        /// <summary>Takes what reaches the client until the predicate holds or the wait ends.</summary>
        private static List<IAwnSend> ReceiveUntil(AwnService c, Func<List<IAwnSend>, bool> done)
        {
            List<IAwnSend> got = new List<IAwnSend>();
            // The predicate is checked before each receive, so a predicate already true on an
            // empty list returns at once without receiving anything.
            DateTime end = DateTime.Now + Wait;
            while (!done(got) && DateTime.Now < end)
            {
                // Non-blocking receive. A null means nothing is waiting, so the loop sleeps 20 ms
                // and polls again until the deadline.
                AwnSend m = c.Receive(false);
                if (m == null)
                {
                    Thread.Sleep(20);
                    continue;
                }
                got.Add(m);
                // Acknowledges each item as it is taken. The returned list ends with the item that
                // satisfied the predicate, or holds whatever arrived before the deadline.
                c.SayReady(AwnRepeat.Once, new AwnDateTime(), false);
            }
            return got;
        }

        [Fact]
        public void Activation_IsRefusedWithoutLicence()
        {
            // No Start call, so no licence wrapper is set on this station.
            AwnOrderManagement m = Create("STATN01", "REFUSED", ValdaBexMode.Master);
            // Setting Active directly, outside the init pair and with no licence, throws, and no
            // order list is built.
            Assert.Throws<LicenseException>(() => m.Active = true);
            Assert.Empty(m.Orders);
        }

        [Fact]
        public void ExpiredTrial_RunsOnlyWithDemoDId()
        {
            AwnOrderManagement other = Create("OTHER01", "TRIAL1", ValdaBexMode.Master);
            ValdaBexErrorEventArgs error = null;
            bool otherConnected = false;
            other.ErrorEvent += (s, e) => error = e;
            other.ConnectEvent += (s, e) => otherConnected = true;
            Start(other, expiredTrial: true);
            // Checked right after Start returns, so the test expects the DemoLimitation error to
            // be raised during the start call itself.
            Assert.Equal(ValdaBexError.DemoLimitation, error?.Error);

            // The demo DId is a resolved prefix plus "D". With the same expired trial it connects
            // and reports no error.
            AwnOrderManagement demo = Create(ProcessInitializerCandidate.ResolveFactory(11620) + "D", "TRIAL2", ValdaBexMode.Master);
            ManualResetEventSlim connected = new ManualResetEventSlim();
            ValdaBexErrorEventArgs demoError = null;
            demo.ErrorEvent += (s, e) => demoError = e;
            demo.ConnectEvent += (s, e) => connected.Set();
            Start(demo, expiredTrial: true);
            Assert.True(connected.Wait(Wait));
            Assert.Null(demoError);
            // Checked only after the demo station has connected, which gives the refused station
            // that whole time to show a late connect.
            Assert.False(otherConnected);
        }

        [Fact]
        public void Stations_NegotiateMasterAndSlave()
        {
            AwnOrderManagement master = Create("MASTA01", "STATIONM", ValdaBexMode.Master);
            AwnOrderManagement slave = Create("SLAVE01", "STATIONS", ValdaBexMode.Slave);
            ManualResetEventSlim isMaster = new ManualResetEventSlim(), isSlave = new ManualResetEventSlim();
            master.MasterEvent += (s, e) => isMaster.Set();
            slave.SlaveEvent += (s, e) => isSlave.Set();
            // The slave's first request (one negotiation tick after its start) must reach the
            // master between the master's second and fourth tick, the span in which a master
            // that hears another group takes its role.
            Start(master);
            // Removing or shortening this pause moves the slave's first request out of the window
            // described above.
            Thread.Sleep(2000);
            Start(slave);
            Assert.True(isMaster.Wait(Wait));
            Assert.True(isSlave.Wait(Wait));
            Assert.Equal(ValdaBexMode.Master, master.Mode);
            Assert.Equal(ValdaBexMode.Slave, slave.Mode);
            // The master counts one station and lists only its own DLoc; the slave's DLoc is not
            // in its list.
            Assert.Equal(1, master.StationCount);
            Assert.Equal(new[] { "STATIONM" }, master.Stations);
        }

        [Fact]
        public void AutoStationAlone_SettlesAsSlave_ListingItselfOnce()
        {
            // An Auto station with no other station in its group ends up as slave.
            AwnOrderManagement m = Create("AUTOS01", "STATIONA", ValdaBexMode.Auto);
            ManualResetEventSlim isSlave = new ManualResetEventSlim();
            m.SlaveEvent += (s, e) => isSlave.Set();
            Start(m);
            Assert.True(isSlave.Wait(Wait));
            Assert.Equal(new[] { "STATIONA" }, m.Stations);
            Assert.Equal(1, m.StationCount);
        }

        [Fact]
        public void Process_TakesOrdersAndVehiclesThroughTheStateRules()
        {
            AwnOrderManagement m = Create("ORDRS01", "STATIONP", ValdaBexMode.Master);
            AwnService client = Client("CLNT101", "CLIENTP");
            int listChanged = 0;
            ManualResetEventSlim activated = new ManualResetEventSlim();
            AwnOrderStateEventArgs activatedArgs = null;
            m.OrderListChangedEvent += (s, e) => Interlocked.Increment(ref listChanged);
            m.OrderItemActivatedEvent += (s, e) => { activatedArgs = e; activated.Set(); };
            Start(m);

            // Inserts A/1 as New. A second insert of the same order and position throws
            // AwnAlreadyInsertedException even with the Rule operation.
            m.Process(OrderSend("A", 1, AwnOrderState.New, AwnOperation.Select));
            Assert.Throws<AwnAlreadyInsertedException>(() => m.Process(OrderSend("A", 1, AwnOrderState.New, AwnOperation.Rule)));
            // A client starts the order: the service takes Processed as its started state.
            client.Send(OrderSend("A", 1, AwnOrderState.Processed, AwnOperation.Select));
            Assert.True(activated.Wait(Wait));
            Assert.Equal(AwnOrderState.Processed, activatedArgs.OrderState);
            // Orders[0][0] is the first position of the first order.
            Assert.Equal(AwnOrderState.Processed, ((AwnOrder)m.Orders[0][0].Data).OrderState);

            // Processed to Finish through Process is refused. The exception carries the current
            // state (Processed) and the requested one (Finish).
            AwnStateChangeException wrong = Assert.Throws<AwnStateChangeException>(() => m.Process(OrderSend("A", 1, AwnOrderState.Finish, AwnOperation.Select)));
            Assert.Equal(AwnOrderState.Processed, wrong.CurrentState);
            Assert.Equal(AwnOrderState.Finish, wrong.NewState);
            // The internal path takes the same change without the check.
            m.InternalProcess(OrderSend("A", 1, AwnOrderState.Finish, AwnOperation.Select));
            Assert.Equal(AwnOrderState.Finish, ((AwnOrder)m.Orders[0][0].Data).OrderState);

            IAwnSend vehicle = AwnFactory.CreateAwnSend(null);
            vehicle.Reference.Id = AwnReferenceId.Vehicle;
            // The vehicle is tied to order A through the reference's order number.
            vehicle.Reference.Order = "A";
            vehicle.Reference.LicensePlate = "XY-1";
            vehicle.Operation = AwnOperation.Select;
            vehicle.Data = new AwnVehicle { LicensePlate = "XY-1" };
            AwnVehicleEventArgs updated = null;
            m.VehicleUpdatedEvent += (s, e) => updated = e;
            // Both asserts run right after Process returns, so the HasVehicle flag and
            // VehicleUpdatedEvent are expected during the call.
            m.Process(vehicle);
            Assert.True(m.Orders[0].HasVehicle);
            Assert.Equal("XY-1", updated.Vehicle.LicensePlate);
            // Only a lower bound on list changes after insert, client start, internal finish and
            // vehicle; the counter uses Interlocked because handlers may run on other threads.
            Assert.True(listChanged >= 4);
        }

        [Fact]
        public void ClientQuery_IsAnsweredWithTheOpenSendsOfTheOrder()
        {
            AwnOrderManagement m = Create("QUERY01", "STATIONQ", ValdaBexMode.Master);
            AwnService client = Client("CLNT201", "CLIENTQ");
            Start(m);
            // Three items: positions 1 and 2 of A, and position 1 of B. The query must return only
            // A's.
            m.Process(OrderSend("A", 1, AwnOrderState.New, AwnOperation.Select));
            m.Process(OrderSend("A", 2, AwnOrderState.New, AwnOperation.Select));
            m.Process(OrderSend("B", 1, AwnOrderState.New, AwnOperation.Select));
            // Create is the query operation; -5 asks for every position of the order.
            client.Send(OrderSend("A", -5, AwnOrderState.New, AwnOperation.Create));
            // Reads until an Exit arrives, then keeps only View and Exit. The answer is A1
            // followed by A2, and A2 carries Exit, so the last open send itself ends the answer.
            List<IAwnSend> answer = ReceiveUntil(client, got => got.Any(x => x.Operation == AwnOperation.Exit))
                .Where(x => x.Operation == AwnOperation.View || x.Operation == AwnOperation.Exit).ToList();
            Assert.Equal(new[] { "A1", "A2" }, answer.Select(x => x.Reference.Order + x.Pos).ToArray());
            Assert.Equal(AwnOperation.Exit, answer[1].Operation);
        }

        [Fact]
        public void DeleteOrder_AsksBeforeDeletingAndSendsThroughTheService()
        {
            AwnService client = Client("CLNT301", "CLIENTD");
            // The configuration is stored under the order service's DId, which it queries under.
            IAwnSend config = AwnFactory.CreateAwnSend(null);
            config.Reference.Id = AwnReferenceId.OrderList;
            config.Data = new AwnFile("config.xml");
            Client("DELET01", "CONFIGD").Send(config);
            AwnOrderManagement m = Create("DELET01", "STATIOND", ValdaBexMode.Master);
            // Before Start, Process, DeleteOrder, GetConfig and SendOrderItems all throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => m.Process(OrderSend("A", 1, AwnOrderState.New, AwnOperation.Select)));
            Assert.Throws<InvalidOperationException>(() => m.DeleteOrder("A"));
            Assert.Throws<InvalidOperationException>(() => m.GetConfig(true));
            Assert.Throws<InvalidOperationException>(() => m.SendOrderItems(new AwnOrderItemsCollection("A"), AwnOperation.Update));
            ManualResetEventSlim configured = new ManualResetEventSlim();
            AwnFileEventArgs configArgs = null;
            m.ConfigReceivedEvent += (s, e) => { configArgs = e; configured.Set(); };
            Start(m);

            m.GetConfig(true);
            Assert.True(configured.Wait(Wait));
            Assert.Equal("config.xml", configArgs.File.FileName);

            m.Process(OrderSend("A", 1, AwnOrderState.New, AwnOperation.Select));
            // The internal path moves A/1 to Processed, the started state that later presets the
            // delete veto.
            m.InternalProcess(OrderSend("A", 1, AwnOrderState.Processed, AwnOperation.Select));
            // The order's items go out through the service and reach the client as an Update for
            // A, position 1.
            m.SendOrderItems(m.Orders[0], AwnOperation.Update);
            Assert.Contains(ReceiveUntil(client, got => got.Any(x => x.Operation == AwnOperation.Update && x.Reference.Order == "A")),
                x => x.Operation == AwnOperation.Update && x.Reference.Order == "A" && x.Pos == 1);

            // A started position presets the veto; the handler may keep or lift it.
            List<AwnBeforeDeleteOrderEventArgs> asked = new List<AwnBeforeDeleteOrderEventArgs>();
            // The first call keeps the preset veto; every later call clears it.
            m.BeforeDeleteOrderEvent += (s, e) => { asked.Add(e); e.CancelDelete = asked.Count == 1 ? e.CancelDelete : false; };
            m.DeleteOrder("A");
            // The vetoed delete leaves A in place, still found at index 0.
            Assert.Equal(0, m.Orders.Find("A"));
            Assert.True(asked[0].IsActive && asked[0].CancelDelete);
            int listChanged = 0;
            m.OrderListChangedEvent += (s, e) => listChanged++;
            // The second delete goes through and raises exactly one list change.
            m.DeleteOrder("A");
            Assert.Empty(m.Orders);
            Assert.Equal(1, listChanged);
            // An unknown order throws AwnNonExistingOrderException with Pos -1.
            AwnNonExistingOrderException unknown = Assert.Throws<AwnNonExistingOrderException>(() => m.DeleteOrder("Z"));
            Assert.Equal(-1, unknown.Pos);
        }

        [Fact]
        public void OrderStateFiles_AreWrittenOnStopAndReadOnStart()
        {
            AwnOrderManagement first = Create("FILES01", "STATIONF", ValdaBexMode.Master);
            Start(first);
            first.Process(OrderSend("A", 1, AwnOrderState.New, AwnOperation.Select));
            // The names are made of hidden-string entries: saving and loading use the same numbers.
            string prefix = first.SaveDirectory + ProcessInitializerCandidate.ResolveFactory(7008) + "FILES01" + ProcessInitializerCandidate.ResolveFactory(6802) + "STATIONF";
            // Files left by the start are removed first, so the Exists checks below prove that
            // this stop wrote them.
            File.Delete(prefix + ProcessInitializerCandidate.ResolveFactory(4554));
            File.Delete(prefix + ProcessInitializerCandidate.ResolveFactory(4568));
            // The map's disconnect stops the service a second time (and saves again): wait for
            // both disconnects before the next station reads the files.
            CountdownEvent disconnected = new CountdownEvent(2);
            first.DisconnectEvent += (s, e) => disconnected.Signal();
            first.Active = false;
            Assert.True(disconnected.Wait(Wait));
            Assert.True(File.Exists(prefix + ProcessInitializerCandidate.ResolveFactory(4554)));
            Assert.True(File.Exists(prefix + ProcessInitializerCandidate.ResolveFactory(4568)));

            // Same DId, DLoc and save folder as the first station, so it reads the files the first
            // station saved.
            AwnOrderManagement second = Create("FILES01", "STATIONF", ValdaBexMode.Master);
            Start(second);
            Assert.Equal("A", second.Orders[0].Order);
            Assert.Equal(1, second.Orders[0][0].Pos);
            // The restored order comes back as an own order; none is listed as foreign.
            Assert.Empty(second.ForeignOrders);
        }
    }
}
