/*
 * Rebuilds a shared result list of sends, picked from the orders collection by order, position or
 * license plate. SelectOpenSends and SelectVehicles each lock the result list, clear it, and
 * choose one private Add method by comparing their arguments with values from
 * ProcessInitializerCandidate.ResolveFactory and, for open sends, with pos. That Add method then
 * locks the orders collection, walks every order's items, and appends each match, logging it
 * through the order management. Locks are taken in one order, result list first and orders second.
 * GetSends hands out the same list object each time, so every selection replaces what earlier
 * callers see.
 */
using CyneRa.AwnCollection;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using CyneRa.ValdaBex;
using CyneRa.Candidates;
using System;

namespace CyneRa.Listeners
{

    internal class OrderQueryFilter
    {
        internal const string _Pool = "**********";
        internal const string m_Exporter = "          ";
        private const string m_Importer = "***************";
        /// <summary>
        /// Orders to search. Each element is an AwnOrderItemsCollection holding one order's sends,
        /// and the whole collection is guarded by its own SyncRoot.
        /// </summary>
        private readonly AwnOrdersCollection m_Orders;
        /// <summary>
        /// Used here only to write log lines through Log.
        /// </summary>
        private readonly AwnOrderManagement m_OrderManagement;
        /// <summary>
        /// Result list, created once in the constructor and refilled by each Select call. It is
        /// never replaced, so references obtained from GetSends stay valid.
        /// </summary>
        private readonly AwnSendCollection m_Sends;

        internal OrderQueryFilter(AwnOrderManagement orderManagement, AwnOrdersCollection orders)
        {
            m_OrderManagement = orderManagement;
            m_Orders = orders;
            m_Sends = new AwnSendCollection();
        }

        public AwnSendCollection GetSends()
        {
            return m_Sends;
        }

        /// <summary>
        /// A pos of -5 drops the position filter, and an order equal to ResolveFactory(7922) drops
        /// the order filter, which gives four cases. For example, pos 3 with any other order calls
        /// AddOpenSendsOfOrderAtPos and keeps only the open sends of that order at position 3.
        /// </summary>
        public void SelectOpenSends(
          int pos,
          string order)
        {
            lock (GetSends().SyncRoot)
            {
                // Clearing and refilling happen under the same lock, so a reader that also locks
                // SyncRoot sees either the old list or the finished new one, never a mix.
                GetSends().Clear();
                if (pos == -5)
                {
                    if (order == ProcessInitializerCandidate.ResolveFactory(7922))
                        AddOpenSends();
                    else
                        AddOpenSendsOfOrder(order);
                }
                else
                {
                    if (order == ProcessInitializerCandidate.ResolveFactory(7922))
                        AddOpenSendsAtPos(pos);
                    else
                        AddOpenSendsOfOrderAtPos(order, pos);
                }
            }
        }

        /// <summary>
        /// If either argument equals its ResolveFactory value, every vehicle is selected. Otherwise
        /// a vehicle is added when its order or its plate matches, so one matching argument is
        /// enough.
        /// </summary>
        public void SelectVehicles(string licensePlate, string order)
        {
            lock (GetSends().SyncRoot)
            {
                GetSends().Clear();
                if (order == ProcessInitializerCandidate.ResolveFactory(7922) || licensePlate == ProcessInitializerCandidate.ResolveFactory(10564))
                    AddVehicles();
                else
                    AddMatchingVehicles(order, licensePlate);
            }
        }

        /// <summary>
        /// Every log line gets the same resolved prefix in front of the message.
        /// </summary>
        private void Log(string message, ValdaBexDebugLevel level)
        {
            m_OrderManagement.WriteLogLine(ProcessInitializerCandidate.ResolveFactory(10598) + message, level);
        }

        private void AddVehicles()
        {
            lock (m_Orders.SyncRoot)
            {
                foreach (AwnOrderItemsCollection items in m_Orders)
                {
                    // Orders without a vehicle contribute nothing to vehicle queries.
                    if (!items.HasVehicle)
                        continue;
                    IAwnSend vehicle = items.Vehicle;
                    // A vehicle whose order has no items is logged but left out of the result.
                    if (items.Count <= 0)
                    {
                        Log(ProcessInitializerCandidate.ResolveFactory(10630) + vehicle.Reference.LicensePlate + ProcessInitializerCandidate.ResolveFactory(10674) + items.Order + ProcessInitializerCandidate.ResolveFactory(10700), ValdaBexDebugLevel.ErrorsAndMessages);
                        continue;
                    }
                    Log(ProcessInitializerCandidate.ResolveFactory(10630) + vehicle.Reference.LicensePlate + ProcessInitializerCandidate.ResolveFactory(5752) + items.Order, ValdaBexDebugLevel.ErrorsAndMessages);
                    GetSends().Add(vehicle);
                }
            }
        }

