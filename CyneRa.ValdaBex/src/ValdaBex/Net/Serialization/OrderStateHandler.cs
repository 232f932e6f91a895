/*
 * Routes order and vehicle messages from the service through state-specific handlers. These check
 * each change against the stored copy, update the main or foreign order list, persist the lists
 * and send replies. HandleDataWaiting receives each message and passes request references to
 * DispatchSend, which splits vehicles from orders; orders then go through HandleOrder to the
 * delete, cancel or per-state handlers, which change the main list only under
 * m_MainOrders.SyncRoot. Queries from other stations are answered from m_QueryResults under their
 * own lock, and where both locks are held the query lock is taken first. The service is created in
 * the constructor and turned on by ActivateService, and only a master saves after each change.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.CompilerServices;
using System.Threading;
using ValdaBex.Net.Dictionaries;
using CyneRa.AwnCollection;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using CyneRa.ValdaBex;
using CyneRa.Listeners;

namespace ValdaBex.Net.Serialization;

/// <summary>
/// Keeps the local order lists in step with order and vehicle messages from the control service,
/// checks each order state change against the stored copy, and persists both lists to a directory
/// or to isolated storage.
/// </summary>
internal sealed class OrderStateHandler
{
    /// <summary>
    /// Created by CreateAwnService. Most members dereference it without a check, so it must be set
    /// before they are called.
    /// </summary>
    private AwnService? m_AwnService;

    /// <summary>
    /// Empty means the state files go to the user's isolated storage for the domain instead of a
    /// directory; a non-empty value is joined to the file name with a separator when loading and
    /// saving.
    /// </summary>
    private string m_SaveDirectory = string.Empty;

    /// <summary>
    /// Holds the outgoing collection that AnswerQuery sends back. It is guarded by m_QueryResultsLock.
    /// </summary>
    private readonly OrderQueryFilter m_QueryResults;

    /// <summary>
    /// Second order list. It receives orders that were not taken into m_MainOrders and is saved under
    /// its own file name.
    /// </summary>
    private readonly AwnOrdersCollection m_ForeignOrders;

    /// <summary>
    /// Owning order management: it receives every log line and the list-changed, vehicle, config
    /// and error notifications, and it supplies Info, the shared master location, the debug level
    /// and the SharedStateFiles switch.
    /// </summary>
    private readonly AwnOrderManagement m_Owner;

    /// <summary>
    /// Source of the station settings read by ConfigureService and of the IsMaster, IsMonitor,
    /// IsAutoMaster and IsAutoSlave switches that choose between the master and non-master paths.
    /// </summary>
    private readonly Map m_Map;

    /// <summary>
    /// Main order list. All lookups and changes go through its SyncRoot lock.
    /// </summary>
    private readonly AwnOrdersCollection m_MainOrders;

    /// <summary>
    /// Backing field for BeforeAbortOrder. Each raise reads it once through the null-conditional
    /// call, so a handler list that another thread is swapping is never invoked half-changed.
    /// </summary>
    private event AwnOrderStateEventHandler? m_BeforeAbortOrder;

    private event AwnOrderStateEventHandler? m_OrderStateChanged;

    private event AwnOrderStateEventHandler? m_OrderUpdatedOnSlave;

    /// <summary>
    /// Number of attempts LoadOrderList and SaveOrderList make when an IOException occurs.
    /// </summary>
    private const int RetryCount = 4;

    private const string DataExtension = ".data";

    private const string FilteredDataExtension = ".fdata";

    /// <summary>
    /// Guards m_QueryResults. Where it is held together with m_MainOrders.SyncRoot (AnswerQuery
    /// calling SendQueryResults), this lock is taken first, and new code should keep that order.
    /// </summary>
    private readonly object m_QueryResultsLock = new();

    /// <summary>
    /// Lock-free subscription: the compare-exchange loop retries until no other thread has replaced
    /// the handler list between the read and the write, so concurrent adds and removes are not
    /// lost.
    /// </summary>
    internal event AwnOrderStateEventHandler BeforeAbortOrder
    {
        add
        {
            AwnOrderStateEventHandler? oldHandlers;
            AwnOrderStateEventHandler? seenHandlers = m_BeforeAbortOrder;
            AwnOrderStateEventHandler? newHandlers;
            do
            {
                oldHandlers = seenHandlers;
                // Delegate.Combine builds a new delegate and leaves oldHandlers as it was, so a
                // lost race costs only a retry from the value CompareExchange returned.
                newHandlers = (AwnOrderStateEventHandler?)Delegate.Combine(oldHandlers, value);
                seenHandlers = Interlocked.CompareExchange(ref m_BeforeAbortOrder, newHandlers, oldHandlers);
            }
            while (seenHandlers != oldHandlers);
        }
        remove
        {
            AwnOrderStateEventHandler? oldHandlers;
            AwnOrderStateEventHandler? seenHandlers = m_BeforeAbortOrder;
            AwnOrderStateEventHandler? newHandlers;
            do
            {
                oldHandlers = seenHandlers;
                // Delegate.Remove drops the last occurrence of value; if value was never added the
                // list comes back unchanged and the exchange still completes.
                newHandlers = (AwnOrderStateEventHandler?)Delegate.Remove(oldHandlers, value);
                seenHandlers = Interlocked.CompareExchange(ref m_BeforeAbortOrder, newHandlers, oldHandlers);
            }
            while (seenHandlers != oldHandlers);
        }
    }

    /// <summary>
    /// Same lock-free pattern as BeforeAbortOrder. It is raised by RaiseOrderState only when
    /// m_Map.IsMaster() is true.
    /// </summary>
    internal event AwnOrderStateEventHandler OrderStateChanged
    {
        add
        {
            AwnOrderStateEventHandler? oldHandlers;
            AwnOrderStateEventHandler? seenHandlers = m_OrderStateChanged;
            AwnOrderStateEventHandler? newHandlers;
            do
            {
                oldHandlers = seenHandlers;
                newHandlers = (AwnOrderStateEventHandler?)Delegate.Combine(oldHandlers, value);
                seenHandlers = Interlocked.CompareExchange(ref m_OrderStateChanged, newHandlers, oldHandlers);
            }
            while (seenHandlers != oldHandlers);
        }
        remove
        {
            AwnOrderStateEventHandler? oldHandlers;
            AwnOrderStateEventHandler? seenHandlers = m_OrderStateChanged;
            AwnOrderStateEventHandler? newHandlers;
            do
            {
                oldHandlers = seenHandlers;
                newHandlers = (AwnOrderStateEventHandler?)Delegate.Remove(oldHandlers, value);
                seenHandlers = Interlocked.CompareExchange(ref m_OrderStateChanged, newHandlers, oldHandlers);
            }
            while (seenHandlers != oldHandlers);
        }
    }

    /// <summary>
    /// Same lock-free pattern. It is raised by RaiseOrderState only when m_Map.IsMaster() is
    /// false.
    /// </summary>
    internal event AwnOrderStateEventHandler OrderUpdatedOnSlave
    {
        add
        {
            AwnOrderStateEventHandler? oldHandlers;
            AwnOrderStateEventHandler? seenHandlers = m_OrderUpdatedOnSlave;
            AwnOrderStateEventHandler? newHandlers;
            do
            {
                oldHandlers = seenHandlers;
                newHandlers = (AwnOrderStateEventHandler?)Delegate.Combine(oldHandlers, value);
                seenHandlers = Interlocked.CompareExchange(ref m_OrderUpdatedOnSlave, newHandlers, oldHandlers);
            }
            while (seenHandlers != oldHandlers);
        }
        remove
        {
            AwnOrderStateEventHandler? oldHandlers;
            AwnOrderStateEventHandler? seenHandlers = m_OrderUpdatedOnSlave;
            AwnOrderStateEventHandler? newHandlers;
            do
            {
                oldHandlers = seenHandlers;
                newHandlers = (AwnOrderStateEventHandler?)Delegate.Remove(oldHandlers, value);
                seenHandlers = Interlocked.CompareExchange(ref m_OrderUpdatedOnSlave, newHandlers, oldHandlers);
            }
            while (seenHandlers != oldHandlers);
        }
    }

    /// <summary>
    /// The query filter is built over the main list only. The service is created here but stays
    /// inactive until ActivateService sets Active.
    /// </summary>
    internal OrderStateHandler(AwnOrderManagement owner, AwnOrdersCollection orders, AwnOrdersCollection foreignOrders, Map map)
    {
        m_Owner = owner;
        m_MainOrders = orders;
        m_ForeignOrders = foreignOrders;
        m_Map = map;
        m_QueryResults = new OrderQueryFilter(owner, orders);
        CreateAwnService();
    }

    /// <summary>
    /// Reads the flag straight from the service. ConfigureService overwrites it from the owner's
    /// debug level, so a value set through SetDebug lasts only until the next configuration.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public bool GetDebug()
    {
        return m_AwnService.Debug;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public void SetDebug(bool value)
    {
        m_AwnService.Debug = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    internal AwnSendCollection GetQueryResults()
    {
        // Locked on m_QueryResultsLock so callers do not read the collection while AnswerOrderQuery or
        // AnswerQuery is changing it.
        lock (m_QueryResultsLock)
        {
            return m_QueryResults.GetSends();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public string GetSaveDirectory()
    {
        return m_SaveDirectory;
    }

    /// <summary>
    /// Only stored here; LoadStateFiles and SaveStateFiles create the directory when it is missing,
    /// and an empty value switches both to isolated storage.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public void SetSaveDirectory(string value)
    {
        m_SaveDirectory = value;
    }

    /// <summary>
    /// Everything runs under m_MainOrders.SyncRoot, including the before-delete and list-changed
    /// events and the cancels sent, so event handlers execute while the lock is held. An unknown
    /// order number is logged and thrown as AwnNonExistingOrderException with position -1.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void RemoveOrder(string OrderNr)
    {
        WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4150) + OrderNr);
        if (m_AwnService == null)
        {
            throw new InvalidOperationException(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4382));
        }
        lock (m_MainOrders.SyncRoot)
        {
            int orderIndex = m_MainOrders.Find(OrderNr);
            if (orderIndex < 0)
            {
                WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4150) + OrderNr + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4316));
                throw new AwnNonExistingOrderException(OrderNr, -1);
            }
            AwnOrderItemsCollection awnOrderItemsCollection = m_MainOrders[orderIndex];
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4180) + awnOrderItemsCollection.Order);
            // If any position is still Announced, the before-delete event is raised with cancel
            // preset to true, and its handler may keep or override that.
            bool DoCancel = HasAnnouncedItem(awnOrderItemsCollection);
            AwnBeforeDeleteOrderEventArgs arg = new(OrderNr, DoCancel);
            m_Owner.RaiseBeforeDeleteOrder(arg);
            // A handler that leaves CancelDelete set stops the deletion here, and nothing has been
            // sent or removed yet.
            if (arg.CancelDelete)
            {
                WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4254));
                return;
            }
            // Cancels are sent before the collection is cleared, because SendItems reads the
            // vehicle and the positions from it.
            SendItems(awnOrderItemsCollection, AwnOperation.Cancel);
            awnOrderItemsCollection.Clear();
            awnOrderItemsCollection.RemoveVehicle();
            // The entry is removed from the list as a whole after it is emptied, and the
            // list-changed event follows only once it is gone.
            m_MainOrders.Remove(awnOrderItemsCollection);
            m_Owner.RaiseOrderListChanged(EventArgs.Empty);
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4150) + OrderNr + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4234));
        }
    }

    /// <summary>
    /// useCache true asks with the MaterialStreamToLagerData reference, false with
    /// LagerToMaterialStreamData. The answer arrives later in HandleDataWaiting under one of these
    /// Data references and is handed to the owner through RaiseConfigReceived. The service must
    /// already be active, or InvalidOperationException is thrown.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void RequestConfig(bool useCache)
    {
        AwnReferenceId awnReferenceId = (useCache ? AwnReferenceId.MaterialStreamToLagerData : AwnReferenceId.LagerToMaterialStreamData);
        if (m_AwnService == null || !m_AwnService.Active)
        {
            throw new InvalidOperationException(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4468));
        }
        // Login is done explicitly because the service is created with LoginOnActive turned off.
        m_AwnService.Login();
        // The query carries an empty order number, a default AwnDateTime and an offset of 0.
        m_AwnService.DoSimpleQuery(awnReferenceId, string.Empty, new AwnDateTime(), 0);
    }

    /// <summary>
    /// Both lists are loaded from files named after GetStateFilePrefix, main list first. A missing
    /// file leaves its list untouched, and failures other than IOException propagate to the caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void LoadStateFiles()
    {
        // With an empty directory setting nothing is created, and isolated storage is used
        // instead.
        if (!string.IsNullOrEmpty(GetSaveDirectory()) && !Directory.Exists(GetSaveDirectory()))
        {
            Directory.CreateDirectory(GetSaveDirectory());
        }
        string ordersFileName = GetStateFilePrefix() + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4554);
        string foreignOrdersFileName = GetStateFilePrefix() + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4568);
        LoadOrderList(m_MainOrders, ordersFileName);
        LoadOrderList(m_ForeignOrders, foreignOrdersFileName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void DispatchSend(IAwnSend mSend, bool doRead, bool doDelete = false)
    {
        // Only the two request references are accepted. HandleDataWaiting routes the Data
        // references elsewhere, and any other reference throws ArgumentException after a log line.
        if (mSend.Reference.Id != AwnReferenceId.MaterialStreamToLagerRequest && mSend.Reference.Id != AwnReferenceId.LagerToMaterialStreamRequest)
        {
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4584));
            throw new ArgumentException(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4642), paramName: CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4764));
        }
        // Vehicle data is checked first. Data that is neither a vehicle nor an order throws.
        if (mSend.Data is AwnVehicle)
        {
            HandleVehicle(mSend, doRead, doDelete);
            return;
        }
        AwnOrder? awnOrder = mSend.Data as AwnOrder;
        if (awnOrder == null)
        {
            throw new ArgumentException(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4776), paramName: CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4764));
        }
        // HandleDataWaiting calls this with doRead true and doDelete left at false.
        HandleOrder(mSend, awnOrder, doRead, doDelete);
    }

    /// <summary>
    /// Sets up the service with the programs environment setting.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ConfigureService()
    {
        // Does nothing when the service has not been created yet.
        if (m_AwnService != null)
        {
            WriteLog($"{CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4894)}{m_AwnService.Active}");
            AwnServiceState serviceState = m_AwnService.ServiceState;
            // The connection state is captured once, so the logout here and the login at the end
            // use the same decision even after Logout changes the live state.
            if (serviceState >= AwnServiceState.Connecting && m_AwnService.Active)
            {
                m_AwnService.Logout();
            }
            // Every value is read fresh from the map and the owner, so changed settings take
            // effect only when ConfigureService runs again.
            m_AwnService.DId = m_Map.GetDId();
            // With IsMaster set, the location shared by the order management is used instead of
            // the map's own value.
            m_AwnService.DLoc = m_Map.IsMaster() ? m_Owner.SharedMasterDLoc : m_Map.GetDLoc();
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4956) + m_AwnService.DLoc);
            m_AwnService.Repeat = m_Map.GetRepeat();
            m_AwnService.Info = m_Owner.Info;
            m_AwnService.Priority = m_Map.GetPriority();
            m_AwnService.DIQuality = m_Map.GetDIQuality();
            m_AwnService.DOQuality = m_Map.GetDOQuality();
            m_AwnService.License = m_Map.GetLicenseText();
            m_AwnService.Address = m_Map.GetAddress();
            m_AwnService.UseBroadcasts = m_Map.UsesBroadcasts();
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5022) + m_Map.GetAddress());
            // Overrides the UseBroadcasts value assigned just above, so broadcasts always end up
            // off. The earlier value only reaches the log line.
            m_AwnService.UseBroadcasts = false;
            // Debug is on only when the owner's level is All; any other level turns it off.
            m_AwnService.Debug = m_Owner.DebugLevel == ValdaBexDebugLevel.All;
            if (serviceState >= AwnServiceState.Connecting && m_AwnService.Active)
            {
                m_AwnService.Login();
            }
        }
    }

    /// <summary>
    /// Force is passed to SaveOrderList for both lists; without it, a list whose IsChanged is false
    /// is skipped. The main list is written before the foreign list.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SaveStateFiles(bool Force)
    {
        if (!string.IsNullOrEmpty(GetSaveDirectory()) && !Directory.Exists(GetSaveDirectory()))
        {
            Directory.CreateDirectory(GetSaveDirectory());
        }
        string ordersFileName = GetStateFilePrefix() + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4554);
        string foreignOrdersFileName = GetStateFilePrefix() + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4568);
        SaveOrderList(m_MainOrders, ordersFileName, Force);
        SaveOrderList(m_ForeignOrders, foreignOrdersFileName, Force);
    }

    /// <summary>
    /// The vehicle, when present, goes first, then every position in collection order, all with the
    /// same operation. SendWithOperation overwrites each item's Operation, so the items keep that
    /// operation after the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SendItems(AwnOrderItemsCollection items, AwnOperation operation)
    {
        if (m_AwnService == null)
        {
            throw new InvalidOperationException(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4468));
        }
        if (items.HasVehicle)
        {
            SendWithOperation(items.Vehicle, operation, false);
        }
        foreach (IAwnSend item in items)
        {
            SendWithOperation(item, operation, false);
        }
    }

    /// <summary>
    /// Dereferences m_AwnService without a check. The synchronization context is assigned before
    /// activation, and the login itself happens later in HandleConnect once the service reports a
    /// connection.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ActivateService()
    {
        m_AwnService.SynchronizationContext = m_Owner.SynchronizationContext;
        m_AwnService.Active = true;
        WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5094) + m_AwnService.About);
    }

    /// <summary>
    /// HandleDisconnect also clears Active, and HandleConnect skips the login until ActivateService
    /// sets it again.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void DeactivateService()
    {
        m_AwnService.Active = false;
        WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5186));
    }

    /// <summary>
    /// Returns true at the first position whose data is an AwnOrder in the Announced state. Items
    /// with other data are skipped, and an empty collection gives false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HasAnnouncedItem(AwnOrderItemsCollection cSend)
    {
        bool result = false;
        foreach (IAwnSend item in cSend)
        {
            AwnOrder? awnOrder = item.Data as AwnOrder;
            if (awnOrder != null && awnOrder.OrderState == AwnOrderState.Announced)
            {
                WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5276) + item.Pos.ToString(CultureInfo.InvariantCulture) + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5314));
                result = true;
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Called by HandleUndefined when a stored copy exists. A stored order in any state other than
    /// Undefined rejects the message with AwnStateChangeException (old state, new state). Otherwise
    /// a Rule operation means the position is already there, and AwnAlreadyInsertedException is
    /// thrown. The method returns normally only for a stored Undefined order and an operation other
    /// than Rule.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckInsert(IAwnOrder iAwnOrder, IAwnSend iSend)
    {
        WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5340)));
        if (iAwnOrder.OrderState != AwnOrderState.Undefined && iSend.Data is AwnOrder awnOrder)
        {
            AwnOrderState awnOrderState = awnOrder.OrderState;
            WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5462)), ValdaBexDebugLevel.OnlyErrors);
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5572) + iAwnOrder.OrderState + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5596) + awnOrderState, ValdaBexDebugLevel.OnlyErrors);
            throw new AwnStateChangeException(iAwnOrder.OrderState, awnOrderState);
        }
        if (iSend.Operation == AwnOperation.Rule)
        {
            WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5624)), ValdaBexDebugLevel.OnlyErrors);
            throw new AwnAlreadyInsertedException(iSend);
        }
    }

    /// <summary>
    /// Persists both lists only on the master station; on any other station this does nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveIfMaster(bool force)
    {
        if (m_Map.IsMaster())
        {
            SaveStateFiles(force);
        }
    }

    /// <summary>
    /// Every log line gets the same prefix and goes to the owner; the default level is
    /// ErrorsAndMessages.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void WriteLog(string message, ValdaBexDebugLevel level = ValdaBexDebugLevel.ErrorsAndMessages)
    {
        m_Owner.WriteLogLine(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5678) + message, level);
    }

    /// <summary>
    /// Works on the main list entry with this order number. It sends a Cancel for the entry's
    /// vehicle, removes the vehicle, and drops the entry when no positions remain. An unknown order
    /// number changes nothing and raises no event.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CancelVehicle(string order, bool doRead, bool doDelete)
    {
        lock (m_MainOrders.SyncRoot)
        {
            int orderIndex = m_MainOrders.Find(order);
            if (orderIndex >= 0)
            {
                AwnOrderItemsCollection awnOrderItemsCollection = m_MainOrders[orderIndex];
                if (awnOrderItemsCollection.HasVehicle)
                {
                    SendWithOperation(awnOrderItemsCollection.Vehicle, AwnOperation.Cancel, false);
                    WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5718) + awnOrderItemsCollection.Vehicle.Reference.LicensePlate + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5752) + order + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4234));
                    awnOrderItemsCollection.RemoveVehicle();
                }
                else
                {
                    WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5770) + order);
                    // A missing vehicle is tolerated when doRead is set and throws otherwise.
                    if (!doRead)
                    {
                        throw new AwnNonExistingVehicleException(order);
                    }
                }
                // Checked whether or not a vehicle was removed, so an entry without positions is
                // dropped here even when doRead let a missing vehicle pass.
                if (awnOrderItemsCollection.Count == 0)
                {
                    m_MainOrders.Remove(awnOrderItemsCollection);
                    WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5858));
                }
                // doDelete suppresses the list-changed notification.
                if (!doDelete)
                {
                    m_Owner.RaiseOrderListChanged(EventArgs.Empty);
                }
            }
        }
        // Runs even when the order was not found, so the save check always happens.
        SaveIfMaster(force: true);
    }

    /// <summary>
    /// Picks the handler by the incoming state. Delete has no case here, so a Delete message that
    /// HandleOrder sends this way (with IsMonitor set and an operation other than Cancel) is logged
    /// and returns false, and nothing is saved or sent.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ApplyOrderState(AwnOrderState eState, IAwnOrder? iAwnOrder, IAwnSend iSend, bool doRead, bool doDelete, bool AllowEndStart)
    {
        switch (eState)
        {
            case AwnOrderState.Undefined:
                return HandleUndefined(iAwnOrder, iSend, doRead, doDelete, AllowEndStart);
            case AwnOrderState.Confirmed:
                return HandleConfirmed(iAwnOrder, iSend, doRead, doDelete, AllowEndStart);
            case AwnOrderState.Announced:
                return HandleAnnounced(iAwnOrder, iSend, doRead, doDelete, AllowEndStart);
            case AwnOrderState.Break:
                return HandleBreak(iAwnOrder, iSend, doRead, doDelete, AllowEndStart);
            case AwnOrderState.Complete:
                return HandleComplete(iAwnOrder, iSend, doRead, doDelete, AllowEndStart);
            default:
                WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5930)));
                return false;
        }
    }

    /// <summary>
    /// Runs on the service's connect event. Exceptions are logged and not rethrown, so a failed
    /// login or query never leaves this handler.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleConnect(object? sender, EventArgs e)
    {
        try
        {
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5988) + m_AwnService.Address);
            if (m_AwnService.Active)
            {
                m_AwnService.Login();
                // The start-up queries are sent only when the main list is still empty,
                // IsAutoSlave is set and state files are not shared. A station that already loaded
                // or shares its state does not ask again.
                if (m_MainOrders.Count == 0 && m_Map.IsAutoSlave() && !m_Owner.SharedStateFiles)
                {
                    WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6062));
                    // The offsets differ between the two directions, -5 here and 0 below, so the
                    // two queries do not cover the same time span.
                    m_AwnService.DoSimpleQuery(AwnReferenceId.MaterialStreamToLagerRequest, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6128), new AwnDateTime(AwnDateTimeType.Now), -5);
                    m_AwnService.DoSimpleQuery(AwnReferenceId.LagerToMaterialStreamRequest, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6128), new AwnDateTime(AwnDateTimeType.Now), 0);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6134) + ex.ToString());
        }
    }

    /// <summary>
    /// Runs on the service's data event and handles one received message. Any exception from the
    /// handlers, including state-change and already-inserted rejections, is logged at OnlyErrors
    /// level and not passed on.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDataWaiting(object? sender, EventArgs e)
    {
        try
        {
            IAwnSend awnSend = m_AwnService.Receive(true);
            WriteLog(DescribeSend(awnSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6222) + awnSend.Reference + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6274) + awnSend.Operation));
            switch (awnSend.Reference.Id)
            {
                case AwnReferenceId.MaterialStreamToLagerRequest:
                case AwnReferenceId.LagerToMaterialStreamRequest:
                    // Incoming messages always run with doRead true, which is the read
                    // path in the handlers.
                    DispatchSend(awnSend, doRead: true);
                    break;
                // Configuration data is not stored in the order lists; it goes straight to the
                // owner's config-received event.
                case AwnReferenceId.MaterialStreamToLagerData:
                case AwnReferenceId.LagerToMaterialStreamData:
                    m_Owner.RaiseConfigReceived(new AwnFileEventArgs(awnSend));
                    break;
                default:
                    WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6300) + awnSend.Reference.Id + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6370));
                    break;
            }
        }
        catch (Exception ex)
        {
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6390) + ex.ToString(), ValdaBexDebugLevel.OnlyErrors);
        }
    }

    /// <summary>
    /// Active is cleared before the owner is told, so HandleConnect will not log in again until
    /// ActivateService is called.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDisconnect(object? sender, EventArgs e)
    {
        try
        {
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6486));
            m_AwnService.Active = false;
            m_Owner.OnDisconnected(this);
        }
        catch (Exception ex)
        {
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6538) + ex.ToString());
        }
    }

    /// <summary>
    /// Every message is logged and passed to ReceiveMessage; Error and Fatal severities are also
    /// reported to the owner as an error first.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleMessageWaiting(object? sender, EventArgs e)
    {
        try
        {
            IAwnMessage message = m_AwnService.Message;
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6632), ValdaBexDebugLevel.All);
            WriteLog(message.ToString());
            if (message.Severity == AwnMessageSeverity.Error || message.Severity == AwnMessageSeverity.Fatal)
            {
                m_Owner.ReportError(new ValdaBexErrorEventArgs(ValdaBexError.NetmanMessage, message.Text, message));
            }
            m_Owner.ReceiveMessage(message);
        }
        catch (Exception ex)
        {
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6700) + ex.ToString(), ValdaBexDebugLevel.OnlyErrors);
        }
    }

    /// <summary>
    /// With SharedStateFiles set, the prefix is just the map's DId, so every location with that DId
    /// reads and writes the same files. Otherwise a separator and the DLoc are appended.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetStateFilePrefix()
    {
        return m_Map.GetDId() + (m_Owner.SharedStateFiles ? string.Empty : (CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6802) + m_Map.GetDLoc()));
    }

    /// <summary>
    /// Fills m_QueryResults with the open positions selected by position and order number, then
    /// answers under the same lock. AnswerQuery takes m_QueryResultsLock again, which works because
    /// a C# lock is reentrant for the thread that holds it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AnswerOrderQuery(IAwnSend iSend)
    {
        int pos = iSend.Pos;
        string order = iSend.Reference.Order;
        lock (m_QueryResultsLock)
        {
            m_QueryResults.SelectOpenSends(pos, order);
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6808) + m_QueryResults.GetSends().Count);
            AnswerQuery(iSend);
        }
    }

    /// <summary>
    /// Same as AnswerOrderQuery, but selects vehicles by license plate and order number.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AnswerVehicleQuery(IAwnSend iSend)
    {
        string licensePlate = iSend.Reference.LicensePlate;
        string order = iSend.Reference.Order;
        lock (m_QueryResultsLock)
        {
            m_QueryResults.SelectVehicles(licensePlate, order);
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6858) + m_QueryResults.GetSends().Count);
            AnswerQuery(iSend);
        }
    }

    /// <summary>
    /// Builds the common log prefix from the sender's DId and DLoc, the order number and the
    /// position, formatted with the invariant culture, followed by the text.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string DescribeSend(IAwnSend iSend, string text)
    {
        return iSend.Header.DId
            + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(298)
            + iSend.Header.DLoc
            + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6912)
            + iSend.Reference.Order
            + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(298)
            + iSend.Pos.ToString(CultureInfo.InvariantCulture)
            + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(3892)
            + text;
    }

    /// <summary>
    /// Called only from the constructor, so the four event handlers are attached exactly once.
    /// HandleConnect and RequestConfig log in themselves.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateAwnService()
    {
        m_AwnService = new AwnService
        {
            LoginOnActive = false,
            DisableOnLogout = false
        };
        m_AwnService.DataWaitingEvent += HandleDataWaiting;
        m_AwnService.ConnectEvent += HandleConnect;
        m_AwnService.MessageWaitingEvent += HandleMessageWaiting;
        m_AwnService.DisconnectEvent += HandleDisconnect;
    }

    /// <summary>
    /// Holds the list's lock for every attempt, including the 250 ms pauses between them. Only
    /// IOException is retried, up to RetryCount times; after the fourth failure the method returns
    /// with the list unchanged and no exception. A successful load or a missing file returns at
    /// once.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadOrderList(AwnOrdersCollection oOrders, string sFullName)
    {
        lock (oOrders.SyncRoot)
        {
            int triesLeft = RetryCount;
            while (triesLeft > 0)
            {
                try
                {
                    if (!string.IsNullOrEmpty(GetSaveDirectory()))
                    {
                        string path = GetSaveDirectory() + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7008) + sFullName;
                        WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7014) + path);
                        // A missing file is not an error. The list just stays as it was.
                        if (File.Exists(path))
                        {
                            oOrders.LoadFromFile(path);
                        }
                    }
                    else
                    {
                        // Isolated storage gets a single attempt, because after one IOException
                        // triesLeft reaches 0 and the loop ends.
                        triesLeft = 1;
                        WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6932) + sFullName);
                        using (IsolatedStorageFile userStoreForDomain = IsolatedStorageFile.GetUserStoreForDomain())
                        {
                            // GetFileNames treats the name as a search pattern, so a non-empty
                            // result means the file exists.
                            if (userStoreForDomain.GetFileNames(sFullName).Length != 0)
                            {
                                oOrders.LoadFromIsoStore(userStoreForDomain, sFullName);
                            }
                        }
                    }
                    WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7066) + oOrders.Count + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7084));
                    return;
                }
                catch (IOException ex)
                {
                    WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7102) + ex.Message, ValdaBexDebugLevel.OnlyErrors);
                    Thread.Sleep(250);
                    triesLeft--;
                }
            }
        }
    }

    /// <summary>
    /// Looks up the local order that matches the sent item.
    /// </summary>
    /// <returns>Management order or null if not found.</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private AwnOrder? FindStoredOrder(IAwnSend oSend, out bool doUpdate)
    {
        // doUpdate is true only when the stored copy is in the Break state. When the position is
        // found but holds no AwnOrder, null comes back with doUpdate false, just as for a position
        // that is not found.
        lock (m_MainOrders.SyncRoot)
        {
            AwnOrderItemsCollection awnOrderItemsCollection = m_MainOrders.FindSendItem(oSend, out var iIndex);
            if (iIndex >= 0)
            {
                AwnOrder? awnOrder = awnOrderItemsCollection[iIndex].Data as AwnOrder;
                if (awnOrder != null && awnOrder.OrderState == AwnOrderState.Break)
                {
                    WriteLog(DescribeSend(oSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7138)));
                    doUpdate = true;
                }
                else
                {
                    doUpdate = false;
                    WriteLog(DescribeSend(oSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7242)));
                }
                return awnOrder;
            }
        }
        WriteLog(DescribeSend(oSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7310)));
        doUpdate = false;
        return null;
    }

    /// <summary>
    /// Master stations raise OrderStateChanged and all others raise OrderUpdatedOnSlave, both with
    /// the same arguments.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RaiseOrderState(IAwnSend iSend, AwnOrderState eNewState)
    {
        if (m_Map.IsMaster())
        {
            m_OrderStateChanged?.Invoke(this, new AwnOrderStateEventArgs(iSend, eNewState));
        }
        else
        {
            m_OrderUpdatedOnSlave?.Invoke(this, new AwnOrderStateEventArgs(iSend, eNewState));
        }
    }

    /// <summary>
    /// Turns the incoming order into a delete record. BeforeAbortOrder is raised first when
    /// AllowEndStart is false. Then the incoming order is rewritten in place to the Undefined
    /// state, the AlreadyInOrderList result, the View operation and an empty Result text. Because
    /// the object changes in place, the reply HandleOrder sends carries these values. The record is
    /// kept only when a stored copy exists or the sender has the local DId.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HandleDeleteState(IAwnSend iSend, AwnOrder iAwnOrder, bool doDelete, bool AllowEndStart)
    {
        bool result = false;
        AwnOrder? awnOrder = FindStoredOrder(iSend, out var doUpdate);
        if (!CheckStateChange(doUpdate, doDelete, AllowEndStart, awnOrder, iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7390)))
        {
            return false;
        }
        if (!AllowEndStart)
        {
            // Raised before the keep-or-drop decision, so subscribers see the abort even when the
            // record is not kept afterwards.
            m_BeforeAbortOrder?.Invoke(this, new AwnOrderStateEventArgs(iSend, AwnOrderState.Delete));
        }
        // Start and end are both set to now, so the sent-back order shows a zero duration.
        iAwnOrder.OrderRealStart = new AwnDateTime(AwnDateTimeType.Now);
        iAwnOrder.OrderRealEnd = new AwnDateTime(AwnDateTimeType.Now);
        iAwnOrder.OrderState = AwnOrderState.Undefined;
        iAwnOrder.ResultCode = AwnResult.AlreadyInOrderList;
        iSend.Operation = AwnOperation.View;
        iSend.Result = string.Empty;
        if (awnOrder != null || IsSameGroup(iSend, true))
        {
            lock (m_MainOrders.SyncRoot)
            {
                m_MainOrders.AddSend(iSend);
            }
            WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7428)));
            result = true;
        }
        else
        {
            WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7532)));
        }
        if (result && doDelete && !AllowEndStart)
        {
            RaiseOrderState(iSend, AwnOrderState.Delete);
        }
        return result;
    }

    /// <summary>
    /// Takes over an order that has been announced.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HandleAnnounced(IAwnOrder? iAwnOrder, IAwnSend iSend, bool doRead, bool doDelete, bool AllowEndStart)
    {
        // A stored copy or a sender with the local DId lets the position into the main list. A
        // foreign sender with no stored copy is only logged and false is returned, so HandleOrder
        // neither saves nor replies.
        bool result = false;
        if (!CheckStateChange(doRead, doDelete, AllowEndStart, iAwnOrder, iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7650)))
        {
            return false;
        }
        if (iAwnOrder != null || IsSameGroup(iSend, true))
        {
            lock (m_MainOrders.SyncRoot)
            {
                m_MainOrders.AddSend(iSend);
            }
            WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7690)));
            result = true;
        }
        else
        {
            WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7802)));
        }
        // The state event is raised only for a kept position with doDelete set and AllowEndStart
        // clear.
        if (result && doDelete && !AllowEndStart)
        {
            RaiseOrderState(iSend, AwnOrderState.Announced);
        }
        return result;
    }

    /// <summary>
    /// Removes one position from the main list, and drops the order entry only when no positions
    /// and no vehicle are left. Returns true only when a position was removed, so a removal from
    /// m_ForeignOrders triggers no save or reply in HandleOrder.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HandleCancel(IAwnSend iSend, bool doRead, bool doDelete)
    {
        bool result = false;
        // Orders with this reserved number are never removed.
        if (iSend.Reference.Order == CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7922))
        {
            return false;
        }
        lock (m_MainOrders.SyncRoot)
        {
            AwnOrderItemsCollection awnOrderItemsCollection = m_MainOrders.FindSendItem(iSend, out var iIndex);
            if (awnOrderItemsCollection != null && iIndex > -1)
            {
                awnOrderItemsCollection.RemoveAt(iIndex);
                WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7946)));
                result = true;
                if (awnOrderItemsCollection.Count == 0 && !awnOrderItemsCollection.HasVehicle)
                {
                    m_MainOrders.Remove(awnOrderItemsCollection);
                    WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8026)));
                }
            }
            else
            {
                WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8108)));
                // An unknown position throws unless doRead is set. When the sender is foreign it
                // is also removed from m_ForeignOrders.
                if (!doRead)
                {
                    throw new AwnNonExistingOrderException(iSend.Reference.Order, iSend.Pos);
                }
                if (!IsSameGroup(iSend, true))
                {
                    WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8170)));
                    m_ForeignOrders.RemoveSend(iSend);
                    if (!doDelete)
                    {
                        m_Owner.RaiseForeignOrderListChanged();
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Same flow as HandleAnnounced, but a kept position raises the Break state.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HandleBreak(IAwnOrder? iAwnOrder, IAwnSend iSend, bool doRead, bool doDelete, bool AllowEndStart)
    {
        bool result = false;
        if (!CheckStateChange(doRead, doDelete, AllowEndStart, iAwnOrder, iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8252)))
        {
            return false;
        }
        if (iAwnOrder != null || IsSameGroup(iSend, true))
        {
            lock (m_MainOrders.SyncRoot)
            {
                m_MainOrders.AddSend(iSend);
            }
            WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8296)));
            result = true;
        }
        else
        {
            WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8420)));
        }
        if (result && doDelete && !AllowEndStart)
        {
            RaiseOrderState(iSend, AwnOrderState.Break);
        }
        return result;
    }

    /// <summary>
    /// Same flow again, for Complete; CheckStateChange may throw AwnStateChangeException before
    /// anything is stored.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HandleComplete(IAwnOrder? iAwnOrder, IAwnSend iSend, bool doRead, bool doDelete, bool AllowEndStart)
    {
        bool result = false;
        if (!CheckStateChange(doRead, doDelete, AllowEndStart, iAwnOrder, iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8544)))
        {
            return false;
        }
        if (iAwnOrder != null || IsSameGroup(iSend, true))
        {
            lock (m_MainOrders.SyncRoot)
            {
                m_MainOrders.AddSend(iSend);
            }
            WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8594)));
            result = true;
        }
        else
        {
            WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8744)));
        }
        if (result && doDelete && !AllowEndStart)
        {
            RaiseOrderState(iSend, AwnOrderState.Complete);
        }
        return result;
    }

    /// <summary>
    /// Handles a new or reset order. Data that is not an AwnOrder returns false, and doRead with
    /// doDelete and no AllowEndStart is logged and rejected. When doDelete is clear and a stored
    /// copy exists, CheckInsert may throw before anything is added.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HandleUndefined(IAwnOrder? iAwnOrder, IAwnSend iSend, bool doRead, bool doDelete, bool AllowEndStart)
    {
        bool result = false;
        if (!(iSend.Data is AwnOrder awnOrder))
        {
            return false;
        }
        if (doRead && doDelete && !AllowEndStart)
        {
            WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8874)));
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5572) + iAwnOrder.OrderState + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5596) + awnOrder.OrderState);
            return false;
        }
        if (!doDelete && iAwnOrder != null)
        {
            CheckInsert(iAwnOrder, iSend);
        }
        // A new order from a foreign sender, on the delete path, goes to m_ForeignOrders and not into
        // m_MainOrders.
        if (iAwnOrder == null && !IsSameGroup(iSend, true) && doDelete)
        {
            WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9058)));
            // This branch leaves result false, so the caller neither saves nor replies for a
            // foreign order.
            m_ForeignOrders.AddSend(iSend);
            m_Owner.RaiseForeignOrderListChanged();
        }
        else
        {
            lock (m_MainOrders.SyncRoot)
            {
                m_MainOrders.AddSend(iSend);
            }
            WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8972)));
            result = true;
        }
        if (result && doDelete && !AllowEndStart)
        {
            RaiseOrderState(iSend, AwnOrderState.Undefined);
        }
        return result;
    }

    /// <summary>
    /// Same flow as HandleAnnounced for the Confirmed state; CheckStateChange rejects or throws
    /// first when the stored copy forbids the change.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HandleConfirmed(IAwnOrder? iAwnOrder, IAwnSend iSend, bool doRead, bool doDelete, bool AllowEndStart)
    {
        bool result = false;
        if (!CheckStateChange(doRead, doDelete, AllowEndStart, iAwnOrder, iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9258)))
        {
            return false;
        }
        if (iAwnOrder != null || IsSameGroup(iSend, true))
        {
            lock (m_MainOrders.SyncRoot)
            {
                m_MainOrders.AddSend(iSend);
            }
            WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9306)));
            result = true;
        }
        else
        {
            WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9434)));
        }
        if (result && doDelete && !AllowEndStart)
        {
            RaiseOrderState(iSend, AwnOrderState.Confirmed);
        }
        return result;
    }

    /// <summary>
    /// Entry point for order messages. A Create operation is a query and is answered from the main
    /// list. Any other message goes to the delete, cancel or per-state handler, and a true result
    /// saves the lists on the master, notifies the owner and may send the message back.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleOrder(IAwnSend iSend, AwnOrder iAwnOrder, bool doRead, bool doDelete)
    {
        AwnOrderState awnOrderState = iAwnOrder.OrderState;
        AwnOperation operation = iSend.Operation;
        // The stored order is looked up before the empty-order check, so the lookup log is written
        // even when the message then throws.
        AwnOrder? awnOrder = FindStoredOrder(iSend, out var doUpdate);
        WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9562) + iSend.Reference + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(3892) + iSend.Operation);
        if (iSend.Reference.Order.Length == 0)
        {
            throw new ArgumentException(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9594), CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4764));
        }
        if (operation == AwnOperation.Create)
        {
            AnswerOrderQuery(iSend);
            return;
        }
        // Checked after the Create branch, so a query for position 0 is still answered, while a
        // change to position 0 or below is ignored without a log line.
        if (iSend.Pos <= 0)
        {
            return;
        }
        bool listChanged;
        // A Delete state is handled as a delete only when IsMonitor is false. Otherwise it goes on
        // to the operation checks below.
        if (awnOrderState == AwnOrderState.Delete && !m_Map.IsMonitor())
        {
            listChanged = HandleDeleteState(iSend, iAwnOrder, doRead, doDelete);
        }
        else if (operation == AwnOperation.Cancel)
        {
            // On the master, a Cancel read from a foreign sender for an order stored here is kept
            // as a delete record instead of removing the position.
            if (doRead && m_Map.IsMaster() && !IsSameGroup(iSend, true) && awnOrder != null)
            {
                listChanged = HandleDeleteState(iSend, iAwnOrder, doRead, doDelete);
            }
            else
            {
                listChanged = HandleCancel(iSend, doRead, doDelete);
            }
        }
        else
        {
            listChanged = ApplyOrderState(awnOrderState, awnOrder, iSend, doUpdate, doRead, doDelete);
        }
        if (listChanged)
        {
            SaveIfMaster(force: true);
            m_Owner.RaiseOrderListChanged(EventArgs.Empty);
        }
        // The reply is sent when IsMaster is set or when the message did not come from the
        // management path.
        if (listChanged && (m_Map.IsMaster() || !doRead))
        {
            // The message object itself is sent back, carrying the operation and order fields the
            // handlers set on it.
            m_AwnService.Send(iSend);
        }
    }

    /// <summary>
    /// Entry point for vehicle messages. On the local path (doRead false), a missing order number
    /// or plate throws. On the read path, an empty order number is let through while an empty plate
    /// ends processing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleVehicle(IAwnSend iSend, bool doRead, bool doDelete)
    {
        string order = iSend.Reference.Order;
        string licensePlate = iSend.Reference.LicensePlate;
        WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9690) + iSend.Reference + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(3892) + iSend.Operation);
        if (order.Length == 0)
        {
            if (iSend.Operation != AwnOperation.Create)
            {
                WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9726));
            }
            if (!doRead)
            {
                throw new ArgumentException(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9594), CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4764));
            }
        }
        if (licensePlate.Length == 0)
        {
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9854));
            if (!doRead)
            {
                throw new ArgumentException(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9998), CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4764));
            }
            return;
        }
        AwnOperation operation = iSend.Operation;
        if (operation == AwnOperation.Cancel)
        {
            // A Cancel from a foreign sender on the read path is ignored when IsMaster is set.
            if (doRead && m_Map.IsMaster() && !IsSameGroup(iSend, true))
            {
                return;
            }
            CancelVehicle(order, doRead, doDelete);
            SaveIfMaster(force: true);
        }
        else if (operation == AwnOperation.Create)
        {
            // Create asks for vehicles and is answered from the main list without storing
            // anything.
            AnswerVehicleQuery(iSend);
        }
        else
        {
            StoreVehicle(iSend, doRead, doDelete);
            SaveIfMaster(force: true);
        }
    }

    /// <summary>
    /// Exact compares the sender's DId with the local one in full. Otherwise the sender's DId only
    /// has to start with the first five characters of the local one, so a local ABCDE12 matches a
    /// sender ABCDE99; a local DId shorter than five characters makes Substring throw
    /// ArgumentOutOfRangeException. Every call here passes true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsSameGroup(IAwnSend oSend, bool Exact)
    {
        if (Exact)
        {
            return oSend.Header.DId.Equals(m_Map.GetDId());
        }
        return oSend.Header.DId.StartsWith(m_Map.GetDId().Substring(0, 5));
    }

    /// <summary>
    /// Skips an unchanged list unless forced. Each attempt takes the list's lock. An IOException is
    /// logged and retried at once, with no pause, up to RetryCount times, after which the method
    /// returns without saving and without throwing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveOrderList(AwnOrdersCollection oOrders, string sFullName, bool bForce)
    {
        if (!oOrders.IsChanged && !bForce)
        {
            return;
        }
        int triesLeft = RetryCount;
        while (triesLeft > 0)
        {
            try
            {
                lock (oOrders.SyncRoot)
                {
                    if (!string.IsNullOrEmpty(GetSaveDirectory()))
                    {
                        string path = GetSaveDirectory() + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7008) + sFullName;
                        WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10180) + path, ValdaBexDebugLevel.All);
                        oOrders.SaveToFile(path);
                    }
                    else
                    {
                        WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10110) + sFullName, ValdaBexDebugLevel.All);
                        using (IsolatedStorageFile userStoreForDomain = IsolatedStorageFile.GetUserStoreForDomain())
                        {
                            oOrders.SaveToIsoStore(userStoreForDomain, sFullName);
                        }
                    }
                    WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10226) + oOrders.Count + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7084), ValdaBexDebugLevel.All);
                    return;
                }
            }
            catch (IOException ex)
            {
                WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10242) + ex.Message, ValdaBexDebugLevel.OnlyErrors);
                triesLeft--;
            }
        }
    }

    /// <summary>
    /// Stamps each result with the SPS50Id header, the asking station's DLoc, the local DId and a
    /// new time, then sends it to the destination. All but the last go out as View and the last as
    /// Exit, so three results send View, View, Exit and a single result sends Exit alone. Called
    /// under m_QueryResultsLock, it takes m_MainOrders.SyncRoot inside it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendQueryResults(string sDLoc, AwnSendCollection cResults)
    {
        lock (m_MainOrders.SyncRoot)
        {
            int count = cResults.Count;
            for (int i = 0; i < count; i++)
            {
                IAwnSend awnSend = cResults[i];
                awnSend.Header.Id = AwnHeaderId.SPS50Id;
                awnSend.Header.DLoc = sDLoc;
                awnSend.Header.DId = m_AwnService.DId;
                awnSend.Header.Time = new AwnDateTime();
                AwnOperation iOperation;
                if (i == count - 1)
                {
                    iOperation = AwnOperation.Exit;
                }
                else
                {
                    iOperation = AwnOperation.View;
                }
                SendWithOperation(awnSend, iOperation, toDestination: true);
            }
        }
    }

    /// <summary>
    /// When results exist, they are sent to the asker's DLoc; when there are none, the query itself
    /// goes back to its sender as a Cancel.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AnswerQuery(IAwnSend iSend)
    {
        string dloc = iSend.Header.DLoc;
        lock (m_QueryResultsLock)
        {
            if (m_QueryResults.GetSends().Count > 0)
            {
                SendQueryResults(dloc, m_QueryResults.GetSends());
            }
            else
            {
                SendWithOperation(iSend, AwnOperation.Cancel, toDestination: true);
            }
        }
    }

    /// <summary>
    /// Sets the operation on the object before sending, so the caller's message keeps that
    /// operation afterwards; toDestination is passed straight to the service.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendWithOperation(IAwnSend iSend, AwnOperation iOperation, bool toDestination)
    {
        iSend.Operation = iOperation;
        m_AwnService.Send(iSend, toDestination);
    }

    /// <summary>
    /// Adds or updates the vehicle in the main list under its lock. On the local path, a Rule for
    /// an order that already has a vehicle throws AwnAlreadyInsertedException. On the read path, a
    /// foreign sender is ignored. AddSend is called whether or not an order with that number was
    /// found.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StoreVehicle(IAwnSend iSend, bool doRead, bool doDelete)
    {
        AwnOrderItemsCollection? awnOrderItemsCollection = null;
        lock (m_MainOrders.SyncRoot)
        {
            int orderIndex = m_MainOrders.Find(iSend.Reference.Order);
            if (orderIndex >= 0)
            {
                awnOrderItemsCollection = m_MainOrders[orderIndex];
            }
            if (!doRead && awnOrderItemsCollection != null && awnOrderItemsCollection.HasVehicle && iSend.Operation == AwnOperation.Rule)
            {
                WriteLog(DescribeSend(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10276)), ValdaBexDebugLevel.OnlyErrors);
                throw new AwnAlreadyInsertedException(iSend);
            }
            // Set before the foreign-sender check, so even an ignored message ends up with
            // operation View.
            iSend.Operation = AwnOperation.View;
            if (doRead && !IsSameGroup(iSend, true))
            {
                return;
            }
            m_MainOrders.AddSend(iSend);
            if (!doDelete)
            {
                m_Owner.RaiseOrderListChanged(EventArgs.Empty);
            }
            if (m_Map.IsMaster() && !doDelete)
            {
                m_Owner.RaiseVehicleUpdated(new AwnVehicleEventArgs(iSend));
            }
            // The stored vehicle is sent on when IsAutoMaster is set or the call is local.
            if (m_Map.IsAutoMaster() || !doRead)
            {
                SendWithOperation(iSend, AwnOperation.View, false);
            }
            WriteLog(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10354) + iSend.Reference.Order + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(298) + iSend.Reference.LicensePlate + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10388));
        }
    }

    /// <summary>
    /// Checks the state change of an order that is already known.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckStateChange(bool doRead, bool doDelete, bool AllowEndStart, IAwnOrder? iAwnOrder, IAwnSend iSend, string iCommand)
    {
        // Data that is not an AwnOrder is rejected, and no stored copy means a new position, which
        // is always accepted. Otherwise the stored and incoming states are compared. With doDelete
        // or AllowEndStart set, any change passes after a log line; with both clear,
        // AwnStateChangeException is thrown with the stored state and the incoming state.
        if (!(iSend.Data is AwnOrder awnOrder))
        {
            return false;
        }
        if (iAwnOrder == null)
        {
            return true;
        }
        AwnOrderState awnOrderState = awnOrder.OrderState;
        AwnOrderState orderState = iAwnOrder.OrderState;

        // Captures the order number, position and both states for the log lines below.
        string StateText()
        {
            return iSend.Reference.Order + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(298) + iSend.Pos + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10476) + orderState + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5596) + awnOrderState;
        }

        // With doRead and doDelete both set and AllowEndStart not set, the change is only logged
        // and rejected.
        if (doRead && doDelete && !AllowEndStart)
        {
            WriteLog(DescribeSend(iSend, iCommand + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10408)));
            WriteLog(StateText());
            return false;
        }
        // Example: a stored Complete, an incoming Break and AllowEndStart set return true here.
        if (AllowEndStart && orderState == AwnOrderState.Complete && awnOrderState == AwnOrderState.Break)
        {
            WriteLog(StateText());
            return true;
        }
        if (doDelete || AllowEndStart)
        {
            WriteLog(StateText());
            return true;
        }
        WriteLog(DescribeSend(iSend, iCommand + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10504)));
        WriteLog(StateText());
        throw new AwnStateChangeException(orderState, awnOrderState);
    }

    static OrderStateHandler()
    {
    }
}
