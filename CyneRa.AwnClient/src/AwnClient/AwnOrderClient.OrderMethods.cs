/*
 * Drives orders and vehicles held in shared lists through a service connection that must be active
 * for most public calls. Queries send a request keyed by order or vehicle and start the query
 * timer, and may first empty the lists. StartOrder and UpdateOrder send the order at
 * SelectedOrderIndex back to the service. InterruptOrder and UnfinishOrder hand that order to
 * EndSelectedOrder with the target state. StartOrder sets _OrderStarted, which blocks
 * ClearOrderLists until DetachService resets it, and RestoreProcessedOrders later uses the stored
 * DLoc to resume or abort orders still marked Processed. List access is guarded by locking each
 * list's SyncRoot.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Exceptions;
using CyneRa.AwnCore.Interfaces;
using CyneRa.Identifiers;
using CyneRa.Writers;


namespace CyneRa.AwnClient
{
    public sealed partial class AwnOrderClient : System.ComponentModel.Component, System.ComponentModel.ISupportInitialize
    {
        #region Methods
        /// <summary>
        /// Confirm order termination.
        /// </summary>
        /// <param name="result">result</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InterruptOrder(AwnResult result)
        {
            // An interruption records only the result: output and text are empty and no image is
            // passed.
            EndSelectedOrder(AwnOrderState.Interrupted, result, string.Empty, string.Empty, null);
        }
        /// <summary>
        /// Inquire order.
        /// </summary>
        /// <param name="order">order</param>
        /// <param name="position">position</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QueryOrder(string order, int position)
        {
            // IsInactive is true both when no service is attached and when it is not active, so a
            // query without a live connection fails instead of being lost.
            if (IsInactive())
            {
                throw new AwnNotActiveException(CyneRa.Identifiers.Initializer.PublishListener(3178));
            }

            if (DeleteOnQuery)
            {
                // While an order is started, ClearOrderLists throws AwnDeleteException; swallowing
                // it lets the query go ahead with the current lists kept.
                try
                {
                    ClearOrderLists();
                }
                catch (AwnDeleteException)
                {
                }
            }

            // Checked again after clearing, so the method returns without querying or starting the
            // timer if the service is no longer active.
            if (!_Service.Active)
            {
                return;
            }

            // The timer is started only after the request is handed to the service.
            _Service.DoSimpleQuery(AwnReferenceId.Order, order, new AwnDateTime(AwnDateTimeType.Server), position);
            StartQueryTimer();
        }
        /// <summary>
        /// Inquire vehicle.
        /// </summary>
        /// <param name="vehicle">vehicle</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QueryVehicle(string vehicle)
        {
            if (IsInactive())
            {
                throw new AwnNotActiveException(CyneRa.Identifiers.Initializer.PublishListener(3178));
            }

            if (!_Service.Active)
            {
                return;
            }

            // Unlike QueryOrder, the vehicle list is cleared whether or not an order is started,
            // and only once the service is known to be active.
            if (DeleteOnQuery)
            {
                ClearVehicleList();
            }

            // Vehicle queries carry no position, so 0 is passed.
            _Service.DoSimpleQuery(AwnReferenceId.Vehicle, vehicle, new AwnDateTime(AwnDateTimeType.Server), 0);
            StartQueryTimer();
        }
        /// <summary>
        /// Search an order in the order list.
        /// </summary>
        /// <param name="index">start index</param>
        /// <param name="order">order</param>
        /// <param name="position">position</param>
        /// <param name="query">query the order when it is not found</param>
        /// <returns>index of the order or -1</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int SearchOrder(int index, string order, ref int position, bool query)
        {
            // A position of -5 matches any position. For example, searching order "A1" with
            // position -5 finds an entry at index 3 whose Pos is 2, writes 2 back into position
            // and returns 3.
            bool anyPosition = (position == -5);
            int found = -1;

            lock (_OrderList.SyncRoot)
            {
                // The scan starts at index, not at 0, and stops at the first match.
                for (int i = index; i < _OrderList.Count; i++)
                {
                    IAwnReference reference = _OrderList[i].Reference;
                    int pos = _OrderList[i].Pos;
                    if (reference.Order == order && (anyPosition || pos == position))
                    {
                        found = i;
                        if (anyPosition)
                        {
                            position = pos;
                        }
                        break;
                    }
                }
            }

            // The query runs outside the lock. If nothing matched, position is unchanged, so a -5
            // request is queried with -5. QueryOrder can throw AwnNotActiveException.
            if (found == -1 && query)
            {
                QueryOrder(order, position);
            }

            // Still -1 after a query was sent, since the answer arrives later through the service.
            return found;
        }
        /// <summary>
        /// Snap order beginning.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartOrder()
        {
            if (IsInactive())
            {
                throw new AwnNotActiveException(CyneRa.Identifiers.Initializer.PublishListener(3178));
            }

            // The index is validated under one lock and the entry read under another.
            int index = SelectedOrderIndex;
            if (IsInvalidIndex(index))
            {
                throw new AwnInvalidIndexException(index.ToString(CultureInfo.InvariantCulture));
            }

            IAwnSend send;
            AwnOrder order;
            lock (_OrderList.SyncRoot)
            {
                send = _OrderList[index];
                order = (send.Data as AwnOrder);
            }

            // An entry whose data is not an AwnOrder is left untouched, and no exception is
            // raised.
            if (order == null)
            {
                return;
            }

            // Only New, Interrupted or Unfinished orders can start, so starting an order that is
            // already Processed throws.
            if (order.OrderState != AwnOrderState.New
                && order.OrderState != AwnOrderState.Interrupted
                && order.OrderState != AwnOrderState.Unfinished)
            {
                throw new AwnWrongStateException(order.OrderState.ToString());
            }

            // The real end is voided because a restarted order may carry the end of an earlier
            // run. The DLoc recorded here is what RestoreProcessedOrders compares against to restore this
            // order.
            order.OrderRealStart = new AwnDateTime();
            order.OrderRealEnd = new AwnDateTime(AwnDateTimeType.Void);
            order.OrderRealDLoc = m_Configuration.DLoc;
            order.OrderState = AwnOrderState.Processed;
            // Handlers see the order already marked Processed with its new start time, before it
            // is sent.
            RaiseStartingEvent(send, order, string.Empty);
            send.Operation = AwnOperation.Query;
            _Service.Send(send);
            // Set only after the send, so ClearOrderLists refuses to reset the pending lists while
            // this order runs.
            _OrderStarted = true;
            // The lists are saved with the Processed state and DLoc, which RestoreProcessedOrders
            // relies on later.
            SaveLists();
        }
        /// <summary>
        /// Communicate order.
        /// </summary>
        /// <param name="reference">reference</param>
        /// <param name="result">result</param>
        /// <param name="service">service</param>
        /// <param name="output">output</param>
        /// <param name="text">text</param>
        /// <param name="image">image</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StoreResult(IAwnReference reference, int result, string service, string output, string text, string image = null)
        {
            // service must not be null, because its Length is read. An empty service is replaced
            // by the DId of the first rule whose expression type is GoodNull or AddressLocale.
            if (service.Length == 0)
            {
                foreach (Rule rule in m_Configuration.GetRules())
                {
                    if (rule.GetExpressionType() == InternalExpressionType.GoodNull
                        || rule.GetExpressionType() == InternalExpressionType.AddressLocale)
                    {
                        service = rule.Service.DId;
                        break;
                    }
                }
            }

            // No matching rule was found, so there is no service to report to.
            if (service.Length == 0)
            {
                throw new AwnIllegalServiceException(CyneRa.Identifiers.Initializer.PublishListener(3238));
            }

            PostResult(reference, result, service, output, text, image);
        }
        /// <summary>
        /// Abort order by termination.
        /// </summary>
        /// <param name="result">result</param>
        /// <param name="output">output</param>
        /// <param name="text">text</param>
        /// <param name="image">image</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnfinishOrder(AwnResult result, string output, string text, string image = null)
        {
            // Unlike InterruptOrder, this passes the caller's output, text and image along with
            // the result.
            EndSelectedOrder(AwnOrderState.Unfinished, result, output, text, image);
        }
        /// <summary>
        /// Update order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateOrder()
        {
            if (IsInactive())
            {
                throw new AwnNotActiveException(CyneRa.Identifiers.Initializer.PublishListener(3178));
            }

            int index = SelectedOrderIndex;
            if (IsInvalidIndex(index))
            {
                throw new AwnInvalidIndexException(index.ToString(CultureInfo.InvariantCulture));
            }

            IAwnSend send;
            AwnOrder order;
            lock (_OrderList.SyncRoot)
            {
                send = _OrderList[index];
                order = (send.Data as AwnOrder);
            }

            // Unlike StartOrder, there is no state check and no state change, and _OrderStarted
            // and the saved lists are left untouched. The order is only resent.
            RaiseUpdatingEvent(send, order, string.Empty);
            send.Operation = AwnOperation.Query;
            _Service.Send(send);
        }
        /// <summary>
        /// Release resources.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            // _Disposed makes a repeated Dispose a no-op. base.Dispose runs in the finally block,
            // so it is reached even when clearing throws.
            if (!_Disposed)
            {
                try
                {
                    if (disposing)
                    {
                        // Deactivation runs before the lists are cleared, so the service is
                        // stopped while the lists still hold their orders.
                        if (Active)
                        {
                            Active = false;
                        }

                        _OwnOrders.Clear();
                        m_AllOrders.Clear();
                        m_VehicleList.Clear();
                        // The timer is disposed here, so StartQueryTimer must not be called after
                        // disposal.
                        queryTimer.Dispose();
                        m_Configuration.ClearRules();
                    }

                    _Disposed = true;
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }
        /// <summary>
        /// Resumes or aborts orders that are still Processed after a restart, matching them by the
        /// DLoc recorded in StartOrder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RestoreProcessedOrders()
        {
            // Captured before the loop because restoring an order sets _OrderStarted, which would
            // otherwise make the next Processed order look already started.
            bool wasStarted = _OrderStarted;

            lock (_OwnOrders.SyncRoot)
            {
                try
                {
                    foreach (IAwnSend send in _OwnOrders)
                    {
                        AwnOrder order = (send.Data as AwnOrder);
                        if (order == null)
                        {
                            continue;
                        }

                        // Only orders left Processed and started at the current DLoc qualify.
                        if (order.OrderState != AwnOrderState.Processed)
                        {
                            continue;
                        }

                        if (order.OrderRealDLoc != m_Configuration.DLoc)
                        {
                            continue;
                        }

                        // The matching order becomes the selected one, so AbortOrder and the event
                        // handlers act on it.
                        selectedOrderReference = send.Reference.Order;
                        selectedLicensePlate = send.Reference.LicensePlate;
                        _SelectedPos = send.Pos;
                        NotifyListChanged();
                        // m_RestoringOrder stays true only while one restored order is being handled.
                        m_RestoringOrder = true;
                        if (wasStarted)
                        {
                            RaiseCrashedEvent(send, order, string.Empty);
                            // A second Processed order while another is running is aborted with
                            // the OrderRestore result.
                            AbortOrder(AwnResult.OrderRestore, CyneRa.Identifiers.Initializer.PublishListener(3322), string.Empty);
                        }
                        else
                        {
                            // With no order started, the first match resumes as the current order
                            // and sets _OrderStarted, so any later match is aborted by the branch above.
                            _OrderStarted = true;
                            RaiseResumedEvent(send, order, string.Empty);
                        }
                        m_RestoringOrder = false;
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsInactive()
        {
            // A null service counts as inactive, so callers never reach _Service.Active on null.
            return _Service == null || _Service.Active == false;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsInvalidIndex(int index)
        {
            bool invalid;
            lock (_OrderList.SyncRoot)
            {
                // The count is read under the lock, but it can change once the lock is released,
                // so callers lock again before indexing.
                invalid = index < 0 || index >= _OrderList.Count;
            }
            return invalid;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearOrderLists()
        {
            // The lists cannot be reset while a started order depends on them.
            if (_OrderStarted)
            {
                throw new AwnDeleteException();
            }

            // Both lists are cleared under the _OwnOrders lock, so readers that take that lock
            // never see one list cleared and the other not.
            lock (_OwnOrders.SyncRoot)
            {
                _OwnOrders.Clear();
                m_AllOrders.Clear();
            }

            // Listeners are notified after the lock is released.
            NotifyListChanged();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearVehicleList()
        {
            lock (m_VehicleList.SyncRoot)
            {
                m_VehicleList.Clear();
            }

            NotifyListChanged();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DetachService()
        {
            // Resetting the flag lets ClearOrderLists empty the lists again after detaching.
            _OrderStarted = false;
            if (m_DisplayAdapter != null)
            {
                m_DisplayAdapter.OwnDisplayLocation = null;
            }

            // Removing a newly created delegate works because delegates compare equal when their
            // target and method match, so each handler added earlier is detached.
            _Service.ConnectEvent -= new EventHandler(HandleServiceConnect);
            _Service.DataWaitingEvent -= new EventHandler(HandleServiceDataWaiting);
            _Service.DisconnectEvent -= new EventHandler(HandleServiceDisconnect);
            _Service.MessageWaitingEvent -= new EventHandler(HandleServiceMessageWaiting);
            _Service.Active = false;
            // Saving happens after the service is deactivated, so the saved lists reflect the
            // state at disconnection.
            SaveLists();
            Thread.Sleep(250);
        }
        #endregion
    }
}
