/*
 * Keeps local order lists in step with the AWN service. Incoming sends arrive through
 * OnDataWaiting, and ConnectAccount routes them to ProcessOrder or ProcessVehicle. There they are
 * checked by CheckStateTransition or CheckNewOrder and stored either in the own-order collection
 * or, for sends IsOwnSend does not match, in the foreign-order collection. Changes are saved
 * through UpdatePersistence and LoginAccount and reported to master and to the three order-state
 * events. Order collections are locked on their SyncRoot and merchant on merchantLock; where both
 * are held (SendPending into PostSends), merchantLock is taken first.
 */
using CyneRa.AwnCollection;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using ValdaBex.Net.Dictionaries;
using CyneRa.ValdaBex;
using CyneRa.Shared;
using ValdaBex.Net.Resolver;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;

namespace CyneRa.Tasks
{
    /// <summary>
    /// Verwaltet den Austausch von Aufträgen und Fahrzeugdaten mit dem AWN-Dienst.
    /// </summary> 
    internal sealed class WriterIndexerTask
    {
        /// <summary>
        /// Number of attempts LoadOrders and SaveOrders make when file access fails with
        /// IOException. LoadOrders waits 250 ms after each failed attempt, while SaveOrders retries
        /// at once.
        /// </summary>
        private const Int32 RetryCount = 4;
        private const string DataExtension = ".data";
        private const string FilteredDataExtension = ".fdata";

        /// <summary>
        /// Configuration source read through its Observer and Account methods. RestartObserver
        /// supplies the value that VisitAccount assigns to service.DId, that GetFilePrefix puts
        /// first and that IsOwnSend compares against.
        /// </summary>
        private readonly Map store;
        /// <summary>
        /// Holds sends that are not matched by IsOwnSend and have no local order. AddOrder fills it
        /// and RemoveSend empties it, apart from orders. It is saved and loaded under its own file
        /// name.
        /// </summary>
        private readonly AwnOrdersCollection foreignOrders;
        /// <summary>
        /// Own order items, looked up by order id through Find and FindSendItem; every read or
        /// change in this class takes orders.SyncRoot first.
        /// </summary>
        private readonly AwnOrdersCollection orders;
        /// <summary>
        /// Owner that receives log output, change notifications, file events and service messages,
        /// and supplies Info, DebugLevel, SharedStateFiles and the synchronization context.
        /// </summary>
        private readonly AwnOrderManagement master;
        /// <summary>
        /// Holds the pending sends that QueryOrder and QueryVehicle select and SendPending posts;
        /// every access here is made under merchantLock.
        /// </summary>
        private readonly Merchant merchant;
        /// <summary>
        /// Guards merchant. QueryOrder and QueryVehicle enter it and then call SendPending, which
        /// enters it again; Monitor allows the same thread to re-enter.
        /// </summary>
        private readonly object merchantLock;
        /// <summary>
        /// Created by CreateService, which also attaches the four event handlers; most public
        /// members dereference it directly.
        /// </summary>
        private AwnService service;

        /// <summary>
        /// Directory for the order files. When it is null or empty, LoadOrders and SaveOrders use
        /// the per-domain isolated storage of the user instead of the file system.
        /// </summary>
        private string currentPrefix;

        /// <summary>
        /// Raised by RestartOrder with state Aborted before the incoming order is reset, but only
        /// when the send is not being reprocessed.
        /// </summary>
        internal event AwnOrderStateEventHandler CloneIndexer;
        /// <summary>
        /// Raised by RaiseStateChanged when store.PostObserver() returns true; CompareIndexer is
        /// raised otherwise, so each change reaches only one of the two.
        /// </summary>
        internal event AwnOrderStateEventHandler IncludeIndexer;
        internal event AwnOrderStateEventHandler CompareIndexer;

        /// <summary>
        /// Ermittelt, ob Debugging aktiviert ist.
        /// </summary>
        public bool ForgotIndexer()
        {
            // Reads service.Debug directly, so service must exist before this is called.
            return service.Debug;
        }

        /// <summary>
        /// Legt fest, ob Debugging aktiviert ist.
        /// </summary>
        public void CalculateIndexer(bool value)
        {
            // Only the current service object is changed; VisitAccount later overwrites Debug from
            // master.DebugLevel.
            service.Debug = value;
        }

        /// <summary>
        /// Ruft die ausstehenden Sendungen ab.
        /// </summary>
        internal AwnSendCollection ResolveIndexer()
        {
            // The lock keeps GetSends from running while QueryOrder, QueryVehicle or SendPending
            // change the merchant selection.
            lock (merchantLock)
            {
                return merchant.GetSends();
            }
        }

        /// <summary>
        /// Ruft die aktuelle Präfix-Pfadangabe ab.
        /// </summary>
        public String PrepareIndexer()
        {
            // Null or empty means isolated storage is used for the order files.
            return currentPrefix;
        }

        /// <summary>
        /// Legt die aktuelle Präfix-Pfadangabe fest.
        /// </summary>
        public void RunIndexer(String pfileName)
        {
            // No check is made here; the directory is created only when ManageAccount or
            // LoginAccount next runs.
            currentPrefix = pfileName;
        }

        /// <summary>
        /// Löscht einen Auftrag.
        /// </summary>
        /// <param name="message">Auftragskennung.</param>
        internal void DefineAccount(String message)
        {
            object syncLock;
            Boolean syncState;
            Int32 pos;
            AwnOrderItemsCollection anOrderItems;
            Boolean cancelDelete;
            AwnBeforeDeleteOrderEventArgs args;

            // The attempt is logged before the service check, so it shows up in the log even when
            // the method then throws.
            Log(CandidateAccount.ConnectInitializer(4154) + message, ValdaBexDebugLevel.ErrorsAndMessages);

            if (service == null)
                throw new InvalidOperationException(CandidateAccount.ConnectInitializer(4386));

            // Monitor.Enter with the ref flag lets the finally block release the lock only when it
            // was really acquired.
            syncLock = orders.SyncRoot;
            syncState = false;

            try
            {
                Monitor.Enter(syncLock, ref syncState);

                // Find returns the index of the order items or a negative value when the id is
                // unknown.
                pos = orders.Find(message);
                if (pos >= 0)
                {
                    anOrderItems = orders[pos];

                    Log(CandidateAccount.ConnectInitializer(4184) + anOrderItems.Order, ValdaBexDebugLevel.ErrorsAndMessages);
                    // The default for cancelling is true as soon as any item of the order is in
                    // state Started, as found by HasStartedOrder.
                    cancelDelete = this.HasStartedOrder(anOrderItems);

                    args = new AwnBeforeDeleteOrderEventArgs(message, cancelDelete);
                    // The decision below reads args.CancelDelete after this call, so master sees
                    // the default and the value it leaves in args is the one used.
                    master.CountIndexer(args);

                    if (args.CancelDelete)
                    {
                        Log(CandidateAccount.ConnectInitializer(4258), ValdaBexDebugLevel.ErrorsAndMessages);
                    }
                    else
                    {
                        // The deletions are sent while the items still exist; clearing the
                        // collection first would leave nothing to enumerate and nothing would be
                        // sent.
                        DeleteAccount(anOrderItems, AwnOperation.Delete);
                        anOrderItems.Clear();
                        orders.Remove(anOrderItems);
                        // Master is notified only after the items are cleared and the entry is
                        // removed, so listeners see the list without the order.
                        master.LoginIndexer(EventArgs.Empty);
                        Log(CandidateAccount.ConnectInitializer(4154) + message + CandidateAccount.ConnectInitializer(4238), ValdaBexDebugLevel.ErrorsAndMessages);
                    }
                }
                else
                {
                    Log(CandidateAccount.ConnectInitializer(4154) + message + CandidateAccount.ConnectInitializer(4320), ValdaBexDebugLevel.ErrorsAndMessages);
                    // An unknown order id is an error here, reported with position -1 because no
                    // single item is involved.
                    throw new AwnNonExistingOrderException(message, -1);
                }
            }
            finally
            {
                if (syncState)
                    Monitor.Exit(syncLock);
            }
        }

        /// <summary>
        /// Fordert die Auftragsliste beim AWN-Dienst an.
        /// </summary>
        ///<param name="isDisableInitFiles">True - fordert die Auftragsliste an.
        /// Ansonsten False - fordert den vollständigen Auftragsbestand an.</param>
        internal void ReadAccount(Boolean isDisableInitFiles)
        {
            AwnReferenceId refID;

            // True asks for the order list reference, false for the complete order reference; both
            // replies come back through OnDataWaiting to master.DefineIndexer.
            if (isDisableInitFiles)
                refID = AwnReferenceId.OrderList;
            else
                refID = AwnReferenceId.OrderComplete;

            // The query needs both an existing and an active service; AddAccount sets Active and
            // InterruptAccount clears it.
            if (service == null || !service.Active)
                throw new InvalidOperationException(CandidateAccount.ConnectInitializer(4472));

            // Login is issued explicitly before the query because CreateService sets LoginOnActive
            // to false.
            service.Login();
            service.DoSimpleQuery(refID, string.Empty, new AwnDateTime(), 0);
        }

