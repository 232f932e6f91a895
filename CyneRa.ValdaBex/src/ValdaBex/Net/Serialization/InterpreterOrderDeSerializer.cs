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
internal sealed class InterpreterOrderDeSerializer
{
    /// <summary>
    /// Created by ManageProcess. Most members dereference it without a check, so it must be set
    /// before they are called.
    /// </summary>
    private AwnService? m_Tag;

    private string m_Params = string.Empty;

    /// <summary>
    /// Holds the outgoing collection that SearchManager sends back. It is guarded by _Identifier.
    /// </summary>
    private readonly DecoratorInitializerListener _Status;

    /// <summary>
    /// Second order list. It receives orders that were not taken into _Config and is saved under
    /// its own file name.
    /// </summary>
    private readonly AwnOrdersCollection _Observer;

    private readonly AwnOrderManagement m_Code;

    private readonly Map dispatcher;

    /// <summary>
    /// Main order list. All lookups and changes go through its SyncRoot lock.
    /// </summary>
    private readonly AwnOrdersCollection _Config;

    private event AwnOrderStateEventHandler? _Resolver;

    private event AwnOrderStateEventHandler? comparator;

    private event AwnOrderStateEventHandler? _Publisher;

    private const int _Singleton = 4;

    private const string utils = ".data";

    private const string _Reg = ".fdata";

    private readonly object _Identifier = new();

    /// <summary>
    /// Lock-free subscription: the compare-exchange loop retries until no other thread has replaced
    /// the handler list between the read and the write, so concurrent adds and removes are not
    /// lost.
    /// </summary>
    internal event AwnOrderStateEventHandler InvokeManager
    {
        add
        {
            AwnOrderStateEventHandler? awnOrderStateEventHandler;
            AwnOrderStateEventHandler? awnOrderStateEventHandler2 = _Resolver;
            AwnOrderStateEventHandler? awnOrderStateEventHandler3;
            do
            {
                awnOrderStateEventHandler = awnOrderStateEventHandler2;
                awnOrderStateEventHandler3 = (AwnOrderStateEventHandler?)Delegate.Combine(awnOrderStateEventHandler, value);
                awnOrderStateEventHandler2 = Interlocked.CompareExchange(ref _Resolver, awnOrderStateEventHandler3, awnOrderStateEventHandler);
            }
            while (awnOrderStateEventHandler2 != awnOrderStateEventHandler);
        }
        remove
        {
            AwnOrderStateEventHandler? awnOrderStateEventHandler;
            AwnOrderStateEventHandler? awnOrderStateEventHandler2 = _Resolver;
            AwnOrderStateEventHandler? awnOrderStateEventHandler3;
            do
            {
                awnOrderStateEventHandler = awnOrderStateEventHandler2;
                awnOrderStateEventHandler3 = (AwnOrderStateEventHandler?)Delegate.Remove(awnOrderStateEventHandler, value);
                awnOrderStateEventHandler2 = Interlocked.CompareExchange(ref _Resolver, awnOrderStateEventHandler3, awnOrderStateEventHandler);
            }
            while (awnOrderStateEventHandler2 != awnOrderStateEventHandler);
        }
    }

    /// <summary>
    /// Same lock-free pattern as InvokeManager. It is raised by ChangeProcess only when
    /// dispatcher.IsMaster() is true.
    /// </summary>
    internal event AwnOrderStateEventHandler IncludeManager
    {
        add
        {
            AwnOrderStateEventHandler? awnOrderStateEventHandler;
            AwnOrderStateEventHandler? awnOrderStateEventHandler2 = comparator;
            AwnOrderStateEventHandler? awnOrderStateEventHandler3;
            do
            {
                awnOrderStateEventHandler = awnOrderStateEventHandler2;
                awnOrderStateEventHandler3 = (AwnOrderStateEventHandler?)Delegate.Combine(awnOrderStateEventHandler, value);
                awnOrderStateEventHandler2 = Interlocked.CompareExchange(ref comparator, awnOrderStateEventHandler3, awnOrderStateEventHandler);
            }
            while (awnOrderStateEventHandler2 != awnOrderStateEventHandler);
        }
        remove
        {
            AwnOrderStateEventHandler? awnOrderStateEventHandler;
            AwnOrderStateEventHandler? awnOrderStateEventHandler2 = comparator;
            AwnOrderStateEventHandler? awnOrderStateEventHandler3;
            do
            {
                awnOrderStateEventHandler = awnOrderStateEventHandler2;
                awnOrderStateEventHandler3 = (AwnOrderStateEventHandler?)Delegate.Remove(awnOrderStateEventHandler, value);
                awnOrderStateEventHandler2 = Interlocked.CompareExchange(ref comparator, awnOrderStateEventHandler3, awnOrderStateEventHandler);
            }
            while (awnOrderStateEventHandler2 != awnOrderStateEventHandler);
        }
    }

