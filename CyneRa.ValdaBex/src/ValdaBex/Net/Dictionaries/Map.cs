/*
 * Elects and keeps a single master among the stations of one group on a network service, and keeps
 * a shared ordered list of station names whose head is the master. After the service connects, a
 * station negotiates for up to four 1 s ticks, sending master requests while it still claims the
 * role; master notices from lower-named stations take that claim away, and the outcome is
 * BecomeMaster or BecomeSlave. Masters then publish the station list and send heartbeats, while
 * Auto slaves run a watchdog that promotes the next station in the list when the master goes
 * quiet. Stations joining or leaving are exchanged as tagged data messages. Service events and
 * timer callbacks both change the same role, negotiation and list fields; timer callbacks are
 * posted to the owner's synchronization context when it has one.
 */
namespace ValdaBex.Net.Dictionaries {
    using System;
    using System.Collections;
    using System.Text;
    using System.Threading;
    using System.Timers;
    using CyneRa.AwnCore;
    using CyneRa.AwnCore.Interfaces;
    using CyneRa.ValdaBex;

    /// <summary>
    /// Keeps one station as master among stations that share the same 5-character group prefix.
    /// Station names are compared ordinally, and the lower name wins. m_HeartbeatTimer sends the master
    /// heartbeat every 15 s. m_WatchdogTimer is the slave watchdog at 50 s. m_TickTimer drives the 1 s
    /// negotiation ticks. m_ProbeTimer sends a link probe every 150 s.
    /// </summary>
    internal sealed class Map {
        internal const string m_Observer = "DNCFG";
        /// <summary>
        /// The three tags are the first character of station data messages: StationAddedTag adds a
        /// name on the master, StationListTag carries the whole list and StationLeftTag removes a
        /// name. HandleStationMessage dispatches on them.
        /// </summary>
        private const char StationAddedTag = 'A';
        private const int HeartbeatInterval = 15000;
        /// <summary>
        /// Ticks a claiming station must count before a master notice from itself or from another
        /// group lets it decide, in HandleOwnOrForeignMaster.
        /// </summary>
        private const int MinTicksToDecide = 2;
        /// <summary>
        /// Once negotiation has counted this many ticks, a station that has lost its claim becomes
        /// slave at the next master notice instead of waiting for the fourth tick in CountTick.
        /// </summary>
        private const int TicksWithoutClaim = 3;
        /// <summary>
        /// Priorities that ApplyRole assigns: 0 for master, 1 for slave or undecided, 9 for any
        /// other mode. RegisterIdentity passes the current one to the service.
        /// </summary>
        private const int MasterPriority = 0;
        private const int SlavePriority = 1;
        private const int OtherPriority = 9;
        private const char StationListTag = 'L';
        private const char StationLeftTag = 'O';
        /// <summary>
        /// Station data of this length or shorter is ignored, so a message needs a tag plus at
        /// least two more characters.
        /// </summary>
        private const int ShortDataLength = 2;
        private const int TickInterval = 1000;
        private const int WatchdogInterval = 50000;
        /// <summary>
        /// Copied from the owner once at construction; RegisterIdentity turns on the service's
        /// debug output only when it is All.
        /// </summary>
        private readonly ValdaBexDebugLevel m_DebugLevel;
        private readonly AwnOrderManagement m_Owner;
        /// <summary>
        /// Ordered station names. Element 0 is taken as the current master by IsNextMaster,
        /// TakeStationList and HandleMasterMissed.
        /// </summary>
        private readonly ArrayList m_Stations;
        private AwnService m_AwnService;
        /// <summary>
        /// Role reached by negotiation, which stays Auto while undecided. m_Mode is the configured
        /// mode, and m_Role decides master or slave only when m_Mode is Auto.
        /// </summary>
        private ValdaBexMode m_Role;
        private System.Timers.Timer m_HeartbeatTimer;
        /// <summary>
        /// Set by HandleDisconnect and cleared on the next connect or reset. Timer callbacks check
        /// it and return without sending.
        /// </summary>
        private bool m_Disconnected;
        private string m_DId;
        private string m_DLoc;
        private System.Timers.Timer m_ProbeTimer;
        private string m_License;
        /// <summary>
        /// Head of the last station list taken, so that MasterStationChanged fires only when the
        /// head changes.
        /// </summary>
        private string m_MasterDLoc;
        /// <summary>
        /// True from reset until a master notice arrives from a station of the group whose name
        /// does not sort above this one. While it is true, each tick sends a master request.
        /// </summary>
        private bool m_ClaimsMaster;
        private ValdaBexMode m_Mode;
        /// <summary>
        /// True from reset until EndNegotiation; the tick timer runs only while this holds.
        /// </summary>
        private bool m_Negotiating;
        /// <summary>
        /// Ticks counted since the last reset; the fourth one ends negotiation.
        /// </summary>
        private int m_TickCount;
        private System.Timers.Timer m_TickTimer;
        /// <summary>
        /// Set when a probe is sent and cleared when its reply, reference id 57, arrives in
        /// HandleDataWaiting.
        /// </summary>
        private bool m_ProbePending;
        private System.Timers.Timer m_WatchdogTimer;
        private AwnMasterEventHandler m_MasterStationChanged;
        private EventHandler m_BecameMaster;
        private EventHandler m_BecameSlave;
        private AwnStationCountChangedEventHandler m_StationCountChanged;
        /// <summary>
        /// ApplyRole caches the qualities, priority and repeat here, and RegisterIdentity reads
        /// them when the identity is next registered.
        /// </summary>
        private AwnDIQuality m_DIQuality;
        private AwnDOQuality m_DOQuality;
        private int m_Priority;
        private AwnRepeat m_Repeat;

        /// <summary>
        /// The service and timers must exist before ResetNegotiation runs, and the mode starts as
        /// Auto. A new instance is therefore undecided, with no timer running until
        /// StartNetworkService and a connect.
        /// </summary>
        internal Map(AwnOrderManagement owner) {
            m_Owner = owner;
            m_DebugLevel = owner.DebugLevel;
            m_Stations = new ArrayList();
            m_Mode = ValdaBexMode.Auto;
            CreateAwnService();
            CreateTimers();
            ResetNegotiation();
        }