        /// <summary>
        /// Lädt die gespeicherten Auftragslisten.
        /// </summary>
        internal void ManageAccount()
        {
            string iso;
            string aux;

            // CreateDirectory is called only when a prefix is set and the directory is missing; it
            // also creates any missing parent directories.
            if (!String.IsNullOrEmpty(PrepareIndexer()))
            {
                if (!System.IO.Directory.Exists(PrepareIndexer()))
                    System.IO.Directory.CreateDirectory(PrepareIndexer());
            }

            // The same two names are built in LoginAccount, so each collection is loaded from the
            // file it was saved to: aux for orders, iso for foreignOrders.
            aux = this.GetFilePrefix() + CandidateAccount.ConnectInitializer(4558);
            iso = this.GetFilePrefix() + CandidateAccount.ConnectInitializer(4572);

            this.LoadOrders(orders, aux);
            this.LoadOrders(foreignOrders, iso);
        }

        /// <summary>
        /// Verarbeitet eine AWN-Nachricht.
        /// </summary>
        /// <param name="e">AWN-Nachricht.</param>
        /// <param name="isOpenData">True - Importdaten werden verarbeitet. Ansonsten False.</param>
        /// <param name="isReemit">True, wenn die Nachricht wiederholt verarbeitet wird.</param>
        internal void ConnectAccount(IAwnSend e, bool isOpenData, bool isReemit = false)
        {
            AwnOrder order;

            // Only Order and Vehicle references are accepted. Within them, the type of e.Data
            // decides the handler, so a Vehicle reference that carries an AwnOrder still goes to
            // ProcessOrder.
            switch (e.Reference.Id)
            {
                case AwnReferenceId.Order:
                case AwnReferenceId.Vehicle:
                    if (e.Data is AwnVehicle)
                    {
                        this.ProcessVehicle(e, isOpenData, isReemit);
                    }
                    else
                    {
                        // Data that is neither AwnVehicle nor AwnOrder leaves order null and ends
                        // in the ArgumentException below.
                        order = e.Data as AwnOrder;
                        if (order != null)
                            this.ProcessOrder(e, order, isOpenData, isReemit);
                        else
                            throw new ArgumentException(CandidateAccount.ConnectInitializer(4780), CandidateAccount.ConnectInitializer(4768));
                    }
                    break;

                default:
                    // Any other reference id, for example OrderList, is logged and rejected;
                    // OnDataWaiting hands those ids to master itself instead.
                    Log(CandidateAccount.ConnectInitializer(4588), ValdaBexDebugLevel.ErrorsAndMessages);
                    throw new ArgumentException(CandidateAccount.ConnectInitializer(4646), CandidateAccount.ConnectInitializer(4768));
            }
        }

        /// <summary>
        /// Konfiguriert den AWN-Dienst neu.
        /// </summary>
        internal void VisitAccount()
        {
            AwnServiceState serviceState;

            if (service == null)
                return;

            // Returning above on a null service makes reconfiguration a no-op until CreateService
            // has run.
            Log(string.Format(CandidateAccount.ConnectInitializer(4898), service.Active), ValdaBexDebugLevel.ErrorsAndMessages);

            // The state is captured before Logout, so the Login at the end depends on the state
            // before reconfiguration and not on the state after it.
            serviceState = service.ServiceState;
            // The service is logged out only when it is at least ServiceReady and active, so the
            // settings below are applied while it is logged out.
            if (serviceState >= AwnServiceState.ServiceReady && service.Active)
                service.Logout();

            service.DId = this.store.RestartObserver();
            // DLoc comes from master when store.PostObserver() is true and from
            // store.DisableObserver() otherwise.
            service.DLoc = this.store.PostObserver() ? master.SharedMasterDLoc : this.store.DisableObserver();
            Log(CandidateAccount.ConnectInitializer(4966) + service.DLoc, ValdaBexDebugLevel.ErrorsAndMessages);

            service.Repeat = this.store.InstantiateAccount();
            service.Info = master.Info;

            service.Priority = this.store.CancelAccount();
            service.DIQuality = this.store.ViewObserver();
            service.DOQuality = this.store.WriteObserver();
            service.License = this.store.PublishAccount();
            service.Address = this.store.TestObserver();
            service.UseBroadcasts = this.store.ResolveAccount();
            Log(CandidateAccount.ConnectInitializer(5032) + this.store.TestObserver(), ValdaBexDebugLevel.ErrorsAndMessages);
            // Assigned after the store value, so broadcasts stay switched off whatever
            // ResolveAccount returned.
            service.UseBroadcasts = false;
            // Service debugging is on only at level All; ErrorsAndMessages and OnlyErrors turn it
            // off.
            service.Debug = master.DebugLevel == ValdaBexDebugLevel.All;

            // Login is repeated only if the service was ready before the call and is still active,
            // which restores the session that Logout ended.
            if (serviceState >= AwnServiceState.ServiceReady && service.Active)
                service.Login();
        }

        /// <summary>
        /// Speichert die Auftragslisten.
        /// </summary>
        /// <param name="disablePending">True - speichert auch unveränderte Listen.
        /// Ansonsten False.</param>
        internal void LoginAccount(Boolean disablePending)
        {
            string a, b;

            // Same directory handling as ManageAccount, so saving works on a fresh prefix.
            if (!String.IsNullOrEmpty(PrepareIndexer()))
            {
                if (!System.IO.Directory.Exists(PrepareIndexer()))
                    System.IO.Directory.CreateDirectory(PrepareIndexer());
            }

            a = this.GetFilePrefix() + CandidateAccount.ConnectInitializer(4558);
            b = this.GetFilePrefix() + CandidateAccount.ConnectInitializer(4572);

            // SaveOrders writes a collection only when its IsChanged flag is set or disablePending
            // is true; UpdatePersistence always passes true.
            this.SaveOrders(orders, a, disablePending);
            this.SaveOrders(foreignOrders, b, disablePending);
        }

        /// <summary>
        /// Sendet alle Elemente eines Auftrags mit der angegebenen Operation.
        /// </summary>
        /// <param name="orderItems">Elemente eines Auftrags.</param>
        /// <param name="op">Symbolischer Wert für die Operation.</param>
        internal void DeleteAccount(AwnOrderItemsCollection orderItems, AwnOperation op)
        {
            IEnumerator<IAwnSend> enumerator;

            // Unlike DefineAccount, only a null service is checked here, not whether it is active.
            if (service == null)
                throw new InvalidOperationException(CandidateAccount.ConnectInitializer(4472));

            // The vehicle is sent before the order items, each with the same operation and with
            // toDestination false.
            if (orderItems.HasVehicle)
                Send(orderItems.Vehicle, op, false);
            // The cast gives the generic enumerator of the items. The finally block disposes it
            // even when Send throws part way through the loop.
            enumerator = (orderItems as ICollection<IAwnSend>).GetEnumerator();

            try
            {
                while (enumerator.MoveNext())
                {
                    IAwnSend order = enumerator.Current;
                    Send(order, op, false);
                }
            }
            finally
            {
                if (enumerator != null)
                {
                    enumerator.Dispose();
                }
            }
        }

        /// <summary>
        /// Aktiviert den AWN-Dienst.
        /// </summary>
        internal void AddAccount()
        {
            // Zugriff auf UI-Thread sicherstellen
            service.SynchronizationContext = master.SynchronizationContext;
            // ReadAccount throws and OnConnect returns early while Active is false, so this call
            // must come before either can work.
            service.Active = true;
            Log(CandidateAccount.ConnectInitializer(5104) + service.About, ValdaBexDebugLevel.ErrorsAndMessages);
        }

        /// <summary>
        /// Deaktiviert den AWN-Dienst.
        /// </summary>
        internal void InterruptAccount()
        {
            // After this, ReadAccount throws InvalidOperationException and OnConnect returns
            // without logging in.
            service.Active = false;
            Log(CandidateAccount.ConnectInitializer(5196), ValdaBexDebugLevel.ErrorsAndMessages);
        }