        private void AddMatchingVehicles(string order, string licensePlate)
        {
            lock (m_Orders.SyncRoot)
            {
                foreach (AwnOrderItemsCollection items in m_Orders)
                {
                    if (!items.HasVehicle)
                        continue;
                    IAwnSend vehicle = items.Vehicle;
                    // Either condition suffices. With both arguments given, the vehicle of the
                    // order and any vehicle with the plate are all added.
                    if (items.Order == order || vehicle.Reference.LicensePlate == licensePlate)
                    {
                        Log(ProcessInitializerCandidate.ResolveFactory(10630) + licensePlate + ProcessInitializerCandidate.ResolveFactory(5752) + items.Order, ValdaBexDebugLevel.ErrorsAndMessages);
                        GetSends().Add(vehicle);
                    }
                }
            }
        }

        /// <summary>
        /// Selects across all orders. A send counts as open when its Data is an IAwnOrder not in
        /// the Completed state; sends carrying other data are skipped.
        /// </summary>
        private void AddOpenSends()
        {
            lock (m_Orders.SyncRoot)
            {
                foreach (AwnOrderItemsCollection items in m_Orders)
                {
                    foreach (IAwnSend send in items)
                    {
                        IAwnOrder awnOrder = send.Data as IAwnOrder;
                        if (awnOrder == null || awnOrder.OrderState == AwnOrderState.Completed)
                            continue;
                        Log(ProcessInitializerCandidate.ResolveFactory(10740) + items.Order + ProcessInitializerCandidate.ResolveFactory(298) + send.Pos.ToString(), ValdaBexDebugLevel.ErrorsAndMessages);
                        GetSends().Add(send);
                    }
                }
            }
        }

        private void AddOpenSendsAtPos(int pos)
        {
            lock (m_Orders.SyncRoot)
            {
                foreach (AwnOrderItemsCollection items in m_Orders)
                {
                    // A pos of -4 takes only each order's MostCurrentSend, at most one per order,
                    // and only if it is open. For example, three orders whose latest sends are
                    // open, completed and open yield two sends.
                    if (pos == -4)
                    {
                        IAwnOrder currentOrder = items.MostCurrentSend.Data as IAwnOrder;
                        if (currentOrder != null && currentOrder.OrderState != AwnOrderState.Completed)
                        {
                            Log(ProcessInitializerCandidate.ResolveFactory(10740) + items.Order + ProcessInitializerCandidate.ResolveFactory(298) + items.MostCurrentSend.Pos.ToString(), ValdaBexDebugLevel.ErrorsAndMessages);
                            GetSends().Add(items.MostCurrentSend);
                        }
                    }
                    else
                    {
                        foreach (IAwnSend send in items)
                        {
                            IAwnOrder awnOrder = send.Data as IAwnOrder;
                            if (awnOrder == null)
                                continue;
                            // From SelectOpenSends this method is never reached with -5, so in
                            // practice a send must sit exactly at pos.
                            if (pos != -5 && pos != send.Pos)
                                continue;
                            if (awnOrder.OrderState == AwnOrderState.Completed)
                                continue;
                            Log(ProcessInitializerCandidate.ResolveFactory(10740) + items.Order + ProcessInitializerCandidate.ResolveFactory(298) + send.Pos.ToString(), ValdaBexDebugLevel.ErrorsAndMessages);
                            GetSends().Add(send);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like AddOpenSends but only for items whose Order equals the argument. An order
        /// that is not present leaves the result empty.
        /// </summary>
        private void AddOpenSendsOfOrder(string order)
        {
            lock (m_Orders.SyncRoot)
            {
                foreach (AwnOrderItemsCollection items in m_Orders)
                {
                    if (order != items.Order)
                        continue;
                    foreach (IAwnSend send in items)
                    {
                        IAwnOrder awnOrder = send.Data as IAwnOrder;
                        if (awnOrder == null || awnOrder.OrderState == AwnOrderState.Completed)
                            continue;
                        Log(ProcessInitializerCandidate.ResolveFactory(10740) + items.Order + ProcessInitializerCandidate.ResolveFactory(298) + send.Pos.ToString(), ValdaBexDebugLevel.ErrorsAndMessages);
                        GetSends().Add(send);
                    }
                }
            }
        }

        /// <summary>
        /// Here -4 has no special meaning: it matches only sends whose Pos is itself -4.
        /// </summary>
        private void AddOpenSendsOfOrderAtPos(string order, int pos)
        {
            lock (m_Orders.SyncRoot)
            {
                foreach (AwnOrderItemsCollection items in m_Orders)
                {
                    if (order != items.Order)
                        continue;
                    foreach (IAwnSend send in items)
                    {
                        IAwnOrder awnOrder = send.Data as IAwnOrder;
                        if (awnOrder == null || pos != send.Pos)
                            continue;
                        if (awnOrder.OrderState == AwnOrderState.Completed)
                            continue;
                        Log(ProcessInitializerCandidate.ResolveFactory(10740) + items.Order + ProcessInitializerCandidate.ResolveFactory(298) + send.Pos.ToString(), ValdaBexDebugLevel.ErrorsAndMessages);
                        GetSends().Add(send);
                    }
                }
            }
        }

        static OrderQueryFilter()
        {
        }

        /// <summary>
        /// Returns true unconditionally; it reads and changes no state.
        /// </summary>
        internal static bool DefineCode()
        {
            return true;
        }

        /// <summary>
        /// Returns false unconditionally.
        /// </summary>
        internal static bool CollectCode()
        {
            return false;
        }
    }
}