        internal event AwnMasterEventHandler MasterStationChanged {
            add {
                // Lock-free add: read the current delegate, combine the new handler, and
                // CompareExchange the result in only if the field still holds what was read. If
                // another thread changed the field in between, CompareExchange returns that newer
                // value and the loop retries with it, so no concurrent add or remove is lost.
                AwnMasterEventHandler seenHandlers, newHandlers, oldHandlers;
                seenHandlers = m_MasterStationChanged;
                do {
                    oldHandlers = seenHandlers;
                    newHandlers = (AwnMasterEventHandler)Delegate.Combine(
                        oldHandlers,
                        value);
                    seenHandlers = Interlocked.CompareExchange(
                        ref m_MasterStationChanged,
                        newHandlers,
                        oldHandlers);
                } while (seenHandlers != oldHandlers);
            }

            remove {
                // Same compare-and-retry loop as add, using Delegate.Remove. Removing a handler
                // that is not subscribed leaves the list unchanged.
                AwnMasterEventHandler seenHandlers, newHandlers, oldHandlers;
                seenHandlers = m_MasterStationChanged;
                do {
                    oldHandlers = seenHandlers;
                    newHandlers = (AwnMasterEventHandler)Delegate.Remove(
                        oldHandlers,
                        value);
                    seenHandlers = Interlocked.CompareExchange(
                        ref m_MasterStationChanged,
                        newHandlers,
                        oldHandlers);
                } while (seenHandlers != oldHandlers);
            }
        }

        /// <summary>
        /// Raised by BecomeMaster, and by HandleMasterMissed for a station that is already master
        /// but not in fixed Master mode. The accessors use the same compare-and-retry loop as
        /// MasterStationChanged.
        /// </summary>
        internal event EventHandler BecameMaster {
            add {
                EventHandler seenHandlers, oldHandlers, newHandlers;
                seenHandlers = m_BecameMaster;
                do {
                    oldHandlers = seenHandlers;
                    newHandlers = (EventHandler)Delegate.Combine(
                        oldHandlers,
                        value);
                    seenHandlers = Interlocked.CompareExchange<EventHandler>(
                        ref m_BecameMaster,
                        newHandlers,
                        oldHandlers);
                } while (seenHandlers != oldHandlers);
            }
            remove {
                EventHandler seenHandlers, oldHandlers, newHandlers;
                seenHandlers = m_BecameMaster;
                do {
                    oldHandlers = seenHandlers;
                    newHandlers = (EventHandler)Delegate.Remove(
                        oldHandlers,
                        value);
                    seenHandlers = Interlocked.CompareExchange<EventHandler>(
                        ref m_BecameMaster,
                        newHandlers,
                        oldHandlers);
                } while (seenHandlers != oldHandlers);
            }
        }

        /// <summary>
        /// Raised at the end of every BecomeSlave, after the station has announced itself and added
        /// its own name to the list.
        /// </summary>
        internal event EventHandler BecameSlave {
            add {
                EventHandler seenHandlers, newHandlers, oldHandlers;
                seenHandlers = m_BecameSlave;
                do {
                    oldHandlers = seenHandlers;
                    newHandlers = (EventHandler)Delegate.Combine(
                        oldHandlers,
                        value);
                    seenHandlers = Interlocked.CompareExchange<EventHandler>(
                        ref m_BecameSlave,
                        newHandlers,
                        oldHandlers);
                } while (seenHandlers != oldHandlers);
            }

            remove {
                EventHandler seenHandlers, newHandlers, oldHandlers;
                seenHandlers = m_BecameSlave;
                do {
                    oldHandlers = seenHandlers;
                    newHandlers = (EventHandler)Delegate.Remove(
                        oldHandlers,
                        value);
                    seenHandlers = Interlocked.CompareExchange<EventHandler>(
                        ref m_BecameSlave,
                        newHandlers,
                        oldHandlers);
                } while (seenHandlers != oldHandlers);
            }
        }

        /// <summary>
        /// Raised with the list size whenever a list is taken or published.
        /// </summary>
        internal event AwnStationCountChangedEventHandler StationCountChanged {
            add {
                AwnStationCountChangedEventHandler seenHandlers, oldHandlers, newHandlers;
                seenHandlers = m_StationCountChanged;
                do {
                    oldHandlers = seenHandlers;
                    newHandlers = (AwnStationCountChangedEventHandler)
                        Delegate.Combine(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(
                        ref m_StationCountChanged,
                        newHandlers,
                        oldHandlers);
                } while (seenHandlers != oldHandlers);
            }

            remove {
                AwnStationCountChangedEventHandler seenHandlers, newHandlers, oldHandlers;
                seenHandlers = m_StationCountChanged;
                do {
                    oldHandlers = seenHandlers;
                    newHandlers = (AwnStationCountChangedEventHandler)
                        Delegate.Remove(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(
                        ref m_StationCountChanged,
                        newHandlers,
                        oldHandlers);
                } while (seenHandlers != oldHandlers);
            }
        }

        internal string GetAddress() {
            return m_AwnService.Address;
        }

        /// <summary>
        /// The address is changed even while the service is active; the log line then only warns. A
        /// null or empty address switches the service to broadcasts, decided by reading the address
        /// back from the service.
        /// </summary>
        internal void SetAddress(string newAddress) {
            if (m_AwnService.Active) {
                WriteLog(
                    CyneRa.Shared.CandidateAccount.ConnectInitializer(
                        394),
                    ValdaBexDebugLevel.ErrorsAndMessages);
            }
            m_AwnService.Address = newAddress;
            m_AwnService.UseBroadcasts = string.IsNullOrEmpty(
                m_AwnService.Address);
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    518) + m_AwnService.Address,
                ValdaBexDebugLevel.ErrorsAndMessages);
        }

        internal string GetDId() {
            return m_DId;
        }

        /// <summary>
        /// Values longer than 20 characters are cut to 20, and null is stored unchanged.
        /// RegisterIdentity and IsSameGroup call Substring(0, 5) on this value, so it must hold at
        /// least 5 characters before they run.
        /// </summary>
        internal void SetDId(string newDId) {
            if (newDId == null || newDId.Length <= 20) {
                m_DId = newDId;
            } else {
                m_DId = newDId.Substring(0, 20);
            }
        }

        internal AwnDIQuality GetDIQuality() {
            return m_DIQuality;
        }

        internal void SetDIQuality(AwnDIQuality newQuality) {
            m_DIQuality = newQuality;
        }

        internal string GetDLoc() {
            return m_DLoc;
        }

        internal void SetDLoc(string newDLoc) {
            // Same 20-character cut as SetDId, with null kept as is.
            if (newDLoc == null || newDLoc.Length <= 20) {
                m_DLoc = newDLoc;
            } else {
                m_DLoc = newDLoc.Substring(0, 20);
            }
        }

        internal AwnDOQuality GetDOQuality() {
            return m_DOQuality;
        }

        internal void SetDOQuality(AwnDOQuality newQuality) {
            m_DOQuality = newQuality;
        }

        internal string GetLicenseText() {
            return m_License;
        }

        internal void SetLicenseText(string newLicense) {
            // Cut to 40 characters; null is kept.
            if (newLicense == null || newLicense.Length <= 40) {
                m_License = newLicense;
            } else {
                m_License = newLicense.Substring(0, 40);
            }
        }

        /// <summary>
        /// In Auto mode this returns the role reached by negotiation (m_Role), not Auto itself.
        /// </summary>
        internal ValdaBexMode GetMode() {
            if (m_Mode == ValdaBexMode.Auto) {
                return m_Role;
            }
            return m_Mode;
        }

