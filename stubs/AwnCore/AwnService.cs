// Stand-in for the core library's AwnService (CyneRa.AwnCore, not available here): the connection
// to the network manager. The network manager is a server that cannot be had here, so all
// AwnService objects of one process share one plain in-process network-manager stand-in
// (AwnNetworkManager below). Address is only stored: nothing opens a socket.
// What its callers show about the network manager, and so the rules it keeps:
// - a simple query is answered only with sends stored under the asking service's DId (a service
//   asks for the data of the DId it is logged in under);
// - a send to a destination (a service's query answer) is delivered, not stored;
// - an AsaResult with empty data (AwnHistoryClient.DeleteResult on the server) removes the
//   stored send;
// - an Order or Vehicle query is answered as the order service answers one (View for each send,
//   Exit for the last, its Cancel answer when nothing matches); result queries keep the stored
//   operations;
// - Active = true logs in before ConnectEvent is raised; a DisconnectEvent is dropped when the
//   service is active again by the time it runs.
// Further members that the order services call may stand in AwnService.Management.cs.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using CyneRa.AwnCore.Exceptions;
using CyneRa.AwnCore.Interfaces;

namespace CyneRa.AwnCore
{
    /// <summary>
    /// Active = true connects (ConnectEvent; with LoginOnActive it logs in), Active = false
    /// disconnects (DisconnectEvent). Send/DelayedSend store the send, stamped with this service's
    /// DId/DLoc/time, in the network manager, which hands it to the other connected services;
    /// DoSimpleQuery is answered from what is stored. Each incoming item raises DataWaitingEvent
    /// and is taken with Receive; the next item is announced after SayReady (or Receive(true)).
    /// Events are posted to SynchronizationContext when one is set, otherwise raised one after the
    /// other on a worker thread, as a network connection does.
    /// </summary>
    public partial class AwnService : Component
    {
        private readonly object sync = new object();
        private readonly Queue<AwnSend> incoming = new Queue<AwnSend>();
        private readonly List<IAwnSend> delayed = new List<IAwnSend>();
        private readonly Queue<Action> events = new Queue<Action>();
        private bool pumping;
        private bool announced;
        private volatile bool active;
        private volatile bool loggedIn;

        public event EventHandler ConnectEvent;
        public event EventHandler DisconnectEvent;
        public event EventHandler DataWaitingEvent;
        public event EventHandler MessageWaitingEvent;

        public string About => GetType().Assembly.GetName().Name + " " + GetType().Assembly.GetName().Version;
        public string Address { get; set; } = string.Empty;
        public bool UseBroadcasts { get; set; } = true;
        public string DId { get; set; } = string.Empty;
        public string DLoc { get; set; } = string.Empty;
        public AwnHeader Header { get; } = new AwnHeader();
        public string Info { get; set; } = string.Empty;
        public string License { get; set; } = string.Empty;
        public string TempDir { get; set; } = string.Empty;
        public int Priority { get; set; }
        public bool Debug { get; set; }
        public AwnRepeat Repeat { get; set; }
        public AwnDIQuality DIQuality { get; set; }
        public AwnDOQuality DOQuality { get; set; }
        public bool LoginOnActive { get; set; } = true;
        public bool DisableOnLogout { get; set; } = true;
        public SynchronizationContext SynchronizationContext { get; set; }

        /// <summary>The last message of the network manager (see MessageWaitingEvent).</summary>
        public IAwnMessage Message { get; private set; }

        public AwnServiceState ServiceState => loggedIn ? AwnServiceState.ServiceReady : AwnServiceState.Connecting;

        public bool Active
        {
            get => active;
            set
            {
                if (value == active)
                    return;
                if (value)
                {
                    active = true;
                    AwnNetworkManager.Connect(this);
                    if (LoginOnActive)
                        Login();
                    Raise(() => ConnectEvent);
                    List<IAwnSend> pending;
                    lock (sync)
                    {
                        pending = new List<IAwnSend>(delayed);
                        delayed.Clear();
                    }
                    foreach (IAwnSend m in pending)
                        Send(m);
                }
                else
                {
                    loggedIn = false;
                    active = false;
                    AwnNetworkManager.Disconnect(this);
                    lock (sync)
                    {
                        incoming.Clear();
                        announced = false;
                    }
                    // A disconnect whose service is switched on again before the event runs is not
                    // raised: the connection it reported is already replaced.
                    Raise(() => active ? null : DisconnectEvent);
                }
            }
        }