    /// <summary>
    /// Same lock-free pattern. It is raised by ChangeProcess only when dispatcher.IsMaster() is
    /// false.
    /// </summary>
    internal event AwnOrderStateEventHandler LogoutManager
    {
        add
        {
            AwnOrderStateEventHandler? awnOrderStateEventHandler;
            AwnOrderStateEventHandler? awnOrderStateEventHandler2 = _Publisher;
            AwnOrderStateEventHandler? awnOrderStateEventHandler3;
            do
            {
                awnOrderStateEventHandler = awnOrderStateEventHandler2;
                awnOrderStateEventHandler3 = (AwnOrderStateEventHandler?)Delegate.Combine(awnOrderStateEventHandler, value);
                awnOrderStateEventHandler2 = Interlocked.CompareExchange(ref _Publisher, awnOrderStateEventHandler3, awnOrderStateEventHandler);
            }
            while (awnOrderStateEventHandler2 != awnOrderStateEventHandler);
        }
        remove
        {
            AwnOrderStateEventHandler? awnOrderStateEventHandler;
            AwnOrderStateEventHandler? awnOrderStateEventHandler2 = _Publisher;
            AwnOrderStateEventHandler? awnOrderStateEventHandler3;
            do
            {
                awnOrderStateEventHandler = awnOrderStateEventHandler2;
                awnOrderStateEventHandler3 = (AwnOrderStateEventHandler?)Delegate.Remove(awnOrderStateEventHandler, value);
                awnOrderStateEventHandler2 = Interlocked.CompareExchange(ref _Publisher, awnOrderStateEventHandler3, awnOrderStateEventHandler);
            }
            while (awnOrderStateEventHandler2 != awnOrderStateEventHandler);
        }
    }