        /// <summary>
        /// ApplyRole runs only on a real change. The new qualities and priority reach the service
        /// at the next RegisterIdentity, which this method does not call.
        /// </summary>
        internal void SetMode(ValdaBexMode newMode) {
            if (m_Mode != newMode) {
                m_Mode = newMode;
                ApplyRole();
            }
        }

        internal int GetPriority() {
            return m_Priority;
        }

        internal void SetPriority(int newPriority) {
            m_Priority = newPriority;
        }

        internal AwnRepeat GetRepeat() {
            return m_Repeat;
        }

        private void SetRepeat(AwnRepeat newRepeat) {
            m_Repeat = newRepeat;
        }

        internal int GetStationCount() {
            return m_Stations.Count;
        }

        /// <summary>
        /// ArrayList.ToArray copies into a new string array, so callers cannot change m_Stations
        /// through the result.
        /// </summary>
        internal string[] GetStations() {
            return (string[])m_Stations.ToArray(typeof(string));
        }

        internal bool UsesBroadcasts() {
            return m_AwnService.UseBroadcasts;
        }

        /// <summary>
        /// There are three groups: master, slave or undecided, and everything else such as Monitor.
        /// Undecided stations get the slave values while they negotiate. Only the cached values
        /// change here; RegisterIdentity sends them to the service.
        /// </summary>
        internal void ApplyRole() {
            if (IsMaster()) {
                SetDIQuality((AwnDIQuality)51);
                SetDOQuality((AwnDOQuality)50);
                SetPriority(MasterPriority);
                SetRepeat((AwnRepeat)49);
            } else if (IsSlave() || IsUndecided()) {
                SetDIQuality((AwnDIQuality)49);
                SetDOQuality((AwnDOQuality)49);
                SetPriority(SlavePriority);
                SetRepeat((AwnRepeat)48);
            } else {
                SetDIQuality((AwnDIQuality)49);
                SetDOQuality((AwnDOQuality)49);
                SetPriority(OtherPriority);
                SetRepeat((AwnRepeat)49);
            }
        }

        /// <summary>
        /// The Auto checks look at both fields, while the fixed checks ignore m_Role entirely.
        /// </summary>
        internal bool IsAutoMaster() {
            return m_Mode == ValdaBexMode.Auto
                && m_Role == ValdaBexMode.Master;
        }

        internal bool IsAutoSlave() {
            return m_Mode == ValdaBexMode.Auto
                && m_Role == ValdaBexMode.Slave;
        }

        internal bool IsFixedMaster() {
            return m_Mode == ValdaBexMode.Master;
        }

        internal bool IsFixedSlave() {
            return m_Mode == ValdaBexMode.Slave;
        }

        internal bool IsMaster() {
            return m_Mode == 0
                || (m_Mode == ValdaBexMode.Auto && m_Role
                    == ValdaBexMode.Master);
        }

        internal bool IsMonitor() {
            return m_Mode == ValdaBexMode.Monitor;
        }

        /// <summary>
        /// True for fixed Slave mode, or for Auto mode after negotiation picked slave.
        /// </summary>
        internal bool IsSlave() {
            return m_Mode == ValdaBexMode.Slave
                || (m_Mode == ValdaBexMode.Auto && m_Role == ValdaBexMode.Slave);
        }

        /// <summary>
        /// Auto mode whose negotiation has not yet picked a role. CountTick and HandleMasterNotice
        /// use it to force or drive a decision.
        /// </summary>
        internal bool IsUndecided() {
            return m_Mode == ValdaBexMode.Auto
                && m_Role == ValdaBexMode.Auto;
        }