        /// <summary>
        /// Prüft, ob ein Element des Auftrags gestartet ist.
        /// </summary>
        /// <param name="orderItems">Elemente eines Auftrags.</param>
        /// <returns>True - Ein gestartetes Element ist vorhanden.
        /// Ansonsten False.</returns>
        private Boolean HasStartedOrder(AwnOrderItemsCollection orderItems)
        {
            Boolean flag;
            IEnumerator<IAwnSend> enumerator;

            flag = false;
            // Items whose Data is not an AwnOrder are skipped. An empty collection gives false,
            // and the loop stops at the first Started item.
            enumerator = (orderItems as ICollection<IAwnSend>).GetEnumerator();

            try
            {
                while (enumerator.MoveNext())
                {
                    IAwnSend current = enumerator.Current;
                    AwnOrder orderReceipt = current.Data as AwnOrder;
                    if ((orderReceipt != null) && (orderReceipt.OrderState == AwnOrderState.Started))
                    {
                        Log(CandidateAccount.ConnectInitializer(5286) + current.Pos.ToString(CultureInfo.InvariantCulture) + CandidateAccount.ConnectInitializer(5324), ValdaBexDebugLevel.ErrorsAndMessages);
                        flag = true;
                        break;
                    }
                }
            }
            finally
            {
                if (enumerator != null)
                {
                    enumerator.Dispose();
                }
            }
            return flag;
        }

        /// <summary>
        /// Prüft, ob ein neuer Auftrag übernommen werden kann.
        /// </summary>        
        private void CheckNewOrder(IAwnOrder orderInfo, IAwnSend order)
        {
            AwnOrder orderReceipt;
            AwnOrderState orderState;

            Log(FormatSend(order, CandidateAccount.ConnectInitializer(5350)), ValdaBexDebugLevel.ErrorsAndMessages);

            // A local order outside state NewOrder makes any incoming AwnOrder an illegal state
            // change. For example, local Started against incoming NewOrder throws
            // AwnStateChangeException(Started, NewOrder).
            if (orderInfo.OrderState != AwnOrderState.NewOrder)
            {
                orderReceipt = order.Data as AwnOrder;
                if (orderReceipt != null)
                {
                    orderState = orderReceipt.OrderState;
                    Log(FormatSend(order, CandidateAccount.ConnectInitializer(5472)), ValdaBexDebugLevel.OnlyErrors);
                    Log(string.Format(CandidateAccount.ConnectInitializer(5582), orderInfo.OrderState, orderState), ValdaBexDebugLevel.OnlyErrors);
                    throw new AwnStateChangeException(orderInfo.OrderState, orderState);
                }
            }

            // Even when the local order is still NewOrder, a second Add for it is rejected as
            // already inserted; an Update passes.
            if (order.Operation == AwnOperation.Add)
            {
                Log(FormatSend(order, CandidateAccount.ConnectInitializer(5642)), ValdaBexDebugLevel.OnlyErrors);
                throw new AwnAlreadyInsertedException(order);
            }
        }

        /// <summary>
        /// Speichert die Auftragslisten, sofern dies eingestellt ist.
        /// </summary>
        /// <param name="isDisablePending">True - speichert auch unveränderte Listen.
        /// Ansonsten False.</param>
        private void UpdatePersistence(Boolean isDisablePending)
        {
            // Persistence depends on store.PostObserver(); when it is false, order changes stay in
            // memory until LoginAccount is called directly.
            if (this.store.PostObserver()) LoginAccount(isDisablePending);
        }

        /// <summary>
        /// Schreibt eine Information in die Ausgabe.
        /// </summary>
        /// <param name="message">Informationstext.</param>
        /// <param name="level">Ausgabelevel.</param>
        private void Log(string message, ValdaBexDebugLevel level = ValdaBexDebugLevel.ErrorsAndMessages)
        {
            // Every line goes to master with the same leading text; master decides by level what
            // is output.
            master.InterruptIndexer(CandidateAccount.ConnectInitializer(5696) + message, level);
        }

        /// <summary>
        /// Entfernt das Fahrzeug eines Auftrags.
        /// </summary>
        /// <param name="orderId">Auftragskennung.</param>
        /// <param name="isOpenData">True - Importdaten werden verarbeitet. Ansonsten False.</param>
        /// <param name="isReemit">True, wenn die Nachricht wiederholt verarbeitet wird.</param>
        private void DeleteVehicle(string orderId, bool isOpenData, bool isReemit)
        {
            object syncLock;
            Boolean syncState;
            Int32 currentIndex;
            AwnOrderItemsCollection anOrderItems;

            // The lock covers the lookup, vehicle removal and entry removal, so no other thread
            // sees an order whose vehicle is half removed.
            syncLock = orders.SyncRoot;
            syncState = false;
            try
            {
                // Sicherstellen, dass der Zugriff serialisiert wird
                Monitor.Enter(syncLock, ref syncState);

                currentIndex = orders.Find(orderId);
                if (currentIndex >= 0)
                {
                    anOrderItems = orders[currentIndex];

                    if (anOrderItems.HasVehicle)
                    {
                        // The delete is sent before RemoveVehicle, because afterwards
                        // anOrderItems.Vehicle is no longer there to send.
                        Send(anOrderItems.Vehicle, AwnOperation.Delete, false);
                        Log(CandidateAccount.ConnectInitializer(5736) + anOrderItems.Vehicle.Reference.LicensePlate + CandidateAccount.ConnectInitializer(5770) + orderId + CandidateAccount.ConnectInitializer(4238), ValdaBexDebugLevel.ErrorsAndMessages);
                        anOrderItems.RemoveVehicle();
                    }
                    else
                    {
                        Log(CandidateAccount.ConnectInitializer(5788) + orderId, ValdaBexDebugLevel.ErrorsAndMessages);
                        // Import data tolerates a missing vehicle, while a local call for an order
                        // without a vehicle throws AwnNonExistingVehicleException.
                        if (!isOpenData)
                            throw new AwnNonExistingVehicleException(orderId);
                    }

                    // Count is checked after the vehicle is removed, so an order that held only
                    // its vehicle is dropped from the list as a whole.
                    if (anOrderItems.Count == 0)
                    {
                        orders.Remove(anOrderItems);
                        Log(CandidateAccount.ConnectInitializer(5876), ValdaBexDebugLevel.ErrorsAndMessages);
                    }

                    // Reprocessed sends do not raise the change notification again.
                    if (!isReemit)
                        master.LoginIndexer(EventArgs.Empty);
                }
            }
            finally
            {
                if (syncState)
                    Monitor.Exit(syncLock);
            }
            // Runs after the lock is released, and also when the order id was not found, so an
            // unknown id still triggers a forced save.
            UpdatePersistence(true);
        }

        /// <summary>
        /// Verarbeitet einen Auftrag abhängig von seinem Status.
        /// </summary>
        /// <param name="refOrderState">Auftragsstatus.</param>
        /// <param name="orderInfo">Orderinformation.</param>
        /// <param name="remoteTask">Empfangene Nachricht.</param>
        /// <param name="orderExistent">True - der Auftrag ist lokal abgeschlossen vorhanden. Ansonsten False.</param>
        /// <param name="isOpenData">True - Importdaten werden verarbeitet. Ansonsten False.</param>
        /// <param name="isInitComplete">True, wenn die Nachricht wiederholt verarbeitet wird. Ansonsten False.</param>
        private Boolean ProcessOrderState(AwnOrderState refOrderState, IAwnOrder orderInfo, IAwnSend remoteTask, Boolean orderExistent, Boolean isOpenData, Boolean isInitComplete)
        {
            Boolean isSuccess;

            // Aborted is not listed, so an aborted order that ProcessOrder does not route to
            // RestartOrder (store.CancelObserver() true) ends in the default branch and returns
            // false.
            switch (refOrderState)
            {
                case AwnOrderState.NewOrder:
                    // ProcessOrder passes its isReemit flag as isInitComplete, so "init complete"
                    // here means the send is being reprocessed.
                    isSuccess = AddOrder(orderInfo, remoteTask, orderExistent, isOpenData, isInitComplete);
                    break;

                case AwnOrderState.Cancelled:
                    isSuccess = CancelOrder(orderInfo, remoteTask, orderExistent, isOpenData, isInitComplete);
                    break;

                case AwnOrderState.Started:
                    isSuccess = StartOrder(orderInfo, remoteTask, orderExistent, isOpenData, isInitComplete);
                    break;

                case AwnOrderState.Finished:
                    isSuccess = FinishOrder(orderInfo, remoteTask, orderExistent, isOpenData, isInitComplete);
                    break;

                case AwnOrderState.NewVehicle:
                    isSuccess = AddVehicleOrder(orderInfo, remoteTask, orderExistent, isOpenData, isInitComplete);
                    break;

                default:
                    Log(FormatSend(remoteTask, CandidateAccount.ConnectInitializer(5948)), ValdaBexDebugLevel.ErrorsAndMessages);
                    isSuccess = false;
                    break;
            }
            return isSuccess;
        }