        /// <summary>Registers the DId with the network manager; a DId that another connected service
        /// already uses is reported through MessageWaitingEvent.</summary>
        public void Login()
        {
            CheckActive();
            loggedIn = true;
            if (AwnNetworkManager.IsLoggedInElsewhere(this))
                PostMessage(new AwnMessage(1, AwnMessageSeverity.Warning, "DId " + DId + " is already logged in by another service"));
        }

        public void Logout()
        {
            CheckActive();
            loggedIn = false;
            if (DisableOnLogout)
                Active = false;
        }

        public void Send(IAwnSend send)
        {
            Send(send, false);
        }

        /// <summary>With toDestination the send goes only to the connected services whose DLoc is the
        /// send's header DLoc, which the sender keeps, and is not stored; otherwise to every other
        /// connected service.</summary>
        public void Send(IAwnSend send, bool toDestination)
        {
            CheckActive();
            AwnSend stored = (AwnSend)AwnFactory.CreateAwnSend(send);
            stored.Header.DId = DId;
            if (!toDestination)
                stored.Header.DLoc = DLoc;
            stored.Header.Time = new AwnDateTime();
            AwnNetworkManager.Store(this, stored, toDestination);
        }

        /// <summary>Sends at once while active; otherwise keeps the send until the service connects.</summary>
        public void DelayedSend(IAwnSend send)
        {
            if (active)
            {
                Send(send);
                return;
            }
            lock (sync)
                delayed.Add(AwnFactory.CreateAwnSend(send));
        }

        /// <summary>Answers with the sends stored under this service's DId of that reference kind
        /// whose reference value is value (empty: all), whose position is position (-5: any) and
        /// that were stamped at or before the date (a Void date: any). An Order or Vehicle answer is
        /// marked as the order service marks its own: View, Exit for the last, or a Cancel send for
        /// the query when nothing matches. A query without a reference kind is refused with an
        /// Error message.</summary>
        public void DoSimpleQuery(AwnReferenceId referenceId, string value, AwnDateTime date, int position)
        {
            CheckActive();
            if (referenceId == AwnReferenceId.None)
            {
                PostMessage(new AwnMessage(2, AwnMessageSeverity.Error, "A query needs a reference kind"));
                return;
            }
            List<AwnSend> answer = AwnNetworkManager.Query(DId, referenceId, value ?? string.Empty, date, position);
            bool orders = referenceId == AwnReferenceId.Order || referenceId == AwnReferenceId.Vehicle;
            if (orders && answer.Count == 0)
                answer.Add(new AwnSend { Reference = new AwnReference { Id = referenceId, Reference = value ?? string.Empty }, Pos = position, Operation = AwnOperation.Cancel });
            else if (orders)
                for (int i = 0; i < answer.Count; i++)
                    answer[i].Operation = i == answer.Count - 1 ? AwnOperation.Exit : AwnOperation.View;
            foreach (AwnSend m in answer)
                Deliver(m);
        }

        /// <summary>Takes the next incoming item, or null when none is waiting; with sayReady the
        /// item is acknowledged at once, as SayReady does.</summary>
        public AwnSend Receive(bool sayReady)
        {
            AwnSend m;
            lock (sync)
                m = incoming.Count > 0 ? incoming.Dequeue() : null;
            if (sayReady)
                SayReady(AwnRepeat.NeverAccepted, null, false);
            return m;
        }

        /// <summary>Acknowledges the item announced last; the next waiting item is announced.</summary>
        public void SayReady(AwnRepeat repeat, AwnDateTime time, bool flag)
        {
            lock (sync)
            {
                announced = incoming.Count > 0;
                if (!announced)
                    return;
            }
            Raise(() => DataWaitingEvent);
        }

