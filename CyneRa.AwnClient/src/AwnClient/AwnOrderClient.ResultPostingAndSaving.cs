#region Usings

using CyneRa.AwnCollection;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using CyneRa.Identifiers;
using CyneRa.Writers;
using System.IO;
using System.IO.IsolatedStorage;

#endregion Usings

namespace CyneRa.AwnClient
{
    /// <summary>
    /// Client component that sends and stores orders.
    /// </summary>
    public sealed partial class AwnOrderClient : System.ComponentModel.Component, System.ComponentModel.ISupportInitialize
    {
        #region Constructors

        /// <summary>
        /// Finaliseert en zuiver de instantie
        /// van de class
        /// </summary>
        ~AwnOrderClient()
        {
            Dispose(false);
        }

        #endregion Constructors

        #region Methods - Instance - Private

        /// <summary>
        /// Sends the reference through the rule published for the key and
        /// through the follow-up rule.
        /// </summary>
        /// <param name="reference">The reference.</param>
        /// <param name="index">The index.</param>
        /// <param name="key">The key of the rule.</param>
        /// <param name="text">The text.</param>
        /// <param name="firstValue">The value for the first rule.</param>
        /// <param name="secondValue">The value for the follow-up rule.</param>
        private void PostResult(IAwnReference reference, int index, string key, string text, string firstValue, string secondValue)
        {
            Rule rule = this.m_Configuration.FindRule(key);

            // With no rule published for the key, neither the first nor the follow-up rule is
            // posted.
            if (rule == null)
            {
                return;
            }

            PostToRule(reference, index, rule, text, firstValue);

            string followUpDId = this.m_Configuration.FindFollowUpDId(key);
            // The follow-up DId registered for the key is looked up first, and the rule's own
            // follow-up is taken only when that lookup gives null.
            Rule nextRule = this.m_Configuration.FindRule(followUpDId) ?? this.m_Configuration.FindFollowUpRule(rule);

            if (nextRule == null)
            {
                return;
            }

            PostToRule(reference, index, nextRule, text, secondValue);
        }

        /// <summary>
        /// Prepares the service of the rule and queues the messages for the reference.
        /// </summary>
        /// <param name="reference">The reference.</param>
        /// <param name="index">The index.</param>
        /// <param name="rule">The rule.</param>
        /// <param name="text">The text.</param>
        /// <param name="value">The value.</param>
        private void PostToRule(IAwnReference reference, int index, Rule rule, string text, string value)
        {
            // Removing the handler first keeps it attached at most once, since the same rule can
            // be posted again for another reference.
            rule.Service.MessageWaitingEvent -= new System.EventHandler(HandleServiceMessageWaiting);

            // The handler is attached again only while a MessageEvent handler is held, so a rule
            // posted with no such handler stays without it.
            if (this.messageHandler != null)
            {
                rule.Service.MessageWaitingEvent += new System.EventHandler(HandleServiceMessageWaiting);
            }

            rule.Service.LoginOnActive = true;
            rule.Service.DisableOnLogout = true;

            IAwnSend send = CreateWriteSend(reference, index, text, value);

            // An empty order and an empty licence plate queue nothing, but the service is still
            // made active below.
            if (reference.Order.Length > 0)
            {
                // The reference id is set before the send is queued, so the queued order send is
                // tagged as an order send.
                reference.Id = AwnReferenceId.SendOrder;
                rule.Service.DelayedSend(send);
            }

            if (reference.LicensePlate.Length > 0)
            {
                // The plate send is built from the order send, so it takes its reference id from
                // its own copy and the order send keeps SendOrder.
                IAwnSend plateSend = AwnFactory.CreateAwnSend(send);
                plateSend.Reference.Id = AwnReferenceId.SendLicensePlate;
                rule.Service.DelayedSend(plateSend);
            }

            rule.Service.Active = true;
        }