        /// <summary>
        /// Behandelt den Verbindungsaufbau zum AWN-Dienst.
        /// </summary>
        /// <param name="sender">Event-Quelle.</param>
        /// <param name="e">Event-Argumente.</param>
        private void OnConnect(object sender, EventArgs e)
        {
            try
            {
                // The handler checks conditions in order and stops at the first one that fails:
                // the service must be active, no own orders may be loaded, store.SetObserver()
                // must be true and state files must not be shared.
                Log(CandidateAccount.ConnectInitializer(6006) + service.Address, ValdaBexDebugLevel.ErrorsAndMessages);
                if (!service.Active)
                    return;

                // Login happens for every active connect, before the checks that decide whether
                // the initial queries are sent.
                service.Login();
                if (orders.Count != 0)
                    return;

                if (!this.store.SetObserver())
                    return;

                if (master.SharedStateFiles)
                    return;

                Log(CandidateAccount.ConnectInitializer(6080), ValdaBexDebugLevel.ErrorsAndMessages);
                // Orders and vehicles are queried for only when nothing has been loaded yet, so a
                // restart with saved orders skips the query.
                service.DoSimpleQuery(AwnReferenceId.Order, CandidateAccount.ConnectInitializer(6146), new AwnDateTime(AwnDateTimeType.Remote), -5);
                service.DoSimpleQuery(AwnReferenceId.Vehicle, CandidateAccount.ConnectInitializer(6146), new AwnDateTime(AwnDateTimeType.Remote), 0);
            }
            catch (Exception exception)
            {
                // Exceptions are logged and not rethrown, so a failing connect does not propagate
                // out of the service's event.
                Log(string.Format(CandidateAccount.ConnectInitializer(6152), exception), ValdaBexDebugLevel.ErrorsAndMessages);
            }
        }

        /// <summary>
        /// Behandelt eingehende Daten des AWN-Dienstes.
        /// </summary>
        /// <param name="sender">Event-Quelle.</param>
        /// <param name="args">Event-Argumente.</param>
        private void OnDataWaiting(object sender, EventArgs args)
        {
            try
            {
                // Received data is always handled as import data (isOpenData true) and not as a
                // reprocessed send.
                IAwnSend remoteSend = service.Receive(true);
                Log(this.FormatSend(remoteSend, string.Format(CandidateAccount.ConnectInitializer(6246), (object)remoteSend.Reference, (object)remoteSend.Operation)), ValdaBexDebugLevel.ErrorsAndMessages);

                switch (remoteSend.Reference.Id)
                {                    
                    case AwnReferenceId.Order:
                    case AwnReferenceId.Vehicle:
                        this.ConnectAccount(remoteSend, true, false);
                        break;

                    case AwnReferenceId.OrderList:
                    case AwnReferenceId.OrderComplete:
                        // List replies are not processed here; master receives the whole send
                        // wrapped in AwnFileEventArgs.
                        master.DefineIndexer(new AwnFileEventArgs(remoteSend));
                        break;

                    default:
                        Log(string.Format(CandidateAccount.ConnectInitializer(6332), remoteSend.Reference.Id), ValdaBexDebugLevel.ErrorsAndMessages);
                        break;
                }
            }
            catch (Exception exception)
            {
                // Failures while receiving are logged only at level All, so at lower levels they
                // pass silently.
                Log(string.Format(CandidateAccount.ConnectInitializer(6424), exception), ValdaBexDebugLevel.All);
            }
        }

        /// <summary>
        /// Behandelt den Verbindungsabbruch zum AWN-Dienst.
        /// </summary>
        private void OnDisconnect(object sender, EventArgs args)
        {
            try
            {
                Log(CandidateAccount.ConnectInitializer(6526), ValdaBexDebugLevel.ErrorsAndMessages);

                // Active is cleared before master is told, so master sees the service already
                // inactive and OnConnect will not log in until it is activated again.
                service.Active = false;
                master.ManageIndexer(this);
            }
            catch (Exception exception)
            {
                Log(string.Format(CandidateAccount.ConnectInitializer(6578), exception), ValdaBexDebugLevel.ErrorsAndMessages);
            }
        }

        /// <summary>
        /// Behandelt eingehende Meldungen des AWN-Dienstes.
        /// </summary>
        private void OnMessageWaiting(object sender, EventArgs args)
        {
            IAwnMessage message;

            try
            {
                message = service.Message;
                Log(CandidateAccount.ConnectInitializer(6678), ValdaBexDebugLevel.All);
                Log(((IAwnObject)message).ToString(), ValdaBexDebugLevel.ErrorsAndMessages);

                // Only Error and Critical messages are raised as errors, while every message,
                // whatever its severity, is forwarded to master.AddIndexer.
                if (message.Severity == AwnMessageSeverity.Error || message.Severity == AwnMessageSeverity.Critical)
                    master.ConnectIndexer(new ValdaBexErrorEventArgs(ValdaBexError.NetmanMessage, message.Text, message));

                master.AddIndexer(message);
            }
            catch (Exception exception)
            {
                Log(string.Format(CandidateAccount.ConnectInitializer(6746), exception), ValdaBexDebugLevel.All);
            }
        }

        /// <summary>
        /// Generiert den Dateipfad.
        /// </summary>
        /// <returns>Zeichenfolgedaten eines Dateipfades.</returns>
        private string GetFilePrefix()
        {
            // With SharedStateFiles true the prefix is just store.RestartObserver(), so stations
            // that share state files also share file names. Otherwise a separator and
            // store.DisableObserver() are appended.
            return store.RestartObserver() + (master.SharedStateFiles ? string.Empty : CandidateAccount.ConnectInitializer(6854) + store.DisableObserver());
        }

        /// <summary>
        /// Fordert die Daten eines Auftrags an.
        /// </summary>
        /// <param name="order">Auftragsnachricht.</param>
        private void QueryOrder(IAwnSend order)
        {
            Int32 pos;
            string orderId;
            object syncLock;
            Boolean syncState;

            // Pos and order id select which pending sends the merchant holds; QueryVehicle selects
            // by license plate and order id instead.
            pos = order.Pos;
            orderId = order.Reference.Order;
            syncLock = merchantLock;
            syncState = false;

            try
            {
                // Sicherstellen, dass der Zugriff serialisiert wird
                Monitor.Enter(syncLock, ref syncState);

                // The selection and the following SendPending run under one lock, so the sends
                // posted are the ones just selected.
                this.merchant.SelectOpenSends(pos, orderId);
                Log(string.Format(CandidateAccount.ConnectInitializer(6860), merchant.GetSends().Count), ValdaBexDebugLevel.ErrorsAndMessages);
                SendPending(order);
            }
            finally
            {
                if (syncState)
                    Monitor.Exit(syncLock);
            }
        }

        /// <summary>
        /// Fordert die Daten eines Fahrzeugs an.
        /// </summary>
        /// <param name="aNode">Fahrzeugnachricht.</param>
        private void QueryVehicle(IAwnSend aNode)
        {
            string refID;
            string luccc;
            object aDevice;
            Boolean syncState;

            // Reads order id and license plate before the lock; both come from the reference of
            // the query send.
            refID = aNode.Reference.Order;
            luccc = aNode.Reference.LicensePlate;
            aDevice = merchantLock;
            syncState = false;

            try
            {
                // Sicherstellen, dass der Zugriff serialisiert wird
                Monitor.Enter(aDevice, ref syncState);

                // The merchant selection for vehicles replaces whatever GetSends returned before;
                // SendPending then posts it or answers with Delete.
                this.merchant.SelectVehicles(luccc, refID);
                Log(string.Format(CandidateAccount.ConnectInitializer(6916), merchant.GetSends().Count), ValdaBexDebugLevel.ErrorsAndMessages);
                SendPending(aNode);
            }
            finally
            {
                if (syncState)
                    Monitor.Exit(aDevice);
            }
        }

        /// <summary>
        /// Erstellt einen Ausgabestring.
        /// </summary>
        /// <param name="order">AWN-Nachricht.</param>
        /// <param name="message">Informationstext.</param>
        /// <returns>Ausgabezeichenfolge.</returns>
        private static string FormatSend(IAwnSend order, string message)
        {
            // Builds the log prefix from DId, DLoc, order id and position, in that order, with the
            // message last. Pos is formatted with the invariant culture so log lines do not depend
            // on the machine's locale.
            return ((IAwnObject)order).Header.DId + CandidateAccount.ConnectInitializer(298) + ((IAwnObject)order).Header.DLoc + CandidateAccount.ConnectInitializer(6976) + order.Reference.Order + CandidateAccount.ConnectInitializer(298) + order.Pos.ToString(CultureInfo.InvariantCulture) + CandidateAccount.ConnectInitializer(3892) + message;
        }

