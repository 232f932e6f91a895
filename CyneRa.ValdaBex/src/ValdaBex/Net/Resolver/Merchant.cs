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
        private readonly AwnOrdersCollection _Tests;
        private readonly AwnOrderManagement m_Definition;
        private readonly AwnSendCollection utils;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static Merchant()
        {
        }

        internal static bool CreateSingleton()
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnSendCollection CustomizeIndexer()
        {
            return utils;
        }

        /// <summary>
        /// Fills the send collection according to the filter: position -5 means every position and
        /// -4 means only the latest send of each order. Without a match the collection stays empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetIndexer(int position, string order)
        {
            // The send collection's lock is taken before the orders lock inside each helper. Keep
            // this order everywhere, or two threads could each hold one lock and wait forever for
            // the other.
            lock (((AwnBaseCollection)CustomizeIndexer()).SyncRoot)
            {
                // Clearing first makes the collection hold only this call's pick, with nothing
                // left over from an earlier filter.
                CustomizeIndexer().Clear();
                // With -5 the order string alone decides. It is either the token for all orders,
                // or one order number whose unfinished items are all taken.
                if (position == -5)
                {
                    if (order == CandidateAccount.ConnectInitializer(7988))
                        OrderIndexer();
                    else
                        ResetIndexer(order);
                }
                else if (order == CandidateAccount.ConnectInitializer(7988))
                {
                    VerifyIndexer(position);
                }
                else
                {
                    ListIndexer(order, position);
                }
            }
        }

        /// <summary>
        /// Picks vehicles rather than order items. If either argument is the matching all-token,
        /// every vehicle is taken and the other argument is ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitIndexer(string licensePlate, string order)
        {
            lock (((AwnBaseCollection)CustomizeIndexer()).SyncRoot)
            {
                CustomizeIndexer().Clear();
                // Order and plate are compared against different tokens, so each argument has its
                // own all-value.
                if (order == CandidateAccount.ConnectInitializer(7988) ||
                    licensePlate == CandidateAccount.ConnectInitializer(10728))
                    ChangeIndexer();
                else
                    ConcatIndexer(order, licensePlate);
            }
        }

        internal static bool LoginSingleton()
        {
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnableIndexer(string message, ValdaBexDebugLevel level)
        {
            m_Definition.WriteLogLine(
                CandidateAccount.ConnectInitializer(10762) + message, level);
        }

        /// <summary>
        /// Adds the vehicle of every order that has one, whatever the order's state.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ChangeIndexer()
        {
            lock (_Tests.SyncRoot)
            {
                foreach (AwnOrderItemsCollection item in _Tests)
                {
                    // Orders without a vehicle are skipped before Vehicle is read.
                    if (!item.HasVehicle) continue;

                    IAwnSend vehicle = item.Vehicle;
                    EnableIndexer(CandidateAccount.ConnectInitializer(10794) +
                                  vehicle.Reference.LicensePlate +
                                  CandidateAccount.ConnectInitializer(5770) + item.Order,
                        ValdaBexDebugLevel.ErrorsAndMessages);
                    CustomizeIndexer().Add(vehicle);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConcatIndexer(string order, string licensePlate)
        {
            lock (_Tests.SyncRoot)
            {
                foreach (AwnOrderItemsCollection item in _Tests)
                {
                    if (!item.HasVehicle) continue;

                    IAwnSend vehicle = item.Vehicle;
                    // The item is skipped only when both the order and the plate differ.
                    if (item.Order != order && !(vehicle.Reference.LicensePlate == licensePlate)) continue;
                    EnableIndexer(
                        CandidateAccount.ConnectInitializer(10794) + licensePlate +
                        CandidateAccount.ConnectInitializer(5770) + item.Order,
                        ValdaBexDebugLevel.ErrorsAndMessages);
                    CustomizeIndexer().Add(vehicle);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OrderIndexer()
        {
            lock (_Tests.SyncRoot)
            {
                foreach (AwnOrderItemsCollection collection in _Tests)
                {
                    foreach (IAwnSend awn in collection)
                    {
                        IAwnOrder order = awn.Data as IAwnOrder;
                        // Sends that carry no order data are skipped, as are finished ones.
                        if (order == null || order.OrderState == AwnOrderState.Done) continue;
                        EnableIndexer(
                            CandidateAccount.ConnectInitializer(10838) + collection.Order +
                            CandidateAccount.ConnectInitializer(298) + awn.Pos,
                            ValdaBexDebugLevel.ErrorsAndMessages);
                        CustomizeIndexer().Add(awn);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void VerifyIndexer(int position)
        {
            lock (_Tests.SyncRoot)
            {
                foreach (AwnOrderItemsCollection item in _Tests)
                {
                    // -4 looks only at MostCurrentSend, so at most one send per order is added.
                    if (position == -4)
                    {
                        // A latest send whose data is not an order adds nothing, even if older
                        // sends of that order are still open.
                        IAwnOrder aWN = item.MostCurrentSend.Data as IAwnOrder;
                        if (aWN != null && aWN.OrderState != AwnOrderState.Done)
                        {
                            EnableIndexer(
                                CandidateAccount.ConnectInitializer(10838) +
                                item.Order + CandidateAccount.ConnectInitializer(298) +
                                item.MostCurrentSend.Pos,
                                ValdaBexDebugLevel.ErrorsAndMessages);
                            CustomizeIndexer().Add(item.MostCurrentSend);
                        }
                    }
                    else
                        foreach (IAwnSend item2 in item)
                        {
                            IAwnOrder anOrder = item2.Data as IAwnOrder;
                            if (anOrder == null) continue;
                            // A -5 position lets every position through. Any other value must
                            // equal Pos exactly, so a position that no item has adds nothing.
                            if (position != -5 && position != item2.Pos) continue;
                            if (anOrder.OrderState == AwnOrderState.Done) continue;
                            EnableIndexer(
                                CandidateAccount.ConnectInitializer(10838) +
                                item.Order + CandidateAccount.ConnectInitializer(298) +
                                item2.Pos,
                                ValdaBexDebugLevel.ErrorsAndMessages);
                            CustomizeIndexer().Add(item2);
                        }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetIndexer(string order)
        {
            lock (_Tests.SyncRoot)
            {
                foreach (AwnOrderItemsCollection item in _Tests)
                {
                    if (order == item.Order)
                    {
                        foreach (IAwnSend item2 in item)
                        {
                            IAwnOrder anOrder = item2.Data as IAwnOrder;
                            if (anOrder == null) continue;
                            if (anOrder.OrderState == AwnOrderState.Done) continue;
                            EnableIndexer(
                                CandidateAccount.ConnectInitializer(10838) +
                                item.Order +
                                CandidateAccount.ConnectInitializer(298) +
                                item2.Pos,
                                ValdaBexDebugLevel.ErrorsAndMessages);
                            CustomizeIndexer().Add(item2);
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ListIndexer(string order, int position)
        {
            lock (_Tests.SyncRoot)
            {
                foreach (AwnOrderItemsCollection collection in _Tests)
                {
                    if (order == collection.Order)
                    {
                        foreach (IAwnSend awn in collection)
                        {
                            IAwnOrder anOrder = awn.Data as IAwnOrder;
                            if (anOrder == null || position != awn.Pos)
                                continue;
                            if (anOrder.OrderState == AwnOrderState.Done)
                                continue;
                            EnableIndexer(
                                CandidateAccount.ConnectInitializer(10838) + collection.Order +
                                CandidateAccount.ConnectInitializer(298) +
                                awn.Pos,
                                ValdaBexDebugLevel.ErrorsAndMessages);
                            CustomizeIndexer().Add(awn);
                        }
                    }
                }
            }
        }
    }
}
