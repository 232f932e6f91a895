/*
 * Fills a shared send collection with a filtered view of the order items held in m_Orders.
 * SelectOpenSends and SelectVehicles lock the send collection, clear it, and pick one private Add
 * method based on their arguments. Each Add method then locks the orders collection and walks its
 * order item collections. It logs every match through m_OrderManagement and appends it to the
 * sends. Open sends are those whose Data is an IAwnOrder not in the Done state, and vehicles come
 * from order items reporting HasVehicle. Every shown path takes the send lock first and the orders
 * lock inside it.
 */
using CyneRa.AwnCollection;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using CyneRa.ValdaBex;
using CyneRa.Shared;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ValdaBex.Net.Resolver
{
    class Merchant
    {
        internal const string _Prototype = "**********";
        internal const string expression = "          ";
        private const string _Tag = "***************";
        /// <summary>
        /// Source of the order item collections; its SyncRoot is held for the whole of each scan.
        /// </summary>
        private readonly AwnOrdersCollection m_Orders;
        /// <summary>
        /// Receives every line written through Log.
        /// </summary>
        private readonly AwnOrderManagement m_OrderManagement;
        /// <summary>
        /// Result collection; each Select call clears and refills it, so readers see only the
        /// latest selection.
        /// </summary>
        private readonly AwnSendCollection m_Sends;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static Merchant()
        {
        }

        /// <summary>
        /// Returns a constant true with no other effect.
        /// </summary>
        internal static bool CreateSingleton()
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnSendCollection GetSends()
        {
            // Both Select methods and every Add method reach the result collection through this
            // accessor.
            return m_Sends;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectOpenSends(int position, string order)
        {
            // Holding the send collection's root across the clear and the refill keeps other
            // holders of that root from seeing a half-built selection. The Add methods nest the
            // orders lock inside this one.
            lock (((AwnBaseCollection)GetSends()).SyncRoot)
            {
                GetSends().Clear();
                // Position -5 with order equal to the ConnectInitializer(7988) string calls
                // AddOpenSends, and -5 with any other order calls AddOpenSendsOfOrder. Any other
                // position with that string calls AddOpenSendsAtPos, and otherwise
                // AddOpenSendsOfOrderAtPos runs. For example, position 3 and order "A" keeps the
                // open sends of order A whose Pos is 3.
                if (position == -5)
                {
                    if (order == CandidateAccount.ConnectInitializer(7988))
                        AddOpenSends();
                    else
                        AddOpenSendsOfOrder(order);
                }
                else if (order == CandidateAccount.ConnectInitializer(7988))
                {
                    AddOpenSendsAtPos(position);
                }
                else
                {
                    AddOpenSendsOfOrderAtPos(order, position);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectVehicles(string licensePlate, string order)
        {
            lock (((AwnBaseCollection)GetSends()).SyncRoot)
            {
                GetSends().Clear();
                // If the order equals the ConnectInitializer(7988) string or the plate equals the
                // ConnectInitializer(10728) string, every vehicle is listed. Otherwise only
                // vehicles matching the order or the plate are kept.
                if (order == CandidateAccount.ConnectInitializer(7988) ||
                    licensePlate == CandidateAccount.ConnectInitializer(10728))
                    AddVehicles();
                else
                    AddMatchingVehicles(order, licensePlate);
            }
        }

        /// <summary>
        /// Returns a constant false with no other effect.
        /// </summary>
        internal static bool LoginSingleton()
        {
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Log(string message, ValdaBexDebugLevel level)
        {
            // Prefixes each message with the ConnectInitializer(10762) string before passing it
            // and its level to the order management log.
            m_OrderManagement.WriteLogLine(
                CandidateAccount.ConnectInitializer(10762) + message, level);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddVehicles()
        {
            lock (m_Orders.SyncRoot)
            {
                foreach (AwnOrderItemsCollection item in m_Orders)
                {
                    // Order items without a vehicle are skipped, so Vehicle is read only when
                    // HasVehicle is true.
                    if (!item.HasVehicle) continue;

                    IAwnSend vehicle = item.Vehicle;
                    Log(CandidateAccount.ConnectInitializer(10794) +
                                  vehicle.Reference.LicensePlate +
                                  CandidateAccount.ConnectInitializer(5770) + item.Order,
                        ValdaBexDebugLevel.ErrorsAndMessages);
                    GetSends().Add(vehicle);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddMatchingVehicles(string order, string licensePlate)
        {
            lock (m_Orders.SyncRoot)
            {
                foreach (AwnOrderItemsCollection item in m_Orders)
                {
                    if (!item.HasVehicle) continue;

                    IAwnSend vehicle = item.Vehicle;
                    // A vehicle is kept when either its order or its plate matches; both are not
                    // required. With order "A" and plate "X", every vehicle of order A is kept,
                    // plus any other vehicle carrying plate X.
                    if (item.Order != order && !(vehicle.Reference.LicensePlate == licensePlate)) continue;
                    Log(
                        CandidateAccount.ConnectInitializer(10794) + licensePlate +
                        CandidateAccount.ConnectInitializer(5770) + item.Order,
                        ValdaBexDebugLevel.ErrorsAndMessages);
                    GetSends().Add(vehicle);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddOpenSends()
        {
            lock (m_Orders.SyncRoot)
            {
                foreach (AwnOrderItemsCollection collection in m_Orders)
                {
                    foreach (IAwnSend awn in collection)
                    {
                        // Sends whose Data is not an IAwnOrder, and orders already Done, are left
                        // out; every other send of every order item is added.
                        IAwnOrder order = awn.Data as IAwnOrder;
                        if (order == null || order.OrderState == AwnOrderState.Done) continue;
                        Log(
                            CandidateAccount.ConnectInitializer(10838) + collection.Order +
                            CandidateAccount.ConnectInitializer(298) + awn.Pos,
                            ValdaBexDebugLevel.ErrorsAndMessages);
                        GetSends().Add(awn);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddOpenSendsAtPos(int position)
        {
            lock (m_Orders.SyncRoot)
            {
                foreach (AwnOrderItemsCollection item in m_Orders)
                {
                    // Position -4 looks only at each order item's MostCurrentSend and adds it when
                    // its order is not Done. Any other position scans every send of the item.
                    if (position == -4)
                    {
                        IAwnOrder aWN = item.MostCurrentSend.Data as IAwnOrder;
                        if (aWN != null && aWN.OrderState != AwnOrderState.Done)
                        {
                            Log(
                                CandidateAccount.ConnectInitializer(10838) +
                                item.Order + CandidateAccount.ConnectInitializer(298) +
                                item.MostCurrentSend.Pos,
                                ValdaBexDebugLevel.ErrorsAndMessages);
                            GetSends().Add(item.MostCurrentSend);
                        }
                    }
                    else
                        foreach (IAwnSend orderSend in item)
                        {
                            IAwnOrder anOrder = orderSend.Data as IAwnOrder;
                            if (anOrder == null) continue;
                            // Only sends whose Pos equals position pass, except that -5 lets every
                            // position through.
                            if (position != -5 && position != orderSend.Pos) continue;
                            if (anOrder.OrderState == AwnOrderState.Done) continue;
                            Log(
                                CandidateAccount.ConnectInitializer(10838) +
                                item.Order + CandidateAccount.ConnectInitializer(298) +
                                orderSend.Pos,
                                ValdaBexDebugLevel.ErrorsAndMessages);
                            GetSends().Add(orderSend);
                        }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddOpenSendsOfOrder(string order)
        {
            lock (m_Orders.SyncRoot)
            {
                foreach (AwnOrderItemsCollection item in m_Orders)
                {
                    // Orders are matched by string equality, so every order item collection whose
                    // Order equals the argument contributes its open sends.
                    if (order == item.Order)
                    {
                        foreach (IAwnSend orderSend in item)
                        {
                            IAwnOrder anOrder = orderSend.Data as IAwnOrder;
                            if (anOrder == null) continue;
                            if (anOrder.OrderState == AwnOrderState.Done) continue;
                            Log(
                                CandidateAccount.ConnectInitializer(10838) +
                                item.Order +
                                CandidateAccount.ConnectInitializer(298) +
                                orderSend.Pos,
                                ValdaBexDebugLevel.ErrorsAndMessages);
                            GetSends().Add(orderSend);
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddOpenSendsOfOrderAtPos(string order, int position)
        {
            lock (m_Orders.SyncRoot)
            {
                foreach (AwnOrderItemsCollection collection in m_Orders)
                {
                    if (order == collection.Order)
                    {
                        foreach (IAwnSend awn in collection)
                        {
                            IAwnOrder anOrder = awn.Data as IAwnOrder;
                            // Both the order and the exact Pos must match. Position has no special
                            // values here, so -4 matches only a send whose Pos is -4.
                            if (anOrder == null || position != awn.Pos)
                                continue;
                            if (anOrder.OrderState == AwnOrderState.Done)
                                continue;
                            Log(
                                CandidateAccount.ConnectInitializer(10838) + collection.Order +
                                CandidateAccount.ConnectInitializer(298) +
                                awn.Pos,
                                ValdaBexDebugLevel.ErrorsAndMessages);
                            GetSends().Add(awn);
                        }
                    }
                }
            }
        }
    }
}