        /// <summary>
        /// Erstellt den AWN-Dienst und verbindet die Ereignisse.
        /// </summary>
        private void CreateService()
        {
            // Both service flags are set false; login is issued explicitly in OnConnect,
            // ReadAccount and VisitAccount.
            this.service = new AwnService() { LoginOnActive = false, DisableOnLogout = false };
            // Handlers are attached once per created service; all four run as instance methods on
            // this object.
            service.ConnectEvent += OnConnect;
            service.DataWaitingEvent += OnDataWaiting;
            service.DisconnectEvent += OnDisconnect;
            service.MessageWaitingEvent += OnMessageWaiting;
        }            
        
        /// <summary>
        /// Lädt eine Auftragsliste aus Datei oder isoliertem Speicher.
        /// </summary>
        private void LoadOrders(AwnOrdersCollection collection, string fileName)
        {
            object syncLock;
            Boolean syncState;
            string filePath;
            int i;

            // The lock is held across the whole retry loop, including the 250 ms waits, so the
            // collection cannot be read half loaded.
            syncLock = collection.SyncRoot;
            syncState = false;

            try
            {
                Monitor.Enter(syncLock, ref syncState);
                // Up to four attempts are made. In the isolated-storage branch i is set to 1, so
                // an IOException there ends the loop after one try.
                for (i = RetryCount; i > 0; i--)
                {
                    try
                    {
                        if (String.IsNullOrEmpty(PrepareIndexer()))
                        {
                            i = 1;
                            Log(CandidateAccount.ConnectInitializer(6996) + fileName, ValdaBexDebugLevel.ErrorsAndMessages);
                            using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForDomain())
                            {
                                // A missing file leaves the collection unchanged, and the count
                                // logged below is then whatever it already held.
                                if (isolatedStorageFile.GetFileNames(fileName).Length > 0)
                                    collection.LoadFromIsoStore(isolatedStorageFile, fileName);
                            }
                        }
                        else
                        {
                            // The file path is the prefix, a fixed separator string and the file
                            // name, the same composition SaveOrders uses.
                            filePath = PrepareIndexer() + CandidateAccount.ConnectInitializer(7072) + fileName;
                            Log(CandidateAccount.ConnectInitializer(7078) + filePath, ValdaBexDebugLevel.ErrorsAndMessages);
                            if (File.Exists(filePath)) collection.LoadFromFile(filePath);
                        }
                        Log(string.Format(CandidateAccount.ConnectInitializer(7130), collection.Count), ValdaBexDebugLevel.ErrorsAndMessages);
                        // Leaving on success. After four IOExceptions the loop ends without an
                        // error and at most 1000 ms of waiting, and exceptions of other types
                        // propagate with the lock released.
                        break;
                    }
                    catch (IOException exception)
                    {
                        Log(CandidateAccount.ConnectInitializer(7168) + exception.Message, ValdaBexDebugLevel.All);
                        Thread.Sleep(250);
                    }
                }
            }
            finally {
                if (syncState) Monitor.Exit(syncLock);
            }
        }

        /// <summary>
        /// Sucht den lokal gespeicherten Auftrag zu einer Nachricht.
        /// </summary>
        private AwnOrder FindLocalOrder(IAwnSend send, out bool hasOrder)
        {
            object syncLock;
            bool syncState;
            AwnOrderItemsCollection items;
            int index;
            AwnOrder localOrder;

            // Returns the stored order even when it is not Finished. hasOrder is true only for a
            // found, Finished order, and a send with no stored item gives null and false.
            syncLock = orders.SyncRoot;
            syncState = false;
            try
            {
                // Sicherstellen, dass der Zugriff serialisiert wird
                Monitor.Enter(syncLock, ref syncState);
                items = orders.FindSendItem(send, out index);
                if (index >= 0)
                {
                    // When the stored item's Data is not an AwnOrder, localOrder is null although
                    // an item was found, and hasOrder is false.
                    localOrder = items[index].Data as AwnOrder;
                    if (localOrder != null && localOrder.OrderState == AwnOrderState.Finished)
                    {
                        Log(FormatSend(send, CandidateAccount.ConnectInitializer(7204)), ValdaBexDebugLevel.ErrorsAndMessages);
                        hasOrder = true;
                    }
                    else
                    {
                        hasOrder = false;
                        Log(FormatSend(send, CandidateAccount.ConnectInitializer(7308)), ValdaBexDebugLevel.ErrorsAndMessages);
                    }
                    // Returning inside the try still runs the finally block, so the lock is
                    // released on this path as well.
                    return localOrder;
                }
            }
            finally
            {
                if (syncState) Monitor.Exit(syncLock);
            }

            Log(FormatSend(send, CandidateAccount.ConnectInitializer(7376)), ValdaBexDebugLevel.ErrorsAndMessages);
            hasOrder = false;
            return null;
        }

        /// <summary>
        /// Meldet eine Statusänderung eines Auftrags.
        /// </summary>
        private void RaiseStateChanged(IAwnSend send, AwnOrderState state)
        {
            AwnOrderStateEventHandler handler;

            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            if (store.PostObserver())
                handler = IncludeIndexer;
            else
                handler = CompareIndexer;

            if (handler != null)
                handler(this, new AwnOrderStateEventArgs(send, state));
        }

        /// <summary>
        /// Setzt einen abgebrochenen Auftrag zurück und übernimmt ihn erneut.
        /// </summary>
        private bool RestartOrder(IAwnSend send, AwnOrder order, bool isOpenData, bool isReemit)
        {
            bool isSuccess;
            bool hasOrder;
            AwnOrder localOrder;
            AwnOrderStateEventHandler handler;
            object syncLock;
            bool syncState;

            isSuccess = false;
            // hasOrder and localOrder come from the stored copy, while order is the incoming
            // AwnOrder that is reset below.
            localOrder = FindLocalOrder(send, out hasOrder);
            // Outside import and reprocessing, CheckStateTransition throws when a local order
            // exists, so a local call cannot restart an order that is already stored.
            if (!CheckStateTransition(hasOrder, isOpenData, isReemit, localOrder, send, CandidateAccount.ConnectInitializer(7456)))
                return false;

            if (!isReemit)
            {
                handler = CloneIndexer;
                if (handler != null)
                    handler(this, new AwnOrderStateEventArgs(send, AwnOrderState.Aborted));
            }

            // The incoming order is reset in place: new remote start and end times, state NewOrder
            // and result NoError, so it is stored as a fresh order.
            order.OrderRealStart = new AwnDateTime(AwnDateTimeType.Remote);
            order.OrderRealEnd = new AwnDateTime(AwnDateTimeType.Remote);
            order.OrderState = AwnOrderState.NewOrder;
            order.ResultCode = AwnResult.NoError;

            // The operation becomes Update and the result is cleared, and ProcessOrder then
            // forwards this changed send when it was stored.
            send.Operation = AwnOperation.Update;
            send.Result = String.Empty;

            // The send is stored when a local order exists or it comes from this station;
            // otherwise it is only logged and false is returned.
            if (localOrder != null || IsOwnSend(send, true))
            {
                syncLock = orders.SyncRoot;
                syncState = false;

                try
                {
                    Monitor.Enter(syncLock, ref syncState);
                    orders.AddSend(send);
                }
                finally
                {
                    if (syncState)
                        Monitor.Exit(syncLock);
                }
                Log(FormatSend(send, CandidateAccount.ConnectInitializer(7494)), ValdaBexDebugLevel.ErrorsAndMessages);
                isSuccess = true;
            }
            else
                Log(FormatSend(send, CandidateAccount.ConnectInitializer(7598)), ValdaBexDebugLevel.ErrorsAndMessages);

            // Listeners are told Aborted, the state before the reset, and only for fresh import
            // data.
            if (isSuccess && isOpenData && !isReemit)
                RaiseStateChanged(send, AwnOrderState.Aborted);

            return isSuccess;
        }

