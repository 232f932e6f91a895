/*
 * Exposes the designer-visible settings and public operations of an order client component that
 * keeps an order list, a vehicle list and a selected order. The selection is stored as a position
 * plus an order reference and licence plate rather than as an index, so SelectedOrderIndex finds
 * the entry again by scanning the current list under its SyncRoot lock. ShowAllOrders swaps
 * _OrderList between two collections, and every member that reads _OrderList sees whichever one is
 * current. BeginInit and EndInit hold back activation until initialization ends. Vehicle and
 * HasVehicle match an order against the vehicle list by licence plate first and by order reference
 * second.
 */
namespace CyneRa.AwnClient
{
    using CyneRa.AwnClient.Interface;
    using CyneRa.AwnCollection;
    using CyneRa.AwnCore;
    using CyneRa.AwnCore.Exceptions;
    using CyneRa.AwnCore.Interfaces;
    using CyneRa.Identifiers;
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Contracts;
    using System.Globalization;
    using System.Runtime.CompilerServices;
    using System.Threading;

    public sealed partial class AwnOrderClient : Component, ISupportInitialize
    {
        [Category("Behavior"), Description("Send an echo packet every 5 minutes to check connection to network manager "), DefaultValue(true)]
        public bool MonitorConnection
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return m_MonitorConnection; }
            [MethodImpl(MethodImplOptions.NoInlining)] set
            {
                // Returning early on an unchanged value keeps a repeated assignment from
                // restarting or stopping the echo timer.
                if (value == m_MonitorConnection)
                {
                    return;
                }
                m_MonitorConnection = value;
                // Turning monitoring on starts the echo timer only while the client is Active.
                // Turning it off stops the timer whether or not the client is Active.
                if (m_MonitorConnection)
                {
                    if (Active)
                    {
                        StartEchoTimer();
                    }
                }
                else
                {
                    StopEchoTimer();
                }
            }
        }

        [Browsable(false), ReadOnly(true)]
        public AwnSameRefCollection OrderList
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get 
            {
                // The lock guards only the read of the reference. Callers get the live collection
                // and must take its SyncRoot themselves while iterating.
                lock (_OrderList.SyncRoot)
                {
                    return _OrderList;
                }
            }
        }

        [Category("Behavior"), Description("create an initial query after activation"), DefaultValue(false)]
        public bool QueryOnStart
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return queryOnStart; }
            [MethodImpl(MethodImplOptions.NoInlining)] set { queryOnStart = value; }
        }

        [Browsable(false), ReadOnly(true)]
        public int SelectedOrderIndex
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (_OrderList.SyncRoot)
                {
                    // A selection counts only when both a position and a non-empty order reference
                    // are stored. Both must match, so after a re-sort the same order is found at
                    // its new index. For example, with _SelectedPos 3 and reference "A1" stored,
                    // an entry with Pos 3 and order "B2" is skipped.
                    if (_SelectedPos > -1 && selectedOrderReference.Length > 0)
                    {
                        for (int i = 0; i < _OrderList.Count; i++)
                        {
                            if (_OrderList[i].Pos == _SelectedPos && _OrderList[i].Reference.Order == selectedOrderReference)
                            {
                                return i;
                            }
                        }
                    }
                    return -1;
                }
            }
            [MethodImpl(MethodImplOptions.NoInlining)] set
            {
                lock (_OrderList.SyncRoot)
                {
                    // An out-of-range value, including -1, clears the selection. An in-range value
                    // is taken only when CanSelect accepts it; otherwise the previous
                    // selection stays.
                    if (value > -1 && value < _OrderList.Count)
                    {
                        // An in-range index is taken only if CanSelect accepts it. A rejected
                        // value leaves the previous selection in place.
                        if (CanSelect(value))
                        {
                            IAwnSend selectedSend = _OrderList[value];
                            selectedOrderReference = selectedSend.Reference.Order;
                            selectedLicensePlate = selectedSend.Reference.LicensePlate;
                            // The entry's own Pos is stored, not the list index, so the selection
                            // survives reordering.
                            _SelectedPos = selectedSend.Pos;
                        }
                    }
                    else
                    {
                        _SelectedPos = -1;
                        selectedOrderReference = string.Empty;
                        selectedLicensePlate = string.Empty;
                    }
                }
                // Listeners are notified after the lock is released. This happens on every set,
                // including when CanSelect rejected the value.
                NotifyListChanged();
            }
        }

        [Category("Behavior"), Description("Show all orders if true"), DefaultValue(false)]
        public bool ShowAllOrders
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return this._ShowAllOrders; }
            [MethodImpl(MethodImplOptions.NoInlining)] set
            {
                if (this._ShowAllOrders == value)
                {
                    return;
                }
                this._ShowAllOrders = value;
                // The lock is taken on the SyncRoot of the list being replaced, and _OrderList is
                // reassigned inside it.
                lock (this._OrderList.SyncRoot)
                {
                    this._OrderList = (this._ShowAllOrders ? this.m_AllOrders : this._OwnOrders);
                }
                if (this.m_DisplayAdapter != null)
                {
                    this.m_DisplayAdapter.ShowAllOrders = value;
                    // The display adapter's index has to be recomputed after the swap, because the
                    // selected order may sit at a different index, or be missing, in the other
                    // list.
                    this.m_DisplayAdapter.Index = this.SelectedOrderIndex;
                    IGridAdapter gridAdapter = this.m_DisplayAdapter as IGridAdapter;
                    if (gridAdapter != null)
                    {
                        gridAdapter.Refresh();
                    }
                }
            }
        }

        [Category("Behavior"), Description("The key used to sort the order list"), DefaultValue(default(AwnCollectionSortKey))]
        public AwnCollectionSortKey SortKey
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { lock (_OrderList.SyncRoot) { return _OrderList.SortKey; } }
            [MethodImpl(MethodImplOptions.NoInlining)] set
            {
                // The key is set on both collections so that switching ShowAllOrders keeps the
                // same ordering. The getter reads only the current list.
                lock (_OwnOrders.SyncRoot) { _OwnOrders.SortKey = value; }
                lock (m_AllOrders.SyncRoot) { m_AllOrders.SortKey = value; }
            }
        }

        [Description("Context used to synchronize events"), ReadOnly(true), Browsable(false)]
        public SynchronizationContext SynchronizationContext
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return m_SynchronizationContext; }
            [MethodImpl(MethodImplOptions.NoInlining)] set { m_SynchronizationContext = value; }
        }

        #region ISupportInitialize Members

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginInit()
        {
            isInitializing = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndInit()
        {
            // isInitializing is cleared before ActivateService runs. Activation happens here only
            // outside design mode and only when active was set during initialization.
            isInitializing = false;
            if (!DesignMode)
            {
                if (active)
                {
                    ActivateService();
                }
            }
        }

        #endregion

        [Category("asanetwork")]
        [Description("query timeout in ms"), DefaultValue(5000)]
        public int Timeout
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return m_Timeout; }
            [MethodImpl(MethodImplOptions.NoInlining)] set { m_Timeout = value; }
        }

        [Category("Behavior")]
        [Description("Enable use of multiple orders"), DefaultValue(false)]
        public bool UseMultipleOrders
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return useMultipleOrders; }
            [MethodImpl(MethodImplOptions.NoInlining)] set { useMultipleOrders = value; }
        }

        [Browsable(false), ReadOnly(true)]
        public AwnVehicle Vehicle
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                int pos; string order; string orderPlate;

                pos = SelectedOrderIndex;
                // Null is returned when nothing is selected or when the service is not active.
                if (pos <= -1 || !_Service.Active)
                {
                    return null;
                }

                lock (_OrderList.SyncRoot)
                {
                    // The plate and reference are copied while the lock is held, so the vehicle
                    // lookups below need only the vehicle list's lock.
                    IAwnSend orderSend = _OrderList[pos];
                    orderPlate = orderSend.Reference.LicensePlate;
                    order = orderSend.Reference.Order;
                }

                // Vehicle data is looked up by licence plate first, and the order reference is
                // tried only when no entry carries the same plate; an order without a plate is
                // matched by its order reference only. An entry that matches by plate but holds
                // no AwnVehicle still ends the search and yields null.
                lock (m_VehicleList.SyncRoot)
                {
                    foreach (IAwnSend send in m_VehicleList)
                    {
                        if (send.Reference.LicensePlate != orderPlate || string.IsNullOrEmpty(orderPlate))
                        {
                            continue;
                        }
                        return send.Data as AwnVehicle;
                    }
                }
                // This second pass runs only when no entry matched the plate. An empty order
                // reference can match an entry whose order reference is also empty.
                lock (m_VehicleList.SyncRoot)
                {
                    foreach (IAwnSend send in m_VehicleList)
                    {
                        if (send.Reference.Order != order)
                        {
                            continue;
                        }
                        return send.Data as AwnVehicle;
                    }
                }
                return null;
            }
        }

        #region Methods
        #region Public Methods

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AbortOrder(AwnResult awnResult, string AdditionalData, string orderReference)
        {
            // Ending an order as aborted passes a null amount. FinishOrder uses the same path with
            // the Finish state and an optional amount.
            this.EndSelectedOrder(AwnOrderState.Abort, awnResult, AdditionalData, orderReference, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AbortQuery()
        {
            // This only raises m_AbortRequested while a query is running. When no query runs, the
            // call does nothing.
            if (m_QueryRunning == true)
            {
                m_AbortRequested = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearList()
        {
            // Order matters: ClearOrderLists runs before ClearVehicleList.
            ClearOrderLists(); ClearVehicleList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinishOrder(AwnResult awnResult, string AdditionalData, string orderReference, string amount = null)
        {
            this.EndSelectedOrder(AwnOrderState.Finish, awnResult, AdditionalData, orderReference, amount);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasVehicle(int index)
        {
            IAwnSend orderSend;
            string order;
            string orderPlate;

            // An invalid index raises AwnInvalidIndexException carrying the index as
            // invariant-culture text.
            if (IsInvalidIndex(index))
            {
                throw new AwnInvalidIndexException
                    (index.ToString(CultureInfo.InvariantCulture));
            }

            lock (_OrderList.SyncRoot)
            {
                orderSend = _OrderList[index];
            }
            // The reference fields are read after the order-list lock is released.
            order = orderSend.Reference.Order;
            orderPlate = orderSend.Reference.LicensePlate;

            lock (m_VehicleList.SyncRoot)
            {
                // The plate-then-order rule is the same as in Vehicle, but any matching entry
                // gives true even when its Data is not an AwnVehicle, so HasVehicle can be true
                // while Vehicle returns null. Both passes run under one lock.
                foreach (IAwnSend send in m_VehicleList)
                {
                    if (send.Reference.LicensePlate != orderPlate || string.IsNullOrEmpty(orderPlate))
                    {
                        continue;
                    }
                    return true;
                }
                foreach (IAwnSend send in m_VehicleList)
                {
                    if (send.Reference.Order != order)
                    {
                        continue;
                    }
                    return true;
                }
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InsertSend(IAwnSend awnData)
        {
            // Inserting while inactive throws AwnNotActiveException.
            if (IsInactive())
            {
                throw new AwnNotActiveException(Initializer.PublishListener(3178));
            }

            // The caller's object is changed in place: its Operation is set to Entity before
            // sending.
            awnData.Operation = AwnOperation.Entity;
            _Service.Send(awnData);
            // After sending, the same object is also passed to DispatchReceivedSend.
            DispatchReceivedSend(awnData);
        }
        #endregion // Public Methods
        #endregion // Methods
    }
}