    internal InterpreterOrderDeSerializer(AwnOrderManagement code, AwnOrdersCollection config, AwnOrdersCollection observer, Map map)
    {
        m_Code = code;
        _Config = config;
        _Observer = observer;
        dispatcher = map;
        _Status = new DecoratorInitializerListener(code, config);
        ManageProcess();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public bool PublishManager()
    {
        return m_Tag.Debug;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public void MapManager(bool value)
    {
        m_Tag.Debug = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    internal AwnSendCollection ConnectManager()
    {
        // Locked on _Identifier so callers do not read the collection while CancelProcess or
        // SearchManager is changing it.
        lock (_Identifier)
        {
            return _Status.RemoveManager();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public string TestManager()
    {
        return m_Params;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public void FillManager(string value)
    {
        m_Params = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void CalculateProcess(string OrderNr)
    {
        PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4150) + OrderNr);
        if (m_Tag == null)
        {
            throw new InvalidOperationException(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4382));
        }
        lock (_Config.SyncRoot)
        {
            int i = _Config.Find(OrderNr);
            if (i < 0)
            {
                PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4150) + OrderNr + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4316));
                throw new AwnNonExistingOrderException(OrderNr, -1);
            }
            AwnOrderItemsCollection awnOrderItemsCollection = _Config[i];
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4180) + awnOrderItemsCollection.Order);
            // If any position is still Announced, the before-delete event is raised with cancel
            // preset to true, and its handler may keep or override that.
            bool DoCancel = FlushProcess(awnOrderItemsCollection);
            AwnBeforeDeleteOrderEventArgs arg = new(OrderNr, DoCancel);
            m_Code.RaiseBeforeDeleteOrder(arg);
            // A handler that leaves CancelDelete set stops the deletion here, and nothing has been
            // sent or removed yet.
            if (arg.CancelDelete)
            {
                PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4254));
                return;
            }
            // Cancels are sent before the collection is cleared, because CreateProcess reads the
            // vehicle and the positions from it.
            CreateProcess(awnOrderItemsCollection, AwnOperation.Cancel);
            awnOrderItemsCollection.Clear();
            awnOrderItemsCollection.RemoveVehicle();
            _Config.Remove(awnOrderItemsCollection);
            m_Code.RaiseOrderListChanged(EventArgs.Empty);
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4150) + OrderNr + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4234));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void PatchProcess(bool VisitorData)
    {
        AwnReferenceId awnReferenceId = (VisitorData ? AwnReferenceId.MaterialStreamToLagerData : AwnReferenceId.LagerToMaterialStreamData);
        if (m_Tag == null || !m_Tag.Active)
        {
            throw new InvalidOperationException(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4468));
        }
        // Login is done explicitly because the service is created with LoginOnActive turned off.
        m_Tag.Login();
        m_Tag.DoSimpleQuery(awnReferenceId, string.Empty, new AwnDateTime(), 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void CloneProcess()
    {
        if (!string.IsNullOrEmpty(TestManager()) && !Directory.Exists(TestManager()))
        {
            Directory.CreateDirectory(TestManager());
        }
        string constant = PopProcess() + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4554);
        string constant2 = PopProcess() + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4568);
        ForgotProcess(_Config, constant);
        ForgotProcess(_Observer, constant2);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void CompareProcess(IAwnSend mSend, bool ManagementData, bool AutoPatch = false)
    {
        if (mSend.Reference.Id != AwnReferenceId.MaterialStreamToLagerRequest && mSend.Reference.Id != AwnReferenceId.LagerToMaterialStreamRequest)
        {
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4584));
            throw new ArgumentException(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4642), paramName: CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4764));
        }
        if (mSend.Data is AwnVehicle)
        {
            AssetManager(mSend, ManagementData, AutoPatch);
            return;
        }
        AwnOrder? awnOrder = mSend.Data as AwnOrder;
        if (awnOrder == null)
        {
            throw new ArgumentException(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4776), paramName: CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4764));
        }
        InstantiateManager(mSend, awnOrder, ManagementData, AutoPatch);
    }

    /// <summary>
    /// Sets up the service with the programs environment setting.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ResolveProcess()
    {
        // Does nothing when the service has not been created yet.
        if (m_Tag != null)
        {
            PushProcess($"{CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4894)}{m_Tag.Active}");
            AwnServiceState serviceState = m_Tag.ServiceState;
            // The connection state is captured once, so the logout here and the login at the end
            // use the same decision even after Logout changes the live state.
            if (serviceState >= AwnServiceState.Connecting && m_Tag.Active)
            {
                m_Tag.Logout();
            }
            m_Tag.DId = dispatcher.GetDId();
            // With IsMaster set, the location shared by the order management is used instead of
            // the dispatcher's own value.
            m_Tag.DLoc = dispatcher.IsMaster() ? m_Code.SharedMasterDLoc : dispatcher.GetDLoc();
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4956) + m_Tag.DLoc);
            m_Tag.Repeat = dispatcher.GetRepeat();
            m_Tag.Info = m_Code.Info;
            m_Tag.Priority = dispatcher.GetPriority();
            m_Tag.DIQuality = dispatcher.GetDIQuality();
            m_Tag.DOQuality = dispatcher.GetDOQuality();
            m_Tag.License = dispatcher.GetLicenseText();
            m_Tag.Address = dispatcher.GetAddress();
            m_Tag.UseBroadcasts = dispatcher.UsesBroadcasts();
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5022) + dispatcher.GetAddress());
            // Overrides the UseBroadcasts value assigned just above, so broadcasts always end up
            // off. The earlier value only reaches the log line.
            m_Tag.UseBroadcasts = false;
            m_Tag.Debug = m_Code.DebugLevel == ValdaBexDebugLevel.All;
            if (serviceState >= AwnServiceState.Connecting && m_Tag.Active)
            {
                m_Tag.Login();
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void VisitProcess(bool Force)
    {
        if (!string.IsNullOrEmpty(TestManager()) && !Directory.Exists(TestManager()))
        {
            Directory.CreateDirectory(TestManager());
        }
        string constant = PopProcess() + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4554);
        string constant2 = PopProcess() + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4568);
        SetManager(_Config, constant, Force);
        SetManager(_Observer, constant2, Force);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void CreateProcess(AwnOrderItemsCollection Column, AwnOperation Operation)
    {
        if (m_Tag == null)
        {
            throw new InvalidOperationException(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4468));
        }
        if (Column.HasVehicle)
        {
            InitManager(Column.Vehicle, Operation, false);
        }
        foreach (IAwnSend item in Column)
        {
            InitManager(item, Operation, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void WriteProcess()
    {
        m_Tag.SynchronizationContext = m_Code.SynchronizationContext;
        m_Tag.Active = true;
        PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5094) + m_Tag.About);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void CallProcess()
    {
        m_Tag.Active = false;
        PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5186));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FlushProcess(AwnOrderItemsCollection cSend)
    {
        bool result = false;
        foreach (IAwnSend item in cSend)
        {
            AwnOrder? awnOrder = item.Data as AwnOrder;
            if (awnOrder != null && awnOrder.OrderState == AwnOrderState.Announced)
            {
                PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5276) + item.Pos.ToString(CultureInfo.InvariantCulture) + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5314));
                result = true;
                break;
            }
        }
        return result;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupProcess(IAwnOrder iAwnOrder, IAwnSend iSend)
    {
        PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5340)));
        if (iAwnOrder.OrderState != AwnOrderState.Undefined && iSend.Data is AwnOrder awnOrder)
        {
            AwnOrderState awnOrderState = awnOrder.OrderState;
            PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5462)), ValdaBexDebugLevel.OnlyErrors);
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5572) + iAwnOrder.OrderState + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5596) + awnOrderState, ValdaBexDebugLevel.OnlyErrors);
            throw new AwnStateChangeException(iAwnOrder.OrderState, awnOrderState);
        }
        if (iSend.Operation == AwnOperation.Rule)
        {
            PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5624)), ValdaBexDebugLevel.OnlyErrors);
            throw new AwnAlreadyInsertedException(iSend);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckProcess(bool key)
    {
        if (dispatcher.IsMaster())
        {
            VisitProcess(key);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PushProcess(string message, ValdaBexDebugLevel level = ValdaBexDebugLevel.ErrorsAndMessages)
    {
        m_Code.WriteLogLine(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5678) + message, level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PrintProcess(string order, bool doRead, bool doDelete)
    {
        lock (_Config.SyncRoot)
        {
            int num = _Config.Find(order);
            if (num >= 0)
            {
                AwnOrderItemsCollection awnOrderItemsCollection = _Config[num];
                if (awnOrderItemsCollection.HasVehicle)
                {
                    InitManager(awnOrderItemsCollection.Vehicle, AwnOperation.Cancel, false);
                    PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5718) + awnOrderItemsCollection.Vehicle.Reference.LicensePlate + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5752) + order + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4234));
                    awnOrderItemsCollection.RemoveVehicle();
                }
                else
                {
                    PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5770) + order);
                    // A missing vehicle is tolerated when doRead is set and throws otherwise.
                    if (!doRead)
                    {
                        throw new AwnNonExistingVehicleException(order);
                    }
                }
                if (awnOrderItemsCollection.Count == 0)
                {
                    _Config.Remove(awnOrderItemsCollection);
                    PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5858));
                }
                // doDelete suppresses the list-changed notification.
                if (!doDelete)
                {
                    m_Code.RaiseOrderListChanged(EventArgs.Empty);
                }
            }
        }
        // Runs even when the order was not found, so the save check always happens.
        CheckProcess(key: true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RateProcess(AwnOrderState eState, IAwnOrder? iAwnOrder, IAwnSend iSend, bool doRead, bool doDelete, bool AllowEndStart)
    {
        switch (eState)
        {
            case AwnOrderState.Undefined:
                return DefineManager(iAwnOrder, iSend, doRead, doDelete, AllowEndStart);
            case AwnOrderState.Confirmed:
                return ResetManager(iAwnOrder, iSend, doRead, doDelete, AllowEndStart);
            case AwnOrderState.Announced:
                return RegisterProcess(iAwnOrder, iSend, doRead, doDelete, AllowEndStart);
            case AwnOrderState.Break:
                return PostManager(iAwnOrder, iSend, doRead, doDelete, AllowEndStart);
            case AwnOrderState.Complete:
                return StartManager(iAwnOrder, iSend, doRead, doDelete, AllowEndStart);
            default:
                PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5930)));
                return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CalcProcess(object? sender, EventArgs e)
    {
        try
        {
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5988) + m_Tag.Address);
            if (m_Tag.Active)
            {
                m_Tag.Login();
                if (_Config.Count == 0 && dispatcher.IsAutoSlave() && !m_Code.SharedStateFiles)
                {
                    PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6062));
                    // The offsets differ between the two directions, -5 here and 0 below, so the
                    // two queries do not cover the same time span.
                    m_Tag.DoSimpleQuery(AwnReferenceId.MaterialStreamToLagerRequest, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6128), new AwnDateTime(AwnDateTimeType.Now), -5);
                    m_Tag.DoSimpleQuery(AwnReferenceId.LagerToMaterialStreamRequest, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6128), new AwnDateTime(AwnDateTimeType.Now), 0);
                }
            }
        }
        catch (Exception ex)
        {
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6134) + ex.ToString());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CollectProcess(object? sender, EventArgs e)
    {
        try
        {
            IAwnSend awnSend = m_Tag.Receive(true);
            PushProcess(SelectProcess(awnSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6222) + awnSend.Reference + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6274) + awnSend.Operation));
            switch (awnSend.Reference.Id)
            {
                case AwnReferenceId.MaterialStreamToLagerRequest:
                case AwnReferenceId.LagerToMaterialStreamRequest:
                    // Incoming messages always run with ManagementData true, which is the doRead
                    // path in the handlers.
                    CompareProcess(awnSend, ManagementData: true);
                    break;
                case AwnReferenceId.MaterialStreamToLagerData:
                case AwnReferenceId.LagerToMaterialStreamData:
                    m_Code.RaiseConfigReceived(new AwnFileEventArgs(awnSend));
                    break;
                default:
                    PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6300) + awnSend.Reference.Id + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6370));
                    break;
            }
        }
        catch (Exception ex)
        {
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6390) + ex.ToString(), ValdaBexDebugLevel.OnlyErrors);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ListProcess(object? sender, EventArgs e)
    {
        try
        {
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6486));
            m_Tag.Active = false;
            m_Code.OnDisconnected(this);
        }
        catch (Exception ex)
        {
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6538) + ex.ToString());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DestroyProcess(object? sender, EventArgs e)
    {
        try
        {
            IAwnMessage message = m_Tag.Message;
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6632), ValdaBexDebugLevel.All);
            PushProcess(message.ToString());
            if (message.Severity == AwnMessageSeverity.Error || message.Severity == AwnMessageSeverity.Fatal)
            {
                m_Code.ReportError(new ValdaBexErrorEventArgs(ValdaBexError.NetmanMessage, message.Text, message));
            }
            m_Code.ReceiveMessage(message);
        }
        catch (Exception ex)
        {
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6700) + ex.ToString(), ValdaBexDebugLevel.OnlyErrors);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string PopProcess()
    {
        return dispatcher.GetDId() + (m_Code.SharedStateFiles ? string.Empty : (CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6802) + dispatcher.GetDLoc()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CancelProcess(IAwnSend iSend)
    {
        int pos = iSend.Pos;
        string text = iSend.Reference.Order;
        lock (_Identifier)
        {
            _Status.ValidateManager(pos, text);
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6808) + _Status.RemoveManager().Count);
            SearchManager(iSend);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void NewProcess(IAwnSend iSend)
    {
        string orderCid = iSend.Reference.LicensePlate;
        string orderUniqueId = iSend.Reference.Order;
        lock (_Identifier)
        {
            _Status.SortManager(orderCid, orderUniqueId);
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6858) + _Status.RemoveManager().Count);
            SearchManager(iSend);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string SelectProcess(IAwnSend iSend, string iBase64_String)
    {
        return iSend.Header.DId
            + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(298)
            + iSend.Header.DLoc
            + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6912)
            + iSend.Reference.Order
            + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(298)
            + iSend.Pos.ToString(CultureInfo.InvariantCulture)
            + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(3892)
            + iBase64_String;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ManageProcess()
    {
        m_Tag = new AwnService
        {
            LoginOnActive = false,
            DisableOnLogout = false
        };
        m_Tag.DataWaitingEvent += CollectProcess;
        m_Tag.ConnectEvent += CalcProcess;
        m_Tag.MessageWaitingEvent += DestroyProcess;
        m_Tag.DisconnectEvent += ListProcess;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ForgotProcess(AwnOrdersCollection oOrders, string sFullName)
    {
        lock (oOrders.SyncRoot)
        {
            int num = 4;
            while (num > 0)
            {
                try
                {
                    if (!string.IsNullOrEmpty(TestManager()))
                    {
                        string path = TestManager() + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7008) + sFullName;
                        PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7014) + path);
                        // A missing file is not an error. The list just stays as it was.
                        if (File.Exists(path))
                        {
                            oOrders.LoadFromFile(path);
                        }
                    }
                    else
                    {
                        num = 1;
                        PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(6932) + sFullName);
                        using (IsolatedStorageFile userStoreForDomain = IsolatedStorageFile.GetUserStoreForDomain())
                        {
                            if (userStoreForDomain.GetFileNames(sFullName).Length != 0)
                            {
                                oOrders.LoadFromIsoStore(userStoreForDomain, sFullName);
                            }
                        }
                    }
                    PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7066) + oOrders.Count + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7084));
                    return;
                }
                catch (IOException ex)
                {
                    PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7102) + ex.Message, ValdaBexDebugLevel.OnlyErrors);
                    Thread.Sleep(250);
                    num--;
                }
            }
        }
    }

    /// <summary>
    /// Looks up the local order that matches the sent item.
    /// </summary>
    /// <returns>Management order or null if not found.</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private AwnOrder? AddProcess(IAwnSend oSend, out bool doUpdate)
    {
        lock (_Config.SyncRoot)
        {
            AwnOrderItemsCollection awnOrderItemsCollection = _Config.FindSendItem(oSend, out var iIndex);
            if (iIndex >= 0)
            {
                AwnOrder? awnOrder = awnOrderItemsCollection[iIndex].Data as AwnOrder;
                if (awnOrder != null && awnOrder.OrderState == AwnOrderState.Break)
                {
                    PushProcess(SelectProcess(oSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7138)));
                    doUpdate = true;
                }
                else
                {
                    doUpdate = false;
                    PushProcess(SelectProcess(oSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7242)));
                }
                return awnOrder;
            }
        }
        PushProcess(SelectProcess(oSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7310)));
        doUpdate = false;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ChangeProcess(IAwnSend iSend, AwnOrderState eNewState)
    {
        if (dispatcher.IsMaster())
        {
            comparator?.Invoke(this, new AwnOrderStateEventArgs(iSend, eNewState));
        }
        else
        {
            _Publisher?.Invoke(this, new AwnOrderStateEventArgs(iSend, eNewState));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CountProcess(IAwnSend iSend, AwnOrder iAwnOrder, bool doDelete, bool AllowEndStart)
    {
        bool result = false;
        AwnOrder? awnOrder = AddProcess(iSend, out var doUpdate);
        if (!DeleteManager(doUpdate, doDelete, AllowEndStart, awnOrder, iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7390)))
        {
            return false;
        }
        if (!AllowEndStart)
        {
            _Resolver?.Invoke(this, new AwnOrderStateEventArgs(iSend, AwnOrderState.Delete));
        }
        // Start and end are both set to now, so the sent-back order shows a zero duration.
        iAwnOrder.OrderRealStart = new AwnDateTime(AwnDateTimeType.Now);
        iAwnOrder.OrderRealEnd = new AwnDateTime(AwnDateTimeType.Now);
        iAwnOrder.OrderState = AwnOrderState.Undefined;
        iAwnOrder.ResultCode = AwnResult.AlreadyInOrderList;
        iSend.Operation = AwnOperation.View;
        iSend.Result = string.Empty;
        if (awnOrder != null || FindManager(iSend, true))
        {
            lock (_Config.SyncRoot)
            {
                _Config.AddSend(iSend);
            }
            PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7428)));
            result = true;
        }
        else
        {
            PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7532)));
        }
        if (result && doDelete && !AllowEndStart)
        {
            ChangeProcess(iSend, AwnOrderState.Delete);
        }
        return result;
    }

    /// <summary>
    /// Takes over an order that has been announced.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RegisterProcess(IAwnOrder? iAwnOrder, IAwnSend iSend, bool doRead, bool doDelete, bool AllowEndStart)
    {
        bool flag = false;
        if (!DeleteManager(doRead, doDelete, AllowEndStart, iAwnOrder, iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7650)))
        {
            return false;
        }
        if (iAwnOrder != null || FindManager(iSend, true))
        {
            lock (_Config.SyncRoot)
            {
                _Config.AddSend(iSend);
            }
            PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7690)));
            flag = true;
        }
        else
        {
            PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7802)));
        }
        if (flag && doDelete && !AllowEndStart)
        {
            ChangeProcess(iSend, AwnOrderState.Announced);
        }
        return flag;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RevertProcess(IAwnSend iSend, bool doRead, bool doDelete)
    {
        bool result = false;
        // Orders with this reserved number are never removed.
        if (iSend.Reference.Order == CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7922))
        {
            return false;
        }
        lock (_Config.SyncRoot)
        {
            AwnOrderItemsCollection awnOrderItemsCollection = _Config.FindSendItem(iSend, out var iIndex);
            if (awnOrderItemsCollection != null && iIndex > -1)
            {
                awnOrderItemsCollection.RemoveAt(iIndex);
                PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7946)));
                result = true;
                if (awnOrderItemsCollection.Count == 0 && !awnOrderItemsCollection.HasVehicle)
                {
                    _Config.Remove(awnOrderItemsCollection);
                    PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8026)));
                }
            }
            else
            {
                PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8108)));
                // An unknown position throws unless doRead is set. When the sender is foreign it
                // is also removed from _Observer.
                if (!doRead)
                {
                    throw new AwnNonExistingOrderException(iSend.Reference.Order, iSend.Pos);
                }
                if (!FindManager(iSend, true))
                {
                    PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8170)));
                    _Observer.RemoveSend(iSend);
                    if (!doDelete)
                    {
                        m_Code.RaiseForeignOrderListChanged();
                    }
                }
            }
        }
        return result;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PostManager(IAwnOrder? iAwnOrder, IAwnSend iSend, bool doRead, bool doDelete, bool AllowEndStart)
    {
        bool flag = false;
        if (!DeleteManager(doRead, doDelete, AllowEndStart, iAwnOrder, iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8252)))
        {
            return false;
        }
        if (iAwnOrder != null || FindManager(iSend, true))
        {
            lock (_Config.SyncRoot)
            {
                _Config.AddSend(iSend);
            }
            PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8296)));
            flag = true;
        }
        else
        {
            PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8420)));
        }
        if (flag && doDelete && !AllowEndStart)
        {
            ChangeProcess(iSend, AwnOrderState.Break);
        }
        return flag;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool StartManager(IAwnOrder? iAwnOrder, IAwnSend iSend, bool doRead, bool doDelete, bool AllowEndStart)
    {
        bool flag = false;
        if (!DeleteManager(doRead, doDelete, AllowEndStart, iAwnOrder, iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8544)))
        {
            return false;
        }
        if (iAwnOrder != null || FindManager(iSend, true))
        {
            lock (_Config.SyncRoot)
            {
                _Config.AddSend(iSend);
            }
            PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8594)));
            flag = true;
        }
        else
        {
            PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8744)));
        }
        if (flag && doDelete && !AllowEndStart)
        {
            ChangeProcess(iSend, AwnOrderState.Complete);
        }
        return flag;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool DefineManager(IAwnOrder? iAwnOrder, IAwnSend iSend, bool doRead, bool doDelete, bool AllowEndStart)
    {
        bool flag = false;
        if (!(iSend.Data is AwnOrder awnOrder))
        {
            return false;
        }
        if (doRead && doDelete && !AllowEndStart)
        {
            PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8874)));
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5572) + iAwnOrder.OrderState + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5596) + awnOrder.OrderState);
            return false;
        }
        if (!doDelete && iAwnOrder != null)
        {
            SetupProcess(iAwnOrder, iSend);
        }
        // A new order from a foreign sender, on the delete path, goes to _Observer and not into
        // _Config.
        if (iAwnOrder == null && !FindManager(iSend, true) && doDelete)
        {
            PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9058)));
            _Observer.AddSend(iSend);
            m_Code.RaiseForeignOrderListChanged();
        }
        else
        {
            lock (_Config.SyncRoot)
            {
                _Config.AddSend(iSend);
            }
            PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(8972)));
            flag = true;
        }
        if (flag && doDelete && !AllowEndStart)
        {
            ChangeProcess(iSend, AwnOrderState.Undefined);
        }
        return flag;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ResetManager(IAwnOrder? iAwnOrder, IAwnSend iSend, bool doRead, bool doDelete, bool AllowEndStart)
    {
        bool flag = false;
        if (!DeleteManager(doRead, doDelete, AllowEndStart, iAwnOrder, iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9258)))
        {
            return false;
        }
        if (iAwnOrder != null || FindManager(iSend, true))
        {
            lock (_Config.SyncRoot)
            {
                _Config.AddSend(iSend);
            }
            PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9306)));
            flag = true;
        }
        else
        {
            PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9434)));
        }
        if (flag && doDelete && !AllowEndStart)
        {
            ChangeProcess(iSend, AwnOrderState.Confirmed);
        }
        return flag;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InstantiateManager(IAwnSend iSend, AwnOrder iAwnOrder, bool doRead, bool doDelete)
    {
        AwnOrderState awnOrderState = iAwnOrder.OrderState;
        AwnOperation operation = iSend.Operation;
        // The stored order is looked up before the empty-order check, so the lookup log is written
        // even when the message then throws.
        AwnOrder? awnOrder = AddProcess(iSend, out var doUpdate);
        PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9562) + iSend.Reference + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(3892) + iSend.Operation);
        if (iSend.Reference.Order.Length == 0)
        {
            throw new ArgumentException(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9594), CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4764));
        }
        if (operation == AwnOperation.Create)
        {
            CancelProcess(iSend);
            return;
        }
        if (iSend.Pos <= 0)
        {
            return;
        }
        bool flag;
        // A Delete state is handled as a delete only when IsMonitor is false. Otherwise it goes on
        // to the operation checks below.
        if (awnOrderState == AwnOrderState.Delete && !dispatcher.IsMonitor())
        {
            flag = CountProcess(iSend, iAwnOrder, doRead, doDelete);
        }
        else if (operation == AwnOperation.Cancel)
        {
            if (doRead && dispatcher.IsMaster() && !FindManager(iSend, true) && awnOrder != null)
            {
                flag = CountProcess(iSend, iAwnOrder, doRead, doDelete);
            }
            else
            {
                flag = RevertProcess(iSend, doRead, doDelete);
            }
        }
        else
        {
            flag = RateProcess(awnOrderState, awnOrder, iSend, doUpdate, doRead, doDelete);
        }
        if (flag)
        {
            CheckProcess(key: true);
            m_Code.RaiseOrderListChanged(EventArgs.Empty);
        }
        // The reply is sent when IsMaster is set or when the message did not come from the
        // management path.
        if (flag && (dispatcher.IsMaster() || !doRead))
        {
            m_Tag.Send(iSend);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AssetManager(IAwnSend iSend, bool doRead, bool doDelete)
    {
        string order = iSend.Reference.Order;
        string licensePlate = iSend.Reference.LicensePlate;
        PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9690) + iSend.Reference + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(3892) + iSend.Operation);
        if (order.Length == 0)
        {
            if (iSend.Operation != AwnOperation.Create)
            {
                PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9726));
            }
            if (!doRead)
            {
                throw new ArgumentException(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9594), CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(4764));
            }
        }
        if (licensePlate.Length == 0)
        {
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(9854));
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
            if (doRead && dispatcher.IsMaster() && !FindManager(iSend, true))
            {
                return;
            }
            PrintProcess(order, doRead, doDelete);
            CheckProcess(key: true);
        }
        else if (operation == AwnOperation.Create)
        {
            NewProcess(iSend);
        }
        else
        {
            DisableManager(iSend, doRead, doDelete);
            CheckProcess(key: true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindManager(IAwnSend oSend, bool Exact)
    {
        if (Exact)
        {
            return oSend.Header.DId.Equals(dispatcher.GetDId());
        }
        return oSend.Header.DId.StartsWith(dispatcher.GetDId().Substring(0, 5));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetManager(AwnOrdersCollection oOrders, string sFullName, bool bForce)
    {
        if (!oOrders.IsChanged && !bForce)
        {
            return;
        }
        int num = 4;
        while (num > 0)
        {
            try
            {
                lock (oOrders.SyncRoot)
                {
                    if (!string.IsNullOrEmpty(TestManager()))
                    {
                        string text = TestManager() + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7008) + sFullName;
                        PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10180) + text, ValdaBexDebugLevel.All);
                        oOrders.SaveToFile(text);
                    }
                    else
                    {
                        PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10110) + sFullName, ValdaBexDebugLevel.All);
                        using (IsolatedStorageFile userStoreForDomain = IsolatedStorageFile.GetUserStoreForDomain())
                        {
                            oOrders.SaveToIsoStore(userStoreForDomain, sFullName);
                        }
                    }
                    PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10226) + oOrders.Count + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(7084), ValdaBexDebugLevel.All);
                    return;
                }
            }
            catch (IOException ex)
            {
                PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10242) + ex.Message, ValdaBexDebugLevel.OnlyErrors);
                num--;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ViewManager(string sLicense, AwnSendCollection cManagment)
    {
        lock (_Config.SyncRoot)
        {
            int count = cManagment.Count;
            for (int i = 0; i < count; i++)
            {
                IAwnSend awnSend = cManagment[i];
                awnSend.Header.Id = AwnHeaderId.SPS50Id;
                awnSend.Header.DLoc = sLicense;
                awnSend.Header.DId = m_Tag.DId;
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
                InitManager(awnSend, iOperation, iJd: true);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SearchManager(IAwnSend iSend)
    {
        string dloc = iSend.Header.DLoc;
        lock (_Identifier)
        {
            if (_Status.RemoveManager().Count > 0)
            {
                ViewManager(dloc, _Status.RemoveManager());
            }
            else
            {
                InitManager(iSend, AwnOperation.Cancel, iJd: true);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitManager(IAwnSend iSend, AwnOperation iOperation, bool iJd)
    {
        iSend.Operation = iOperation;
        m_Tag.Send(iSend, iJd);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DisableManager(IAwnSend iSend, bool doRead, bool doDelete)
    {
        AwnOrderItemsCollection? awnOrderItemsCollection = null;
        AwnOrdersCollection config = _Config;
        lock (config.SyncRoot)
        {
            int num = _Config.Find(iSend.Reference.Order);
            if (num >= 0)
            {
                awnOrderItemsCollection = _Config[num];
            }
            if (!doRead && awnOrderItemsCollection != null && awnOrderItemsCollection.HasVehicle && iSend.Operation == AwnOperation.Rule)
            {
                PushProcess(SelectProcess(iSend, CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10276)), ValdaBexDebugLevel.OnlyErrors);
                throw new AwnAlreadyInsertedException(iSend);
            }
            iSend.Operation = AwnOperation.View;
            if (doRead && !FindManager(iSend, true))
            {
                return;
            }
            _Config.AddSend(iSend);
            if (!doDelete)
            {
                m_Code.RaiseOrderListChanged(EventArgs.Empty);
            }
            if (dispatcher.IsMaster() && !doDelete)
            {
                m_Code.RaiseVehicleUpdated(new AwnVehicleEventArgs(iSend));
            }
            if (dispatcher.IsAutoMaster() || !doRead)
            {
                InitManager(iSend, AwnOperation.View, false);
            }
            PushProcess(CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10354) + iSend.Reference.Order + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(298) + iSend.Reference.LicensePlate + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10388));
        }
    }

    /// <summary>
    /// Checks the state change of an order that is already known.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool DeleteManager(bool doRead, bool doDelete, bool AllowEndStart, IAwnOrder? iAwnOrder, IAwnSend iSend, string iCommand)
    {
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

        string StateText()
        {
            return iSend.Reference.Order + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(298) + iSend.Pos + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10476) + orderState + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(5596) + awnOrderState;
        }

        // With doRead and doDelete both set and AllowEndStart not set, the change is only logged
        // and rejected.
        if (doRead && doDelete && !AllowEndStart)
        {
            PushProcess(SelectProcess(iSend, iCommand + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10408)));
            PushProcess(StateText());
            return false;
        }
        if (AllowEndStart && orderState == AwnOrderState.Complete && awnOrderState == AwnOrderState.Break)
        {
            PushProcess(StateText());
            return true;
        }
        if (doDelete || AllowEndStart)
        {
            PushProcess(StateText());
            return true;
        }
        PushProcess(SelectProcess(iSend, iCommand + CyneRa.Candidates.ProcessInitializerCandidate.ResolveFactory(10504)));
        PushProcess(StateText());
        throw new AwnStateChangeException(orderState, awnOrderState);
    }

    static InterpreterOrderDeSerializer()
    {
    }
}