        /// <summary>
        /// Übernimmt einen gestarteten Auftrag.
        /// </summary>
        private bool StartOrder(IAwnOrder orderInfo, IAwnSend localSend, bool isOrderExistent, bool isOpenData, bool isInitComplete)
        {
            bool isUpdateSend;
            object syncLock;
            bool syncState;

            isUpdateSend = false;

            // StartOrder, CancelOrder, FinishOrder and AddVehicleOrder share one pattern:
            // transition check, store when local or own, then raise the state change for fresh
            // import data.
            if (!CheckStateTransition(isOrderExistent, isOpenData, isInitComplete, orderInfo, localSend, CandidateAccount.ConnectInitializer(7716)))
                return false;

            // With no local order, a Started send from another station is not stored and returns
            // false, so ProcessOrder neither saves nor forwards it.
            if (orderInfo != null || IsOwnSend(localSend, true))
            {
                syncLock = orders.SyncRoot;
                syncState = false;

                try
                {
                    Monitor.Enter(syncLock, ref syncState);
                    orders.AddSend(localSend);
                }
                finally
                {
                    if (syncState)
                        Monitor.Exit(syncLock);
                }
                Log(FormatSend(localSend, CandidateAccount.ConnectInitializer(7756)), ValdaBexDebugLevel.ErrorsAndMessages);
                isUpdateSend = true;
            }
            else
                Log(FormatSend(localSend, CandidateAccount.ConnectInitializer(7868)), ValdaBexDebugLevel.ErrorsAndMessages);

            // Raised with Started only when the send was stored, is import data and is not being
            // reprocessed.
            if (isUpdateSend && isOpenData && !isInitComplete)
                RaiseStateChanged(localSend, AwnOrderState.Started);

            return isUpdateSend;
        }

        /// <summary>
        /// Entfernt eine Nachricht aus der Auftragsverwaltung.
        /// </summary>
        private bool RemoveSend(IAwnSend send, bool isOpenData, bool isReemit)
        {
            bool isSuccess;
            object syncLock;
            bool syncState;
            AwnOrderItemsCollection items;
            int index;

            // A send whose order reference equals this fixed value is never removed and returns
            // false at once.
            if (send.Reference.Order == CandidateAccount.ConnectInitializer(7988))
                return false;

            isSuccess = false;
            syncLock = orders.SyncRoot;
            syncState = false;

            try
            {
                Monitor.Enter(syncLock, ref syncState);

                items = orders.FindSendItem(send, out index);
                // FindSendItem gives the order items and the position of the matching send; a
                // negative index means no match.
                if (items != null && index > -1)
                {
                    items.RemoveAt(index);
                    Log(FormatSend(send, CandidateAccount.ConnectInitializer(8012)), ValdaBexDebugLevel.ErrorsAndMessages);
                    isSuccess = true;

                    // The order entry is dropped only when no items and no vehicle remain, so an
                    // order that still has a vehicle stays listed.
                    if (items.Count == 0 && !items.HasVehicle)
                    {
                        orders.Remove(items);
                        Log(FormatSend(send, CandidateAccount.ConnectInitializer(8092)), ValdaBexDebugLevel.ErrorsAndMessages);
                    }
                }
                else
                {
                    Log(FormatSend(send, CandidateAccount.ConnectInitializer(8174)), ValdaBexDebugLevel.ErrorsAndMessages);
                    // Deleting an unknown send is an error only for local calls; for import data
                    // it is logged and handled below.
                    if (!isOpenData)
                        throw new AwnNonExistingOrderException(send.Reference.Order, send.Pos);

                    // Import deletes from other stations are applied to foreignOrders instead.
                    // isSuccess stays false, so ProcessOrder neither saves nor forwards them.
                    if (!IsOwnSend(send, true))
                    {
                        Log(FormatSend(send, CandidateAccount.ConnectInitializer(8236)), ValdaBexDebugLevel.ErrorsAndMessages);
                        foreignOrders.RemoveSend(send);
                        if (!isReemit)
                            master.VisitIndexer();
                    }
                }
            }
            finally
            {
                if (syncState)
                    Monitor.Exit(syncLock);
            }
            return isSuccess;
        }

        /// <summary>
        /// Übernimmt einen abgeschlossenen Auftrag.
        /// </summary>
        private bool FinishOrder(IAwnOrder orderInfo, IAwnSend localSend, bool isOrderExistent, bool isOpenData, bool isInitComplete)
        {
            bool isUpdateSend;
            object syncLock;
            bool syncState;

            isUpdateSend = false;

            // A Finished send checks the transition against the local order passed in by
            // ProcessOrderState; hasOrder true here means a Finished copy already exists.
            if (!CheckStateTransition(isOrderExistent, isOpenData, isInitComplete, orderInfo, localSend, CandidateAccount.ConnectInitializer(8318)))
                return false;

            if (orderInfo != null || IsOwnSend(localSend, true))
            {
                syncLock = orders.SyncRoot;
                syncState = false;

                try
                {
                    Monitor.Enter(syncLock, ref syncState);
                    orders.AddSend(localSend);
                }
                finally
                {
                    if (syncState)
                        Monitor.Exit(syncLock);
                }
                Log(FormatSend(localSend, CandidateAccount.ConnectInitializer(8362)), ValdaBexDebugLevel.ErrorsAndMessages);
                isUpdateSend = true;
            }
            else
                Log(FormatSend(localSend, CandidateAccount.ConnectInitializer(8486)), ValdaBexDebugLevel.ErrorsAndMessages);

            // Raised with Finished only for fresh, stored import data; the stored send itself
            // carries the state.
            if (isUpdateSend && isOpenData && !isInitComplete)
                RaiseStateChanged(localSend, AwnOrderState.Finished);

            return isUpdateSend;
        }

        /// <summary>
        /// Übernimmt einen Fahrzeugauftrag.
        /// </summary>
        private bool AddVehicleOrder(IAwnOrder orderInfo, IAwnSend localSend, bool isOrderExistent, bool isOpenData, bool isInitComplete)
        {
            bool isUpdateSend;
            object syncLock;
            bool syncState;

            isUpdateSend = false;

            // Same check as the other state handlers, with its own log prefix for the NewVehicle
            // transition.
            if (!CheckStateTransition(isOrderExistent, isOpenData, isInitComplete, orderInfo, localSend, CandidateAccount.ConnectInitializer(8610)))
                return false;

            if (orderInfo != null || IsOwnSend(localSend, true))
            {
                syncLock = orders.SyncRoot;
                syncState = false;

                try
                {
                    Monitor.Enter(syncLock, ref syncState);
                    orders.AddSend(localSend);
                }
                finally
                {
                    if (syncState)
                        Monitor.Exit(syncLock);
                }
                Log(FormatSend(localSend, CandidateAccount.ConnectInitializer(8660)), ValdaBexDebugLevel.ErrorsAndMessages);
                isUpdateSend = true;
            }
            else
                Log(FormatSend(localSend, CandidateAccount.ConnectInitializer(8810)), ValdaBexDebugLevel.ErrorsAndMessages);

            // Listeners receive NewVehicle, the state of the send that was processed.
            if (isUpdateSend && isOpenData && !isInitComplete)
                RaiseStateChanged(localSend, AwnOrderState.NewVehicle);

            return isUpdateSend;
        }

        /// <summary>
        /// Übernimmt einen neuen Auftrag.
        /// </summary>
        private bool AddOrder(IAwnOrder orderInfo, IAwnSend localSend, bool isOrderExistent, bool isOpenData, bool isInitComplete)
        {
            bool isUpdateSend;
            AwnOrder orderReceipt;
            object syncLock;
            bool syncState;

            isUpdateSend = false;

            // Only AwnOrder data can be added; anything else returns false without logging.
            orderReceipt = localSend.Data as AwnOrder;
            if (orderReceipt == null)
                return false;

            // Fresh import of an order that is already Finished locally is refused with a log
            // entry and not treated as an error.
            if (isOrderExistent && isOpenData && !isInitComplete)
            {
                Log(FormatSend(localSend, CandidateAccount.ConnectInitializer(8940)), ValdaBexDebugLevel.ErrorsAndMessages);
                Log(string.Format(CandidateAccount.ConnectInitializer(5582), orderInfo.OrderState, orderReceipt.OrderState), ValdaBexDebugLevel.ErrorsAndMessages);
                return false;
            }

            // Local calls go through CheckNewOrder whenever a local order exists. For example, a
            // local NewOrder plus operation Add throws AwnAlreadyInsertedException, while an
            // Update is allowed.
            if (!isOpenData && orderInfo != null)
            {
                CheckNewOrder(orderInfo, localSend);
            }

            // Import data from another station with no local order is kept in foreignOrders, and
            // isUpdateSend stays false. A local call with no local order is stored in orders even
            // when it is not own.
            if (orderInfo == null && !IsOwnSend(localSend, true) && isOpenData)
            {
                Log(FormatSend(localSend, CandidateAccount.ConnectInitializer(9124)), ValdaBexDebugLevel.ErrorsAndMessages);
                foreignOrders.AddSend(localSend);
                master.VisitIndexer();
            }
            else
            {
                syncLock = orders.SyncRoot;
                syncState = false;

                try
                {
                    Monitor.Enter(syncLock, ref syncState);
                    orders.AddSend(localSend);
                }
                finally
                {
                    if (syncState)
                        Monitor.Exit(syncLock);
                }
                Log(FormatSend(localSend, CandidateAccount.ConnectInitializer(9038)), ValdaBexDebugLevel.ErrorsAndMessages);
                // Only the branch that stores into orders counts as a change that ProcessOrder
                // saves and forwards.
                isUpdateSend = true;
            }

            if (isUpdateSend && isOpenData && !isInitComplete)
                RaiseStateChanged(localSend, AwnOrderState.NewOrder);

            return isUpdateSend;
        }