        /// <summary>
        /// Saves the order lists to the save directory or, when none is set,
        /// to isolated storage.
        /// </summary>
        private void SaveLists()
        {
            if (!string.IsNullOrEmpty(this.ListSaveDir))
            {
                // Each file is created or overwritten whole, and each stream is closed before the
                // next list is written. A save directory that does not exist yet is created first.
                Directory.CreateDirectory(this.ListSaveDir);
                using (FileStream stream = new FileStream(this.ListSaveDir + Initializer.PublishListener(3382), FileMode.Create, FileAccess.Write, FileShare.None, 8192))
                {
                    WriteStateAndWidths(stream);
                }

                using (FileStream stream = new FileStream(this.ListSaveDir + Initializer.PublishListener(3496), FileMode.Create, FileAccess.Write, FileShare.None, 8192))
                {
                    WriteAllOrders(stream);
                }

                using (FileStream stream = new FileStream(this.ListSaveDir + Initializer.PublishListener(3438), FileMode.Create, FileAccess.Write, FileShare.None, 8192))
                {
                    WriteVehicles(stream);
                }

                // Once a save directory is set, nothing is written to isolated storage.
                return;
            }

            // Storage is kept per user and per domain, so another user or application domain reads
            // a different copy of the lists.
            using IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForDomain();

            // The directory is created before any file inside it is opened, because the isolated
            // streams below expect it to exist.
            if (store.GetDirectoryNames(this.m_Configuration.DLoc).Length == 0)
            {
                store.CreateDirectory(this.m_Configuration.DLoc);
            }

            using (Stream stream = new IsolatedStorageFileStream(this.m_Configuration.DLoc + Initializer.PublishListener(3382), FileMode.Create, store))
            {
                WriteStateAndWidths(stream);
            }

            using (Stream stream = new IsolatedStorageFileStream(this.m_Configuration.DLoc + Initializer.PublishListener(3496), FileMode.Create, store))
            {
                WriteAllOrders(stream);
            }

            using (Stream stream = new IsolatedStorageFileStream(this.m_Configuration.DLoc + Initializer.PublishListener(3438), FileMode.Create, store))
            {
                WriteVehicles(stream);
            }
        }

        /// <summary>
        /// Writes the order collection to the stream.
        /// </summary>
        /// <param name="fs">The stream.</param>
        private void WriteVehicles(Stream fs)
        {
            // The lock keeps the collection from changing while it is written out.
            lock (this.m_VehicleList.SyncRoot)
            {
                this.m_VehicleList.SaveToStream(fs);
            }
        }

        /// <summary>
        /// Determines whether the order at the given index may be selected.
        /// </summary>
        /// <param name="index">The index of the order.</param>
        /// <returns>
        /// true if the order may be selected, false if not.
        /// </returns>
        private bool CanSelect(int index)
        {
            object syncRoot = this._OrderList.SyncRoot;
            IAwnSend send;

            lock (syncRoot)
            {
                // Only the read of the item is done under the lock, and the checks that follow
                // work on that item.
                send = this._OrderList[index];
            }

            if (this._ShowAllOrders && !MatchesRule(send))
            {
                return false;
            }

            AwnOrder order = send.Data as AwnOrder;

            // Only Created, ReadyForPickup and Accepted orders may be selected, plus
            // AwaitingPickup when multiple orders are in use. A send whose data is not an AwnOrder
            // passes this check.
            if (order != null
                && order.OrderState != AwnOrderState.Created
                && order.OrderState != AwnOrderState.ReadyForPickup
                && order.OrderState != AwnOrderState.Accepted
                && !(this.UseMultipleOrders && order.OrderState == AwnOrderState.AwaitingPickup))
            {
                // Setting the index to -1 marks the order as not selectable; the method then
                // returns false at the end.
                index = -1;
            }

            int selectedIndex = this.SelectedOrderIndex;

            if (index > -1 && selectedIndex > -1)
            {
                IAwnSend selected;

                lock (syncRoot)
                {
                    selected = this._OrderList[selectedIndex];
                }

                AwnOrder selectedOrder = selected.Data as AwnOrder;

                // A selected order that is not AwaitingPickup does not block a new selection, so
                // it is treated here as no selection.
                if (selectedOrder != null && selectedOrder.OrderState != AwnOrderState.AwaitingPickup)
                {
                    selectedIndex = -1;
                }
            }

            // With single-order use, a selected order that is still held makes every other order
            // unselectable.
            if (selectedIndex != -1 && !this.UseMultipleOrders)
            {
                return false;
            }

            return index > -1;
        }

        /// <summary>
        /// Resets the state and restarts the timer.
        /// </summary>
        private void StartQueryTimer()
        {
            this.m_AbortRequested = false;
            this.m_QueryRunning = true;
            // The timer is restarted with a period of -1, so it fires once after Timeout and does
            // not repeat.
            this.queryTimer.Change(this.Timeout, System.Threading.Timeout.Infinite);
            this._QueryCount = 0;
        }

        #endregion Methods - Instance - Private
    }
}
