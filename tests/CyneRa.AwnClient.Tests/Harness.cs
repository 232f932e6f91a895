using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Threading;
using CyneRa.AwnClient;
using CyneRa.AwnClient.Interface;
using CyneRa.AwnCollection;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using CyneRa.ValdaBex;
using ValdaBex.Net.Expressions;

// One network-manager stand-in serves the whole process, and a connected client takes every send
// that any test makes (an order list finds entries by order number alone): the classes run one
// after the other.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CyneRa.AwnClient.Tests
{
    /// <summary>Runs posted events on the test thread, so each test sees them in order.</summary>
    internal sealed class QueueContext : SynchronizationContext
    {
        private readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> queue = new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();

        public override void Post(SendOrPostCallback d, object state) => queue.Add(new KeyValuePair<SendOrPostCallback, object>(d, state));

        public override void Send(SendOrPostCallback d, object state) => d(state);

        /// <summary>Runs posted work until done() holds; throws after the time limit.</summary>
        public void RunUntil(Func<bool> done, int ms = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > ms)
                    throw new TimeoutException("condition not reached");
                if (queue.TryTake(out var work, 20))
                    work.Key(work.Value);
            }
        }

        /// <summary>Runs posted work until nothing more arrives for a short while.</summary>
        public void Drain()
        {
            while (queue.TryTake(out var work, 150))
                work.Key(work.Value);
        }
    }

    /// <summary>Another station on the network: sends through the stand-in and keeps what it receives.</summary>
    internal sealed class Peer
    {
        public readonly AwnService Service;
        public readonly List<IAwnSend> Received = new List<IAwnSend>();

        public Peer(string dId, SynchronizationContext context)
        {
            Service = new AwnService { DId = dId, SynchronizationContext = context };
            Service.DataWaitingEvent += (s, e) =>
            {
                Received.Add(Service.Receive(false));
                Service.SayReady(AwnRepeat.Text, new AwnDateTime(), false);
            };
            Service.Active = true;
        }
    }

    /// <summary>A grid display adapter that only keeps what the client hands it.</summary>
    internal sealed class GridAdapter : IOrderDisplayAdapter, IGridAdapter
    {
        public int Index { get; set; }
        public string OwnDisplayLocation { get; set; }
        public AwnSameRefCollection List { get; private set; }
        public AwnSameRefCollection AllList { get; set; }
        public bool ShowAllOrders { get; set; }
        public bool ShowVehicle { get; set; }
        public int[] ColumnWidths { get; set; }
        public void SetList(AwnSameRefCollection list) => List = list;
        public void SetVehicleList(AwnSameRefCollection vehicleList) { }
        public void Refresh() { }
    }

    /// <summary>One test's network: unique DIds, its configuration file and save directory.</summary>
    internal sealed class Net : IDisposable
    {
        public readonly string Id = Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly int Pos = new Random().Next(100, 1000000);
        public readonly QueueContext Context = new QueueContext();
        public readonly string Dir;
        public readonly string Config;
        private readonly List<IDisposable> owned = new List<IDisposable>();

        public Net()
        {
            Dir = Path.Combine(Path.GetTempPath(), "awnclient-" + Id);
            Directory.CreateDirectory(Dir);
            Config = Path.Combine(Dir, "AwnClient.cfg");
            File.WriteAllLines(Config, new[]
            {
                "DLoc=L" + Id,
                "Rule=" + OrderDId + ";GoodNull;" + OrderDId,
                "Rule=R" + Id + ";AddressLocale;" + OrderDId,
            });
        }

        /// <summary>The order service DId: the client's connection and the header DId of its own orders.</summary>
        public string OrderDId => "O" + Id;

        public AwnOrderClient Client(bool isolatedStorage = false)
        {
            AwnOrderClient c = new AwnOrderClient
            {
                SynchronizationContext = Context,
                ConfigFile = Config,
                ListSaveDir = isolatedStorage ? string.Empty : Dir + Path.DirectorySeparatorChar,
                Timeout = 3000,
            };
            owned.Add(c);
            return c;
        }

        /// <summary>The order service under OrderDId, started behind its licence check.</summary>
        public AwnOrderManagement OrderService()
        {
            AwnOrderManagement m = new AwnOrderManagement { SynchronizationContext = null, DId = OrderDId, DLoc = "M" + Id, Mode = ValdaBexMode.Master, SaveDirectory = Dir };
            owned.Add(m);
            typeof(AwnOrderManagement).GetField("licenseWrapper", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(m, new Wrapper("customer", true, false, 0, 1));
            m.BeginInit();
            m.Active = true;
            m.EndInit();
            return m;
        }

        public static void Start(AwnOrderClient c)
        {
            c.BeginInit();
            c.Active = true;
            c.EndInit();
        }

        /// <summary>A history client with its own configuration: the order rule (GoodNull, not
        /// queried) and the result services S and R, queried in that order.</summary>
        public AwnHistoryClient History(bool isolatedStorage = false)
        {
            string config = Path.Combine(Dir, "History.cfg");
            File.WriteAllLines(config, new[] { "DLoc=L" + Id, "Rule=" + OrderDId + ";GoodNull;" + OrderDId,
                "Rule=S" + Id + ";AddressLocale;" + OrderDId, "Rule=R" + Id + ";AddressLocale;" + OrderDId });
            AwnHistoryClient c = new AwnHistoryClient
            {
                SynchronizationContext = Context,
                ConfigFile = config,
                ListSaveDir = isolatedStorage ? string.Empty : Dir + Path.DirectorySeparatorChar,
            };
            owned.Add(c);
            return c;
        }

        public static void Start(AwnHistoryClient c)
        {
            c.BeginInit();
            c.Active = true;
            c.EndInit();
        }

        public Peer Peer(string dId = null)
        {
            Peer p = new Peer(dId ?? "P" + Id, Context);
            owned.Add(p.Service);
            return p;
        }

        /// <summary>An order at this test's own position: the network manager keeps every test's sends,
        /// and a query for this position answers only this test's orders.</summary>
        public IAwnSend Order(string no, AwnOrderState state, string orderDId, AwnOperation operation = AwnOperation.Update)
        {
            return new AwnSend
            {
                Reference = new AwnReference { Id = AwnReferenceId.Order, Reference = no, Order = no, LicensePlate = "LP" + no + Id },
                Pos = Pos,
                Operation = operation,
                Data = new AwnOrder { OrderState = state, OrderDId = orderDId },
            };
        }

        public static IAwnSend Vehicle(string plate)
        {
            return new AwnSend
            {
                Reference = new AwnReference { Id = AwnReferenceId.Vehicle, Reference = plate, Order = plate, LicensePlate = plate },
                Operation = AwnOperation.Update,
                Data = new AwnVehicle { LicensePlate = plate },
            };
        }

        public void Dispose()
        {
            for (int i = owned.Count - 1; i >= 0; i--)
                owned[i].Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
            // The client's files lie in its own assembly's store among the user's stores.
            System.Collections.IEnumerator stores = IsolatedStorageFile.GetEnumerator(IsolatedStorageScope.User);
            while (stores.MoveNext())
            {
                IsolatedStorageFile store = (IsolatedStorageFile)stores.Current;
                foreach (string name in store.GetFileNames("L" + Id + "*"))
                    store.DeleteFile(name);
                if (store.GetDirectoryNames("L" + Id).Length > 0)
                    store.DeleteDirectory("L" + Id);
            }
        }
    }
}