        /// <summary>
        /// Übernimmt einen stornierten Auftrag.
        /// </summary>
        private bool CancelOrder(IAwnOrder orderInfo, IAwnSend localSend, bool isOrderExistent, bool isOpenData, bool isInitComplete)
        {
            bool isUpdateSend;
            object syncLock;
            bool syncState;

            isUpdateSend = false;

            // Cancellation uses the same rules: no local order passes, a Finished local order on
            // fresh import is refused, and a local call against a stored order throws.
            if (!CheckStateTransition(isOrderExistent, isOpenData, isInitComplete, orderInfo, localSend, CandidateAccount.ConnectInitializer(9324)))
                return false;

            if (orderInfo != null || IsOwnSend(localSend, true))
            {
                syncLock = orders.SyncRoot;
                syncState = false;

                try
                {
                    Monitor.Enter(syncLock, ref syncState);
                    orders.AddSend(localSend);
                }
                finally
                {
                    if (syncState)
                        Monitor.Exit(syncLock);
                }
                Log(FormatSend(localSend, CandidateAccount.ConnectInitializer(9372)), ValdaBexDebugLevel.ErrorsAndMessages);
                isUpdateSend = true;
            }                    
            else
                Log(FormatSend(localSend, CandidateAccount.ConnectInitializer(9500)), ValdaBexDebugLevel.ErrorsAndMessages);

            // Raised with Cancelled only for stored, fresh import data.
            if (isUpdateSend && isOpenData && !isInitComplete)
                RaiseStateChanged(localSend, AwnOrderState.Cancelled);

            return isUpdateSend;
        }
        
        /// <summary>
        /// Verarbeitet eine Auftragsnachricht.
        /// </summary>
        /// <param name="order">Auftragsnachricht.</param>
        /// <param name="recOrder">Empfangener Auftrag.</param>
        /// <param name="isOpenData">True - Importdaten werden verarbeitet. Ansonsten False.</param>
        /// <param name="isReemit">True, wenn die Nachricht wiederholt verarbeitet wird.</param>
        private void ProcessOrder(IAwnSend order, AwnOrder recOrder, bool isOpenData, bool isReemit)
        {
            AwnOrder localOrder;
            AwnOrderState recOrderState;
            AwnOperation operation;
            bool isModified, hasOrder;

            recOrderState = recOrder.OrderState;
            operation = order.Operation;
            // The local lookup runs before the order id is checked, so a send with an empty id is
            // still looked up and logged.
            localOrder = FindLocalOrder(order, out hasOrder);
            Log(string.Format(CandidateAccount.ConnectInitializer(9628), order.Reference, order.Operation), ValdaBexDebugLevel.ErrorsAndMessages);

            // An empty order id is rejected for both import and local calls, unlike
            // ProcessVehicle, which lets import data through.
            if (order.Reference.Order.Length == 0)
                throw new ArgumentException(CandidateAccount.ConnectInitializer(9674), CandidateAccount.ConnectInitializer(4768));

            // Queries are answered before the position check, so a query with Pos 0 still reaches
            // QueryOrder.
            if (operation == AwnOperation.Query)
            {
                QueryOrder(order);
                return;
            }

            // Sends with position 0 or below are dropped silently after the query check.
            if (order.Pos <= 0)
                return;

            // Restart applies to Aborted orders while store.CancelObserver() is false. It also
            // applies to an import delete from another station for a stored order while
            // store.PostObserver() is true; that delete becomes a reset to NewOrder instead of a
            // removal.
            if ((recOrderState == AwnOrderState.Aborted && !this.store.CancelObserver())
                || (operation == AwnOperation.Delete && isOpenData && this.store.PostObserver() && !IsOwnSend(order, true) && localOrder != null))
                isModified = RestartOrder(order, recOrder, isOpenData, isReemit);
            else if (operation != AwnOperation.Delete)
                isModified = ProcessOrderState(recOrderState, localOrder, order, hasOrder, isOpenData, isReemit);
            else
                isModified = RemoveSend(order, isOpenData, isReemit);

            // A change is saved with force and reported to master; refused, foreign or unknown
            // sends skip both.
            if (isModified)
            {
                UpdatePersistence(true);
                master.LoginIndexer(EventArgs.Empty);
            }

            // Local calls are always forwarded once they change something; import data is
            // forwarded only while store.PostObserver() is true.
            if ((this.store.PostObserver() || !isOpenData) && isModified)
                service.Send(order);
        }

        /// <summary>
        /// Verarbeitet eine Fahrzeugnachricht.
        /// </summary>
        private void ProcessVehicle(IAwnSend vehicle, bool isOpenData, bool isReemit)
        {
            string orderId;
            string licensePlate;
            AwnOperation operation;

            orderId = vehicle.Reference.Order;
            licensePlate = vehicle.Reference.LicensePlate;
            Log(string.Format(CandidateAccount.ConnectInitializer(9770), vehicle.Reference, vehicle.Operation), ValdaBexDebugLevel.ErrorsAndMessages);

            // An empty order id on import is logged (queries excepted) and processing continues; a
            // local call throws.
            if (orderId.Length == 0)
            {
                if (vehicle.Operation != AwnOperation.Query)
                    Log(CandidateAccount.ConnectInitializer(9820), ValdaBexDebugLevel.ErrorsAndMessages);
                if (!isOpenData)
                    throw new ArgumentException(CandidateAccount.ConnectInitializer(9674), CandidateAccount.ConnectInitializer(4768));
            }

            // An empty license plate ends import processing quietly, while a local call throws
            // ArgumentException.
            if (licensePlate.Length == 0)
            {
                Log(CandidateAccount.ConnectInitializer(9948), ValdaBexDebugLevel.ErrorsAndMessages);
                if (isOpenData) return;
                throw new ArgumentException(CandidateAccount.ConnectInitializer(10092), CandidateAccount.ConnectInitializer(4768));
            }

            operation = vehicle.Operation;
            switch (operation)
            {
                case AwnOperation.Delete:
                    // With store.PostObserver() true, import deletes from other stations are
                    // ignored, so only own or local deletes remove a vehicle.
                    if (isOpenData && this.store.PostObserver() && !IsOwnSend(vehicle, true))
                        return;
                    DeleteVehicle(orderId, isOpenData, isReemit);
                    UpdatePersistence(true);
                    break;

                // Queries are answered from the merchant selection and do not change the order
                // list or trigger a save.
                case AwnOperation.Query:
                    QueryVehicle(vehicle);
                    break;

                default:
                    // Every operation other than Delete and Query, including Add and Update, ends
                    // in InsertVehicle and a forced save.
                    InsertVehicle(vehicle, isOpenData, isReemit);
                    UpdatePersistence(true);
                    break;
            }
        }

        /// <summary>
        /// Prüft, ob eine Nachricht von dieser Station stammt.
        /// </summary>
        private bool IsOwnSend(IAwnSend send, bool exactMatch)
        {
            // The exact match compares the whole DId with store.RestartObserver(). The other form
            // compares only its first five characters, so that value needs at least five
            // characters.
            if (exactMatch) return ((IAwnObject)send).Header.DId.Equals(store.RestartObserver());
            return ((IAwnObject)send).Header.DId.StartsWith(store.RestartObserver().Substring(0, 5));
        }

        /// <summary>
        /// Speichert eine Auftragsliste in Datei oder isoliertem Speicher.
        /// </summary>
        private void SaveOrders(AwnOrdersCollection collection, string fileName, bool force)
        {
            int i;
            string filePath;

            // When neither IsChanged nor force is set, nothing is written and no log line is
            // produced.
            if (collection.IsChanged || force)
                for (i = RetryCount; i > 0; i--)
                {
                    try
                    {
                        // The lock is taken per attempt, so between failed attempts other threads
                        // can change the collection.
                        lock (collection.SyncRoot)
                        {
                            if (!String.IsNullOrEmpty(PrepareIndexer()))
                            {
                                filePath = PrepareIndexer() + CandidateAccount.ConnectInitializer(7072) + fileName;
                                Log(CandidateAccount.ConnectInitializer(10274) + filePath, ValdaBexDebugLevel.All);
                                collection.SaveToFile(filePath);
                            }
                            else
                            {
                                Log(CandidateAccount.ConnectInitializer(10204) + fileName, ValdaBexDebugLevel.All);
                                using (IsolatedStorageFile userStoreForDomain = IsolatedStorageFile.GetUserStoreForDomain())
                                {
                                    collection.SaveToIsoStore(userStoreForDomain, fileName);
                                }
                            }
                            Log(string.Format(CandidateAccount.ConnectInitializer(10320), collection.Count), ValdaBexDebugLevel.All);
                            // Success ends the loop. Failed attempts are retried at once, and
                            // after four IOExceptions the method returns without raising an error.
                            break;
                        }
                    }
                    catch (IOException exception)
                    {
                        Log(CandidateAccount.ConnectInitializer(10356) + exception.Message, ValdaBexDebugLevel.OnlyErrors);
                    }
                }
        }