        internal void StartNetworkService() {
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    582) + m_AwnService.Address,
                ValdaBexDebugLevel.ErrorsAndMessages);
            // The identity is registered before activation, so the service logs in with the
            // current group id, location and role values. m_DId must therefore already be set.
            RegisterIdentity();
            // Puts the station back into the undecided, claiming state, so every start negotiates
            // again.
            ResetNegotiation();
            // The owner's synchronization context is handed to the service before Active is set,
            // so it is in place when the service starts.
            m_AwnService.SynchronizationContext
                = m_Owner.SynchronizationContext;
            m_AwnService.Active = true;
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    680) + m_AwnService.About,
                ValdaBexDebugLevel.OnlyErrors);
        }

        /// <summary>
        /// Timers are stopped before the service is deactivated, so no tick fires against an
        /// inactive service. ResetNegotiation then returns to the undecided Auto state, ready for a
        /// later start.
        /// </summary>
        internal void StopNetworkService() {
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    704) + m_AwnService.Address,
                ValdaBexDebugLevel.ErrorsAndMessages);
            m_WatchdogTimer.Stop();
            m_HeartbeatTimer.Stop();
            m_TickTimer.Stop();
            m_ProbeTimer.Stop();
            // The list is emptied so that a later start rebuilds it through negotiation and list
            // messages.
            m_Stations.Clear();
            // Locks on the service object as RegisterIdentity does, so deactivation cannot fall
            // between its logout and login.
            lock (m_AwnService) {
                m_AwnService.Active = false;
            }
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    806) + m_AwnService.Address,
                ValdaBexDebugLevel.ErrorsAndMessages);
            ResetNegotiation();
        }

        /// <summary>
        /// This does nothing while the service is inactive or after a disconnect (m_Disconnected set).
        /// </summary>
        internal void AnnounceLeaving() {
            string dataText;
            IAwnSend outgoingSend;
            IAwnData outgoingData;
            if (!m_AwnService.Active || m_Disconnected) {
                return;
            }
            // The data is a fixed prefix plus this station's location. It is sent as operation 85,
            // so receivers parse it in HandleStationMessage.
            dataText = CyneRa.Shared.CandidateAccount.ConnectInitializer(
                906) + m_DLoc;
            outgoingSend = AwnFactory.CreateAwnSend(null);
            outgoingData = new AwnData(dataText);
            outgoingSend.Data = outgoingData;
            outgoingSend.Pos = 0;
            outgoingSend.Reference.Id = (AwnReferenceId)82;
            outgoingSend.Operation = (AwnOperation)85;
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    912) + dataText,
                ValdaBexDebugLevel.ErrorsAndMessages);
            SendQuietly(outgoingSend, false);
        }

        /// <summary>
        /// Only a master answers. The received request is reused and sent back with its operation
        /// changed to 68, the operation SendMasterNotice uses and HandleSend routes to
        /// HandleMasterNotice, with the destination flag set.
        /// </summary>
        private void AnswerMasterRequest(AwnSend receivedSend) {
            if (!IsMaster()) {
                return;
            }
            receivedSend.Operation = (AwnOperation)68;
            SendQuietly(receivedSend, true);
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    938),
                ValdaBexDebugLevel.ErrorsAndMessages);
        }

        /// <summary>
        /// Connect handler. After a reconnect (m_Disconnected set) it restarts the timer that matches
        /// the current role. While still negotiating, it logs in, except in Monitor mode, and
        /// starts the 1 s ticks. Otherwise a non-master sends a request.
        /// </summary>
        private void HandleConnect(object eventSender, EventArgs args) {
            try {
                WriteLog(
                    CyneRa.Shared.CandidateAccount.ConnectInitializer(
                        970) + m_AwnService.Address,
                    ValdaBexDebugLevel.ErrorsAndMessages);
                // Reconnect case: negotiation has already finished, so only the role's timer is
                // resumed. An Auto master sends an immediate notice before its heartbeat resumes.
                if (m_Disconnected) {
                    if (IsAutoSlave()) {
                        m_WatchdogTimer.Start();
                    }
                    if (IsAutoMaster()) {
                        SendMasterNotice();
                        m_HeartbeatTimer.Start();
                    }
                    m_Disconnected = false;
                } else if (m_Negotiating) {
                    // Monitor stations count ticks without logging in.
                    if (!IsMonitor()) {
                        m_AwnService.Login();
                    }
                    m_TickTimer.Start();
                } else if (!IsMaster()) {
                    SendMasterRequest();
                }
                m_Owner.RaiseConnected(args);
                // The probe timer runs exactly when the heartbeat timer does not.
                m_ProbeTimer.Enabled = !m_HeartbeatTimer.Enabled;
            } catch (Exception failure) {
                LogFailure(CyneRa.Shared.CandidateAccount.ConnectInitializer(1050) + failure);
            }
        }

        /// <summary>
        /// Reference ids 48 and 57 are not dispatched. Id 57 is the reply to the probe from
        /// SendProbe, and it clears m_ProbePending. SayReady is called even when receiving or
        /// dispatching throws.
        /// </summary>
        private void HandleDataWaiting(object eventSender, EventArgs args) {
            try {
                AwnSend received = m_AwnService.Receive(false);
                if (received.Reference.Id != (AwnReferenceId)48
                    && received.Reference.Id != (AwnReferenceId)57) {
                    // Locks the instance, as the tick, heartbeat and watchdog callbacks do, so a
                    // received notice and a timer callback never change role state at the same
                    // time.
                    lock (this) {
                        HandleSend(received);
                    }
                } else if (received.Reference.Id == (AwnReferenceId)57) {
                    WriteLog(
                        CyneRa.Shared.CandidateAccount.ConnectInitializer(
                            1152),
                        ValdaBexDebugLevel.ErrorsAndMessages);
                    m_ProbePending = false;
                }
            } catch (Exception failure) {
                LogFailure(CyneRa.Shared.CandidateAccount.ConnectInitializer(1182) + failure);
            }
            m_AwnService.SayReady(
                (AwnRepeat)49,
                new AwnDateTime(
                    AwnDateTimeType.DateNow),
                false);
        }

        /// <summary>
        /// Disconnect handler. m_Disconnected is set first so that timer callbacks that are already
        /// queued return early. Close stops the three timers and frees what they hold; unlike
        /// Dispose it leaves them startable, so a later connect starts them again.
        /// </summary>
        private void HandleDisconnect(
            object eventSender,
            EventArgs args) {
            try {
                m_Disconnected = true;
                m_AwnService.Active = false;
                WriteLog(
                    CyneRa.Shared.CandidateAccount.ConnectInitializer(
                        1292),
                    ValdaBexDebugLevel.ErrorsAndMessages);
                m_Owner.OnDisconnected(this);
                m_ProbeTimer.Close();
                m_WatchdogTimer.Close();
                m_HeartbeatTimer.Close();
                // A probe left unanswered at disconnect is forgotten, so the first probe after a
                // reconnect does not log a missed reply.
                m_ProbePending = false;
            } catch (Exception failure) {
                LogFailure(CyneRa.Shared.CandidateAccount.ConnectInitializer(1350) + failure);
            }
        }

        private void HandleMessageWaiting(
            object eventSender,
            EventArgs args) {
            try {
                IAwnMessage netMessage;
                netMessage = m_AwnService.Message;
                // Messages with severity 69 or 70 are also reported to the owner as errors. Every
                // message is then passed on through ReceiveMessage.
                if (netMessage.Severity == (AwnMessageSeverity)69
                    || netMessage.Severity == (AwnMessageSeverity)70) {
                    m_Owner.ReportError(new ValdaBexErrorEventArgs(ValdaBexError.NetmanMessage, netMessage.Text, netMessage));
                }
                m_Owner.ReceiveMessage(netMessage);
            } catch (Exception failure) {
                LogFailure(CyneRa.Shared.CandidateAccount.ConnectInitializer(1458) + failure);
            }
        }

        /// <summary>
        /// Sends only while the service is active, and logs any send failure instead of throwing.
        /// Callers such as BecomeMaster therefore finish their role change when the network fails.
        /// Nothing is sent or logged while the service is inactive.
        /// </summary>
        private void SendQuietly(
            IAwnSend outgoingSend,
            bool toDestination) {
            try {
                if (m_AwnService.Active) {
                    m_AwnService.Send(outgoingSend, toDestination);
                }
            } catch (Exception failure) {
                WriteLog(CyneRa.Shared.CandidateAccount.ConnectInitializer(1574) + failure, ValdaBexDebugLevel.ErrorsAndMessages);
            }
        }

        /// <summary>
        /// Called for a master notice from another station of the group while undecided. If
        /// negotiation has already ended, the station yields at once. Otherwise a sender whose name
        /// is lower or equal takes away this station's claim. The station then turns slave here if
        /// three or more ticks have passed; otherwise CountTick makes it slave at the fourth tick.
        /// Example: 'ST02' hears 'ST01' at tick 1, drops its claim and waits; the same notice at
        /// tick 3 makes it slave at once.
        /// </summary>
        private void NegotiateWith(AwnSend receivedSend) {
            if (!m_Negotiating) {
                BecomeSlave();
                return;
            }
            if (!HasPrecedenceOver(receivedSend)) {
                m_ClaimsMaster = false;
                WriteLog(
                    CyneRa.Shared.CandidateAccount.ConnectInitializer(
                        1610),
                    ValdaBexDebugLevel.ErrorsAndMessages);
            }
            if (!m_ClaimsMaster && m_TickCount >= TicksWithoutClaim) {
                BecomeSlave();
            }
        }

        /// <summary>
        /// Becomes master. Negotiation is ended first, so CountTick cannot demote this station
        /// afterwards. The heartbeat starts only in Auto mode, and the identity is re-registered
        /// with priority 0.
        /// </summary>
        private void BecomeMaster() {
            lock (this) {
                EndNegotiation();
                m_Role = ValdaBexMode.Master;
                ApplyRole();
                // Both timers are stopped first, so a restart always begins a full heartbeat
                // interval and no slave watchdog stays armed.
                m_WatchdogTimer.Stop();
                m_HeartbeatTimer.Stop();
                if (IsAutoMaster()) {
                    m_HeartbeatTimer.Start();
                }
                RegisterIdentity();
                WriteLog(
                    CyneRa.Shared.CandidateAccount.ConnectInitializer(
                        1684),
                    ValdaBexDebugLevel.ErrorsAndMessages);
                if (IsAutoMaster()) {
                    // An Auto master publishes its list at once and announces itself without
                    // waiting for the first heartbeat.
                    PublishStationList();
                    SendMasterNotice();
                }
                RaiseBecameMaster();
                m_ProbeTimer.Enabled = !m_HeartbeatTimer.Enabled;
            }
        }

        /// <summary>
        /// wasMaster is read before the role changes. A station that steps down therefore
        /// re-registers with slave priority, while a station coming out of negotiation does not
        /// re-register. The watchdog runs only in Auto mode, so a fixed slave never promotes itself
        /// through it.
        /// </summary>
        private void BecomeSlave() {
            bool wasMaster;
            wasMaster = IsMaster();
            lock (this) {
                m_Role = ValdaBexMode.Slave;
                ApplyRole();
                EndNegotiation();
                m_WatchdogTimer.Stop();
                m_HeartbeatTimer.Stop();
                if (IsAutoSlave()) {
                    m_WatchdogTimer.Start();
                    WriteLog(
                        CyneRa.Shared.CandidateAccount.ConnectInitializer(
                            1704),
                        ValdaBexDebugLevel.ErrorsAndMessages);
                }
                if (wasMaster) {
                    RegisterIdentity();
                }
                m_ProbeTimer.Enabled = !m_HeartbeatTimer.Enabled;
            }
            // Sends this station's name as a station message. The name is also added locally, so
            // IsNextMaster can find it if the master falls silent before a list arrives.
            AnnounceStation();
            if (IndexOfStation(m_DLoc) < 0) {
                m_Stations.Add(m_DLoc);
            }
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    1756),
                ValdaBexDebugLevel.ErrorsAndMessages);
            RaiseBecameSlave();
        }

        /// <summary>
        /// Timer events arrive on a pool thread. When the owner has a synchronization context the
        /// work is posted there; otherwise it runs on the timer thread. The tick, watchdog and
        /// probe handlers follow the same pattern.
        /// </summary>
        private void HandleHeartbeatElapsed(
            object eventSender,
            ElapsedEventArgs elapsedArgs) {
            if (m_Owner.SynchronizationContext == null) {
                SendHeartbeat(eventSender);
                return;
            }
            m_Owner.SynchronizationContext.Post(SendHeartbeat, eventSender);
        }

        /// <summary>
        /// Checked under the lock because a heartbeat posted before a disconnect can still run
        /// after it.
        /// </summary>
        private void SendHeartbeat(object callbackState) {
            lock (this) {
                if (!m_Disconnected) {
                    SendMasterNotice();
                }
            }
        }

        /// <summary>
        /// True only for an Auto slave whose own name is the list head, that is, the station that
        /// takes over once the former head has been removed.
        /// </summary>
        private bool IsNextMaster() {
            if (!IsAutoSlave()) {
                return false;
            }
            if (m_Stations.Count <= 0) {
                return false;
            }
            return m_Stations[0].Equals(m_DLoc);
        }

        /// <summary>
        /// The lower ordinal name wins. 'ST01' has precedence over 'ST02' because CompareOrdinal
        /// returns a negative value, and equal names give no precedence.
        /// </summary>
        private bool HasPrecedenceOver(AwnSend receivedSend) {
            return string.CompareOrdinal(m_DLoc, receivedSend.Header.DLoc) < 0;
        }

        /// <summary>
        /// Monitor stations never register. The service is logged out only when it is connected
        /// (state 4 or above) and active, and then logged back in with the new identity. Otherwise
        /// the values only take effect on the next login. Throws if m_DId is shorter than 5
        /// characters.
        /// </summary>
        private void RegisterIdentity() {
            string groupDId;
            AwnServiceState state;
            if (m_AwnService == null || IsMonitor()) {
                return;
            }
            lock (m_AwnService) {
                // The group id is the first five characters plus a fixed suffix. All stations
                // sharing that prefix register under the same id, which IsSameGroup then matches
                // on.
                groupDId = m_DId.Substring(0, 5)
                    + CyneRa.Shared.CandidateAccount.ConnectInitializer(1774);
                state = m_AwnService.ServiceState;
                // The state is read once, so the logout and the later login are either both done
                // or both skipped.
                if ((int)state >= 4 && m_AwnService.Active) {
                    m_AwnService.Logout();
                }
                m_AwnService.DId = groupDId;
                m_AwnService.DLoc = m_DLoc;
                m_AwnService.Info = CyneRa.Shared.CandidateAccount.ConnectInitializer(1788) + m_DLoc;
                m_AwnService.Priority = GetPriority();
                m_AwnService.DIQuality = GetDIQuality();
                m_AwnService.DOQuality = GetDOQuality();
                m_AwnService.License = m_License;
                // Repeat is registered with the fixed value 48, whatever ApplyRole cached in
                // m_Repeat.
                m_AwnService.Repeat = (AwnRepeat)48;
                m_AwnService.Debug = m_DebugLevel
                    == ValdaBexDebugLevel.All;
                if ((int)state >= 4 && m_AwnService.Active) {
                    m_AwnService.Login();
                }
            }
        }

        private void LogFailure(string message) {
            WriteLog(message, ValdaBexDebugLevel.ErrorsAndMessages);
        }

        /// <summary>
        /// Every line gets the same prefix and is handed to the owner with its level.
        /// </summary>
        private void WriteLog(string message, ValdaBexDebugLevel level) {
            m_Owner.WriteLogLine(CyneRa.Shared.CandidateAccount.ConnectInitializer(1852) + message, level);
        }

        private void HandleProbeElapsed(object eventSender, ElapsedEventArgs elapsedArgs) {
            if (m_Owner.SynchronizationContext == null) {
                SendProbe(eventSender);
                return;
            }
            m_Owner.SynchronizationContext.Post(SendProbe, eventSender);
        }

        /// <summary>
        /// m_ProbePending still being set means the previous probe got no reply before this one; that is
        /// only logged.
        /// </summary>
        private void SendProbe(object state) {
            IAwnSend outgoingSend;
            if (m_ProbePending) {
                WriteLog(
                    CyneRa.Shared.CandidateAccount.ConnectInitializer(
                        1890),
                    ValdaBexDebugLevel.ErrorsAndMessages);
            }
            // After a disconnect no probe is sent, but the missed-reply log above has still run.
            if (m_Disconnected) {
                return;
            }
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    1928),
                ValdaBexDebugLevel.ErrorsAndMessages);
            outgoingSend = AwnFactory.CreateAwnSend(null);
            outgoingSend.Reference.SetIdAndReference(
                (AwnReferenceId)57,
                string.Empty);
            outgoingSend.Pos = 0;
            outgoingSend.Operation = (AwnOperation)73;
            m_AwnService.Send(outgoingSend);
            // m_ProbePending is set only after Send returns.
            m_ProbePending = true;
        }

        /// <summary>
        /// After the first call, later calls return early, so BecomeMaster, BecomeSlave, CountTick
        /// and HandleMasterMissed can all call it without double-stopping or double-logging.
        /// </summary>
        private void EndNegotiation() {
            if (!m_Negotiating) {
                return;
            }
            m_Negotiating = false;
            m_TickTimer.Stop();
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    1966),
                ValdaBexDebugLevel.ErrorsAndMessages);
        }

        /// <summary>
        /// Produces 'L' followed by the separator and a name for each station, in list order.
        /// HandleStationMessage relies on this layout when parsing.
        /// </summary>
        private string BuildStationList() {
            StringBuilder builder = new StringBuilder();
            builder.Append(StationListTag);
            // Example: a list of ST01 and ST02 gives 'L', separator, 'ST01', separator, 'ST02'. An
            // empty list gives just 'L'.
            foreach (string station in m_Stations) {
                builder.Append(CyneRa.Shared.CandidateAccount.ConnectInitializer(1990));
                builder.Append(station);
            }
            return builder.ToString();
        }

        private void RaiseError(ValdaBexError error, string text) {
            m_Owner.ReportError(new ValdaBexErrorEventArgs(error, text, null));
        }

        /// <summary>
        /// Handles a master notice from another group, or one echoed from this station, and ignores
        /// it outside negotiation. A claiming station answers with its own notice. From the second
        /// tick on, a claiming station or a fixed Master goes to HandleMasterMissed, where an
        /// undecided station becomes sole master. Example: claim kept, tick count 2, own notice
        /// echoed: HandleMasterMissed and then BecomeSoleMaster.
        /// </summary>
        private void HandleOwnOrForeignMaster() {
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    1996),
                ValdaBexDebugLevel.ErrorsAndMessages);
            if (!m_Negotiating) {
                return;
            }
            if (m_ClaimsMaster) {
                SendMasterNotice();
            }
            if (m_TickCount < MinTicksToDecide) {
                return;
            }
            if (!m_ClaimsMaster && !IsFixedMaster()) {
                return;
            }
            HandleMasterMissed();
        }

        /// <summary>
        /// Drops any names learned so far, so that the list has this station as its only entry and
        /// head before BecomeMaster publishes it.
        /// </summary>
        private void BecomeSoleMaster() {
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    2088),
                ValdaBexDebugLevel.ErrorsAndMessages);
            m_Stations.Clear();
            m_Stations.Add(m_DLoc);
            BecomeMaster();
        }

        /// <summary>
        /// The service does not log in on activation and stays enabled on logout; login is driven
        /// by HandleConnect.
        /// </summary>
        private void CreateAwnService() {
            m_AwnService = new AwnService { LoginOnActive = false, DisableOnLogout = false };
            // All four service events are wired once here, and the handlers stay attached across
            // stops and restarts.
            m_AwnService.ConnectEvent += new EventHandler(HandleConnect);
            m_AwnService.DataWaitingEvent += new EventHandler(HandleDataWaiting);
            m_AwnService.DisconnectEvent += new EventHandler(HandleDisconnect);
            m_AwnService.MessageWaitingEvent += new EventHandler(HandleMessageWaiting);
        }

        private void CreateTimers() {
            // Each timer keeps the default AutoReset, so it fires again at its interval until
            // stopped. The probe interval is 150 s.
            m_HeartbeatTimer = new System.Timers.Timer { Interval = HeartbeatInterval };
            m_HeartbeatTimer.Elapsed += new ElapsedEventHandler(HandleHeartbeatElapsed);
            m_TickTimer = new System.Timers.Timer { Interval = TickInterval };
            m_TickTimer.Elapsed += new ElapsedEventHandler(HandleTickElapsed);
            m_WatchdogTimer = new System.Timers.Timer { Interval = WatchdogInterval };
            m_WatchdogTimer.Elapsed += new ElapsedEventHandler(HandleWatchdogElapsed);
            m_ProbeTimer = new System.Timers.Timer { Interval = 150000 };
            m_ProbeTimer.Elapsed += new ElapsedEventHandler(HandleProbeElapsed);
        }

        /// <summary>
        /// Every station starts undecided and claiming. m_MasterDLoc is emptied so that the next
        /// list taken raises MasterStationChanged for a non-empty head.
        /// </summary>
        private void ResetNegotiation() {
            m_Role = ValdaBexMode.Auto;
            m_Disconnected = false;
            m_ClaimsMaster = true;
            m_Negotiating = true;
            m_TickCount = 0;
            m_MasterDLoc = string.Empty;
        }

        /// <summary>
        /// Returns the index of the first element equal to name, or -1. The match uses string
        /// equality, so it is ordinal and case-sensitive.
        /// </summary>
        private int IndexOfStation(string name) {
            foreach (string station in m_Stations) {
                if (station.Equals(name)) {
                    return m_Stations.IndexOf(station);
                }
            }
            return -1;
        }

        /// <summary>
        /// A master notice uses reference id 53 with the same suffix that RegisterIdentity adds to
        /// the group id, and operation 68. It is logged only at level All because the heartbeat
        /// repeats it at every interval.
        /// </summary>
        private void SendMasterNotice() {
            IAwnSend outgoingSend;
            outgoingSend = AwnFactory.CreateAwnSend(null);
            outgoingSend.Reference.SetIdAndReference(
                (AwnReferenceId)53,
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    1774));
            outgoingSend.Pos = 0;
            outgoingSend.Operation = (AwnOperation)68;
            SendQuietly(outgoingSend, false);
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    2112),
                ValdaBexDebugLevel.All);
        }

        /// <summary>
        /// Called when no master answered, either from the watchdog or from
        /// HandleOwnOrForeignMaster late in negotiation. A fixed slave reports NoMasterIsRunning
        /// and stays slave. An Auto slave removes the list head and takes over if its own name is
        /// now first, or at once when the list is already empty. Every other case, including an
        /// undecided station, becomes sole master. The exception is a station already master
        /// outside fixed Master mode, which only raises BecameMaster again.
        /// </summary>
        private void HandleMasterMissed() {
            EndNegotiation();
            if (IsFixedSlave()) {
                RaiseError(
                    ValdaBexError.NoMasterIsRunning,
                    CyneRa.Shared.CandidateAccount.ConnectInitializer(2158));
                BecomeSlave();
            } else if (IsAutoSlave()) {
                // Example: on ST02 with the list ST01, ST02, ST03, ST01 is removed and ST02
                // becomes master. On ST03 the list shrinks to ST02, ST03, and ST03 waits for
                // another watchdog period.
                if (m_Stations.Count > 0) {
                    m_Stations.RemoveAt(0);
                    WriteLog(
                        CyneRa.Shared.CandidateAccount.ConnectInitializer(
                            2260) + BuildStationList(),
                        ValdaBexDebugLevel.ErrorsAndMessages);
                    if (IsNextMaster()) {
                        BecomeMaster();
                    }
                } else {
                    WriteLog(
                        CyneRa.Shared.CandidateAccount.ConnectInitializer(
                            2344),
                        ValdaBexDebugLevel.ErrorsAndMessages);
                    BecomeMaster();
                }
            } else {
                WriteLog(
                    CyneRa.Shared.CandidateAccount.ConnectInitializer(
                        2412),
                    ValdaBexDebugLevel.ErrorsAndMessages);
                if (IsMaster() && !IsFixedMaster()) {
                    RaiseBecameMaster();
                } else {
                    BecomeSoleMaster();
                }
            }
        }

        /// <summary>
        /// The null-conditional call reads the delegate once. A handler removed concurrently cannot
        /// cause a null call, and nothing happens when there are no handlers.
        /// </summary>
        private void RaiseBecameMaster() {
            m_BecameMaster?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseMasterStationChanged(AwnMasterEventArgs args) {
            m_MasterStationChanged?.Invoke(this, args);
        }

        private void RaiseBecameSlave() {
            m_BecameSlave?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseStationCountChanged(AwnStationCountEventArgs args) {
            m_StationCountChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Operations 68, 81 and 85 are the master notice, master request and station message that
        /// this class itself sends. Any other operation is ignored.
        /// </summary>
        private void HandleSend(AwnSend receivedSend) {
            AwnOperation operation = receivedSend.Operation;
            if (operation == (AwnOperation)68) {
                HandleMasterNotice(receivedSend);
            } else if (operation == (AwnOperation)81) {
                AnswerMasterRequest(receivedSend);
            } else if (operation == (AwnOperation)85) {
                HandleStationMessage(receivedSend);
            }
        }

        /// <summary>
        /// For a notice from another station of the group: a fixed Master only reports
        /// MasterAlreadyRunning and leaves its watchdog alone. An Auto master compares names, an
        /// undecided station negotiates, and a fixed slave that has not yet taken a role becomes
        /// slave.
        /// </summary>
        private void HandleMasterNotice(AwnSend receivedSend) {
            if (!IsSameGroup(receivedSend, false) || IsFromThisStation(receivedSend)) {
                HandleOwnOrForeignMaster();
                return;
            }
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    2456) + receivedSend.Header.DLoc
                + CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    2548),
                ValdaBexDebugLevel.All);
            if (IsFixedMaster()) {
                RaiseError(
                    ValdaBexError.MasterAlreadyRunning,
                    CyneRa.Shared.CandidateAccount.ConnectInitializer(
                        2556) + receivedSend.Header.DLoc
                    + CyneRa.Shared.CandidateAccount.ConnectInitializer(
                        2548));
                return;
            }
            if (IsAutoMaster()) {
                AnswerOtherMaster(receivedSend);
            } else if (IsUndecided()) {
                NegotiateWith(receivedSend);
            } else if (IsFixedSlave() && m_Role == ValdaBexMode.Auto) {
                BecomeSlave();
            }
            // Restarting the watchdog on each such notice moves its deadline 50 s past the latest
            // notice from another station of the group. An Auto slave therefore times out only
            // after that long without one.
            m_WatchdogTimer.Stop();
            if (IsAutoSlave()) {
                m_WatchdogTimer.Start();
            }
        }

        /// <summary>
        /// The list lock is held for the whole handling, including any role changes it triggers.
        /// Example: data 'O' followed by 'ST01' gives tag 'O' and payload 'ST01'.
        /// </summary>
        private void HandleStationMessage(AwnSend receivedSend) {
            string dataText;
            string stationPayload;
            char tagChar;
            lock (m_Stations.SyncRoot) {
                dataText = receivedSend.Data.Data;
                if (dataText.Length <= ShortDataLength) {
                    return;
                }
                WriteLog(
                    CyneRa.Shared.CandidateAccount.ConnectInitializer(
                        2686) + dataText,
                    ValdaBexDebugLevel.ErrorsAndMessages);
                tagChar = dataText[0];
                stationPayload = dataText.Substring(1, dataText.Length - 1);
                switch (tagChar) {
                case StationAddedTag:
                    // Only masters keep the list that others adopt. A new name is appended once,
                    // and the list is republished even when the name was already there, so a
                    // station that announces itself again still receives the list.
                    if (IsMaster()) {
                        if (IndexOfStation(stationPayload) < 0) {
                            m_Stations.Add(stationPayload);
                        }
                        PublishStationList();
                    }
                    break;
                case StationListTag:
                    // Drops the separator that BuildStationList puts after 'L'.
                    TakeStationList(stationPayload.Remove(0, 1));
                    // A slave missing from the received list announces itself again.
                    if (IndexOfStation(m_DLoc) < 0 && IsSlave()) {
                        AnnounceStation();
                    }
                    break;
                case StationLeftTag:
                    // Leaves are applied on every station, whatever its role.
                    RemoveStation(stationPayload);
                    break;
                }
            }
        }

        /// <summary>
        /// An Auto master does not adopt a received list. It steps down if the list's head sorts
        /// below its own name and otherwise keeps its role. Any other station replaces its list
        /// with the received names. Example: master ST02 receiving a list headed by ST01 becomes
        /// slave; with a list headed by ST03 it only logs.
        /// </summary>
        private void TakeStationList(string list) {
            string[] stations;
            stations = list.Split(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(1990).ToCharArray());
            if (IsAutoMaster()) {
                if (stations.Length == 0) {
                    return;
                }
                if (string.CompareOrdinal(stations[0], m_DLoc) < 0) {
                    BecomeSlave();
                    WriteLog(
                        string.Concat(
                            CyneRa.Shared.CandidateAccount.ConnectInitializer(2728),
                            stations[0],
                            CyneRa.Shared.CandidateAccount.ConnectInitializer(2788)),
                        ValdaBexDebugLevel.ErrorsAndMessages);
                } else {
                    WriteLog(
                        string.Concat(
                            CyneRa.Shared.CandidateAccount.ConnectInitializer(2728),
                            stations[0],
                            CyneRa.Shared.CandidateAccount.ConnectInitializer(2802)),
                        ValdaBexDebugLevel.ErrorsAndMessages);
                }
                return;
            }
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    2816),
                ValdaBexDebugLevel.ErrorsAndMessages);
            m_Stations.Clear();
            // Names are taken in the sender's order, so the sender's head becomes the head here.
            m_Stations.AddRange(stations);
            // Split always returns at least one element, so m_Stations[0] exists. The master event
            // fires only when the head of the list changes.
            if (!m_Stations[0].Equals(m_MasterDLoc)) {
                m_MasterDLoc = m_Stations[0].ToString();
                RaiseMasterStationChanged(new AwnMasterEventArgs(m_MasterDLoc));
            }
            // Raised for every list taken, even when the count has not changed.
            RaiseStationCountChanged(new AwnStationCountEventArgs(m_Stations.Count));
        }

        /// <summary>
        /// Unknown names are ignored. Example: on Auto slave ST02 with the list ST01, ST02, ST03,
        /// removing ST01 makes ST02 the head, so it becomes master. A station that is already
        /// master instead republishes the shortened list.
        /// </summary>
        private void RemoveStation(string name) {
            int index = IndexOfStation(name);
            if (index > -1) {
                m_Stations.RemoveAt(index);
            }
            if (IsNextMaster()) {
                BecomeMaster();
            } else if (IsMaster()) {
                PublishStationList();
            }
        }

        /// <summary>
        /// When wholeDId is false, only the first 5 characters of the group id must match.
        /// </summary>
        private bool IsSameGroup(AwnSend receivedSend, bool wholeDId) {
            if (wholeDId) {
                return receivedSend.Header.DId.Equals(m_DId);
            }
            return receivedSend.Header.DId.StartsWith(
                m_DId.Substring(0, 5));
        }

        private bool IsFromThisStation(AwnSend receivedSend) {
            // The location comparison is ordinal and case-sensitive.
            return receivedSend.Header.DLoc.Equals(m_DLoc);
        }

        /// <summary>
        /// Uses the same reference as SendMasterNotice but operation 81, which a master answers
        /// through AnswerMasterRequest.
        /// </summary>
        private void SendMasterRequest() {
            IAwnSend outgoingSend;
            outgoingSend = AwnFactory.CreateAwnSend(null);
            outgoingSend.Reference.SetIdAndReference(
                (AwnReferenceId)53,
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    1774));
            outgoingSend.Pos = 0;
            outgoingSend.Operation = (AwnOperation)81;
            SendQuietly(outgoingSend, false);
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    2892),
                ValdaBexDebugLevel.ErrorsAndMessages);
        }

        /// <summary>
        /// The data is a fixed prefix plus this station's location, sent as operation 85, so
        /// HandleStationMessage on other stations reads its first character as the tag.
        /// </summary>
        private void AnnounceStation() {
            IAwnSend outgoingSend;
            outgoingSend = AwnFactory.CreateAwnSend(null);
            outgoingSend.Reference.Id = (AwnReferenceId)82;
            outgoingSend.Data.Data = CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    2932) + m_DLoc;
            outgoingSend.Pos = 0;
            outgoingSend.Operation = (AwnOperation)85;
            SendQuietly(outgoingSend, false);
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    2938) + outgoingSend.Data.Data,
                ValdaBexDebugLevel.ErrorsAndMessages);
        }

        /// <summary>
        /// Sends the full list to the group and raises StationCountChanged locally with its size.
        /// When the service is inactive the send is skipped, but the event still fires.
        /// </summary>
        private void PublishStationList() {
            string stationList;
            IAwnSend outgoingSend;
            IAwnData outgoingData;
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    2986),
                ValdaBexDebugLevel.ErrorsAndMessages);
            stationList = BuildStationList();
            WriteLog(stationList, ValdaBexDebugLevel.ErrorsAndMessages);
            outgoingSend = AwnFactory.CreateAwnSend(null);
            outgoingData = AwnFactory.CreateAwnData(stationList);
            outgoingSend.Data = outgoingData;
            outgoingSend.Pos = 0;
            outgoingSend.Reference.Id = (AwnReferenceId)82;
            outgoingSend.Operation = (AwnOperation)85;
            SendQuietly(outgoingSend, false);
            RaiseStationCountChanged(new AwnStationCountEventArgs(m_Stations.Count));
        }

        private void HandleTickElapsed(
            object eventSender,
            ElapsedEventArgs elapsedArgs) {
            if (m_Owner.SynchronizationContext == null) {
                CountTick(eventSender);
                return;
            }
            m_Owner.SynchronizationContext.Post(CountTick, eventSender);
        }

        /// <summary>
        /// Each tick adds one, and a station still claiming sends a master request. The fourth tick
        /// ends negotiation, and an Auto station that is still undecided then becomes slave.
        /// Example: with no answer at all, requests go out on ticks 1 to 4, and the station turns
        /// slave about 4 s after connecting.
        /// </summary>
        private void CountTick(object callbackState) {
            WriteLog(CyneRa.Shared.CandidateAccount.ConnectInitializer(3040), ValdaBexDebugLevel.ErrorsAndMessages);
            lock (this) {
                m_TickCount++;
                if (m_Negotiating && m_ClaimsMaster) {
                    SendMasterRequest();
                }
                if (m_TickCount >= 4) {
                    EndNegotiation();
                    if (IsUndecided()) {
                        BecomeSlave();
                    }
                }
            }
        }

        /// <summary>
        /// Handles two Auto masters in one group. The lower name keeps the role and republishes its
        /// list, which makes the other step down through TakeStationList; the higher name becomes
        /// slave at once. Example: ST01 hearing ST02 republishes, and ST02 hearing ST01 becomes
        /// slave.
        /// </summary>
        private void AnswerOtherMaster(AwnSend receivedSend) {
            if (HasPrecedenceOver(receivedSend)) {
                WriteLog(
                    CyneRa.Shared.CandidateAccount.ConnectInitializer(
                        3232),
                    ValdaBexDebugLevel.ErrorsAndMessages);
                PublishStationList();
            } else {
                WriteLog(
                    CyneRa.Shared.CandidateAccount.ConnectInitializer(
                        3084) + receivedSend.Header.DLoc
                    + CyneRa.Shared.CandidateAccount.ConnectInitializer(
                        3192),
                    ValdaBexDebugLevel.ErrorsAndMessages);
                BecomeSlave();
            }
        }

        private void HandleWatchdogElapsed(
            object eventSender,
            ElapsedEventArgs elapsedArgs) {
            if (m_Owner.SynchronizationContext == null) {
                HandleMasterTimeout(eventSender);
                return;
            }
            m_Owner.SynchronizationContext.Post(HandleMasterTimeout, eventSender);
        }

        private void HandleMasterTimeout(object callbackState) {
            WriteLog(
                CyneRa.Shared.CandidateAccount.ConnectInitializer(
                    3360),
                ValdaBexDebugLevel.ErrorsAndMessages);
            // The disconnect check under the lock drops a timeout that was queued before the
            // connection was lost.
            lock (this) {
                if (!m_Disconnected) {
                    HandleMasterMissed();
                }
            }
        }
    }
}