        internal void Deliver(AwnSend m)
        {
            lock (sync)
            {
                if (!active)
                    return;
                incoming.Enqueue((AwnSend)AwnFactory.CreateAwnSend(m));
                if (announced)
                    return;
                announced = true;
            }
            Raise(() => DataWaitingEvent);
        }

        internal void PostMessage(IAwnMessage message)
        {
            Message = message;
            Raise(() => MessageWaitingEvent);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Active = false;
            base.Dispose(disposing);
        }

        private void CheckActive()
        {
            if (!active)
                throw new AwnNotActiveException("service " + DId + " is not active");
        }

        /// <summary>The handler is read when the event runs, so a handler removed meanwhile is not called.</summary>
        private void Raise(Func<EventHandler> handler)
        {
            SynchronizationContext context = SynchronizationContext;
            if (context != null)
            {
                context.Post(_ => handler()?.Invoke(this, EventArgs.Empty), null);
                return;
            }
            lock (events)
            {
                events.Enqueue(() => handler()?.Invoke(this, EventArgs.Empty));
                if (pumping)
                    return;
                pumping = true;
            }
            ThreadPool.QueueUserWorkItem(_ => Pump());
        }

        private void Pump()
        {
            while (true)
            {
                Action next;
                lock (events)
                {
                    if (events.Count == 0)
                    {
                        pumping = false;
                        return;
                    }
                    next = events.Dequeue();
                }
                try
                {
                    next();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }
        }
    }

    /// <summary>A message of the network manager.</summary>
    public class AwnMessage : IAwnMessage
    {
        public AwnMessage(int number, AwnMessageSeverity severity, string text)
        {
            Number = number;
            Severity = severity;
            Text = text;
        }

        public int Number { get; }
        public AwnMessageSeverity Severity { get; }
        public string Text { get; }
    }

    /// <summary>
    /// The network-manager stand-in that all AwnService objects of the process share: the connected
    /// services and the stored sends (the latest of each reference, position and sender).
    /// </summary>
    internal static class AwnNetworkManager
    {
        private static readonly object sync = new object();
        private static readonly List<AwnService> connected = new List<AwnService>();
        private static readonly List<AwnSend> stored = new List<AwnSend>();

        internal static void Connect(AwnService service)
        {
            lock (sync)
                connected.Add(service);
        }

        internal static void Disconnect(AwnService service)
        {
            lock (sync)
                connected.Remove(service);
        }

        internal static bool IsLoggedInElsewhere(AwnService service)
        {
            lock (sync)
                return connected.Exists(s => s != service && s.ServiceState == AwnServiceState.ServiceReady && s.DId == service.DId);
        }

        internal static void Store(AwnService sender, AwnSend m, bool toDestination)
        {
            List<AwnService> receivers;
            lock (sync)
            {
                int i = stored.IndexOf(m);
                if (m.Operation == AwnOperation.AsaResult && m.Data is AwnData d && d.Text.Length == 0)
                    stored.Remove(m);
                else if (!toDestination && i >= 0)
                    stored[i] = m;
                else if (!toDestination)
                    stored.Add(m);
                receivers = connected.FindAll(s => s != sender && (!toDestination || s.DLoc == m.Header.DLoc));
            }
            foreach (AwnService s in receivers)
                s.Deliver(m);
        }

        /// <summary>Copies of the matching sends stored under the DId.</summary>
        internal static List<AwnSend> Query(string dId, AwnReferenceId referenceId, string value, AwnDateTime date, int position)
        {
            lock (sync)
                return stored.FindAll(m => m.Header.DId == dId && m.Reference.Id == referenceId
                    && (value.Length == 0 || m.Reference.Reference == value)
                    && (position == -5 || m.Pos == position)
                    && (date == null || date.Type == AwnDateTimeType.Void || m.Header.Time.Time <= date.Time))
                    .ConvertAll(m => (AwnSend)AwnFactory.CreateAwnSend(m));
        }
    }
}