        /// <summary>
        /// Sendet die ausstehenden Nachrichten an den Empfänger.
        /// </summary>
        private void PostSends(string dLoc, AwnSendCollection sends)
        {
            object syncLock;
            Boolean syncState;
            int i, j;
            IAwnSend iObj;
            AwnOperation op;

            syncLock = orders.SyncRoot;
            syncState = false;
            try
            {
                Monitor.Enter(syncLock, ref syncState);

                // Each send's header is rewritten for posting with the requester's DLoc, this
                // service's DId and the current time before it is sent to the destination.
                i = sends.Count;
                for (j = 0; j < i; j++)
                {
                    iObj = sends[j];

                    ((IAwnObject)iObj).Header.Id = AwnHeaderId.Posting;
                    ((IAwnObject)iObj).Header.DLoc = dLoc;
                    ((IAwnObject)iObj).Header.DId = service.DId;
                    ((IAwnObject)iObj).Header.Time = new AwnDateTime();
                    // Only the last send is flushed; for three sends the operations are Update,
                    // Update, Flush, and a single send is sent with Flush.
                    op = (j == (i - 1) ? AwnOperation.Flush : AwnOperation.Update);
                    Send(iObj, op, true);
                }
            }
            finally
            {
                if (syncState) Monitor.Exit(syncLock);
            }
        }

        /// <summary>
        /// Sendet die ausstehenden Nachrichten oder meldet die Nachricht als gelöscht.
        /// </summary>
        private void SendPending(IAwnSend send)
        {
            string dLoc;
            object syncLock;
            bool syncState;

            // dLoc comes from the request, so the pending sends are addressed back to the location
            // that asked for them.
            dLoc = ((IAwnObject)send).Header.DLoc;
            syncLock = merchantLock;
            syncState = false;
            try
            {
                // Sicherstellen, dass der Zugriff serialisiert wird
                Monitor.Enter(syncLock, ref syncState);
                // With nothing selected, the request itself is returned to the destination as
                // Delete, so the requester still gets an answer.
                if (merchant.GetSends().Count <= 0)
                {
                    Send(send, AwnOperation.Delete, true);
                    return;
                }
                PostSends(dLoc, merchant.GetSends());
            }
            finally
            {
                if (syncState)
                    Monitor.Exit(syncLock);
            }
        }

        private void Send(IAwnSend remoteSend, AwnOperation operation, bool toDestination)
        {
            // The operation is written into the send object itself, so the caller's object keeps
            // the new operation after the call.
            remoteSend.Operation = operation;
            // Senden an Empfänger (Verbinder)
            service.Send(remoteSend, toDestination);
        }

        /// <summary>
        /// Übernimmt ein Fahrzeug in die Auftragsverwaltung.
        /// </summary>
        private void InsertVehicle(IAwnSend vehicle, bool isOpenData, bool isReemit)
        {
            AwnOrderItemsCollection items;
            int pos;

            // One lock covers the lookup, duplicate check, insertion and notifications, so the
            // vehicle cannot be added twice concurrently.
            lock (orders.SyncRoot)
            {
                items = null;
                pos = orders.Find(vehicle.Reference.Order);
                if (pos >= 0)
                    items = orders[pos];

                // Only local calls reject a second Add for an order that already has a vehicle;
                // import data overwrites it.
                if (!isOpenData && items != null && items.HasVehicle && vehicle.Operation == AwnOperation.Add)
                {
                    Log(FormatSend(vehicle, CandidateAccount.ConnectInitializer(10390)), ValdaBexDebugLevel.OnlyErrors);
                    throw new AwnAlreadyInsertedException(vehicle);
                }

                // The operation is set to Update before the own-station check, so even an ignored
                // foreign vehicle send carries Update afterwards.
                vehicle.Operation = AwnOperation.Update;
                if (isOpenData && !IsOwnSend(vehicle, true))
                    return;

                // AddSend places the vehicle under its order; Find is not called again, so an
                // order id that is not yet listed relies on AddSend itself.
                orders.AddSend(vehicle);
                if (!isReemit)
                    master.LoginIndexer(EventArgs.Empty);
                // Master receives the vehicle only while store.PostObserver() is true and the send
                // is not being reprocessed.
                if (store.PostObserver() && !isReemit)
                    master.DeleteIndexer(new AwnVehicleEventArgs(vehicle));
                // The vehicle is forwarded as Update for every local call, and for import data
                // only while store.AssetObserver() is true.
                if (store.AssetObserver() || !isOpenData)
                    Send(vehicle, AwnOperation.Update, false);

                Log(CandidateAccount.ConnectInitializer(10468) + vehicle.Reference.Order + CandidateAccount.ConnectInitializer(298) + vehicle.Reference.LicensePlate + CandidateAccount.ConnectInitializer(10502), ValdaBexDebugLevel.ErrorsAndMessages);
            }
        }   

        /// <summary>
        /// Prüft, ob der Statusübergang eines Auftrags zulässig ist.
        /// </summary>
        /// <param name="isOrderExistent">True - der Auftrag ist lokal abgeschlossen vorhanden.</param>
        /// <param name="isOpenData">True - Importdaten werden verarbeitet.</param>
        /// <param name="isInitComplete">True, wenn die Nachricht wiederholt verarbeitet wird.</param>
        /// <param name="order">Lokal gespeicherter Auftrag.</param>
        /// <param name="remoteSend">Empfangene Nachricht.</param>
        /// <param name="syncPrefix">Präfix für die Ausgabe.</param>
        /// <returns>True - der Auftrag kann übernommen werden. Ansonsten False.</returns>
        private Boolean CheckStateTransition(Boolean isOrderExistent, bool isOpenData, bool isInitComplete, IAwnOrder order, IAwnSend remoteSend, string syncPrefix)
        {
            AwnOrder orderReceipt;
            AwnOrderState stateTransitionFrom;
            AwnOrderState stateTransitionTo;

            // Returns false for non-order data and true when there is no local order.
            // stateTransitionFrom holds the incoming state and stateTransitionTo the local one.
            orderReceipt = remoteSend.Data as AwnOrder;
            if (orderReceipt == null)
                return false;
            if (order == null)
                return true;

            stateTransitionFrom = orderReceipt.OrderState;
            stateTransitionTo = order.OrderState;

            // A Finished local order meeting fresh import data is refused without an exception,
            // since isOrderExistent is true only for Finished local orders.
            if (isOrderExistent && isOpenData && !isInitComplete)
            {
                Log(FormatSend(remoteSend, syncPrefix + CandidateAccount.ConnectInitializer(10522)), ValdaBexDebugLevel.ErrorsAndMessages);
                Log(string.Format(CandidateAccount.ConnectInitializer(10590), remoteSend.Reference.Order, remoteSend.Pos, order.OrderState, stateTransitionFrom), ValdaBexDebugLevel.ErrorsAndMessages);
                return false;
            }

            // Import data and reprocessed sends are accepted whatever the two states are; the
            // transition is only logged.
            if (isOpenData || isInitComplete)
            {
                Log(string.Format(CandidateAccount.ConnectInitializer(10590), remoteSend.Reference.Order, remoteSend.Pos, stateTransitionTo, stateTransitionFrom), ValdaBexDebugLevel.ErrorsAndMessages);
                return true;
            }

            Log(FormatSend(remoteSend, syncPrefix + CandidateAccount.ConnectInitializer(10668)), ValdaBexDebugLevel.ErrorsAndMessages);
            Log(string.Format(CandidateAccount.ConnectInitializer(10590), remoteSend.Reference.Order, remoteSend.Pos, stateTransitionTo, stateTransitionFrom), ValdaBexDebugLevel.ErrorsAndMessages);
            // Local calls against an existing local order always end here, with the local state
            // first and the incoming state second in the exception.
            throw new AwnStateChangeException(stateTransitionTo, stateTransitionFrom);
        }
    }
}
