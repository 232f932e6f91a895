using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using CyneRa.AwnCore;
using CyneRa.Shared;
using IAwnSend = CyneRa.AwnCore.Interfaces.IAwnSend;
namespace CyneRa.AwnCollection
{
    /// <summary>
    /// IComparer for IAwnSend records. The sort key picks the field, and SortUp reverses every
    /// comparison.
    /// </summary>
    public class AwnComparer : IComparer
    {
        private readonly AwnCollectionSortKey _sortKey;
        private bool _sortUp;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnComparer(AwnCollectionSortKey key)
        {
            _sortKey = key;
        }
        /// <summary>
        /// True means descending: every comparison is negated. For example, Pos 3 against 5 gives
        /// -1 ascending but 1 with SortUp, so 5 comes first.
        /// </summary>
        public bool SortUp
        {
        [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _sortUp;
            }
        [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _sortUp = value;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Compare(object x, object y)
        {
            // Throws InvalidCastException if the list holds anything other than IAwnSend. A null
            // entry passes the cast but fails on the first member access.
            IAwnSend x1 = (IAwnSend) x;
            IAwnSend y1 = (IAwnSend) y;
            switch (_sortKey)
            {
                case AwnCollectionSortKey.ByDId:
                    return CompareByDId(x1, y1);
                case AwnCollectionSortKey.ByReference:
                    return CompareByReference(x1, y1);
                case AwnCollectionSortKey.ByReferenceAndDate:
                    return CompareByReferenceAndDate(x1, y1);
                case AwnCollectionSortKey.ByDate:
                    return CompareByDate(x1, y1);
                case AwnCollectionSortKey.ByPosition:
                    return CompareByPosition(x1, y1);
                case AwnCollectionSortKey.ByState:
                    return CompareByState(x1, y1);
                case AwnCollectionSortKey.ByLicensePlate:
                    return CompareByLicensePlate(x1, y1);
                case AwnCollectionSortKey.ByOrder:
                    return CompareByOrder(x1, y1);
                case AwnCollectionSortKey.ByOrderDescription:
                    return CompareByOrderDescription(x1, y1);
                case AwnCollectionSortKey.ByPlannedStartDate:
                    return CompareByPlannedStartDate(x1, y1);
                case AwnCollectionSortKey.ByResult:
                    return CompareByResult(x1, y1);
                case AwnCollectionSortKey.ByResultText:
                    return CompareByResultText(x1, y1);
            }
            // Any key not listed above sorts by reference.
            return CompareByReference(x1, y1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByDate(IAwnSend m, IAwnSend n)
        {
            int r = m.Header.Time.Time.CompareTo(n.Header.Time.Time);
            if (SortUp)
            {
                return -r;
            }
            return r;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByOrderDescription(IAwnSend m, IAwnSend n)
        {
            AwnOrder mOrder = m.Data as AwnOrder;
            AwnOrder nOrder = n.Data as AwnOrder;
            int t = 0;
            // If either record's Data is not an AwnOrder, the pair counts as equal (0) in both
            // directions. Such records stay together but in no defined order.
            if (mOrder != null && nOrder != null)
            {
                // Ordinal comparison uses UTF-16 code values, with no culture or case folding, so
                // "B" sorts before "a".
                t = string.Compare(mOrder.OrderText, nOrder.OrderText, StringComparison.Ordinal);
            }
            if (SortUp)
            {
                return -t;
            }
            return t;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByDId(IAwnSend m, IAwnSend n)
        {
            int num = string.Compare(m.Header.DId, n.Header.DId, StringComparison.Ordinal);
            if (!SortUp)
            {
                return num;
            }
            return -num;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByOrder(IAwnSend m, IAwnSend n)
        {
            // Ties on the order number are broken by position, so lines of one order keep their
            // sequence.
            int nn = string.Compare(m.Reference.Order, n.Reference.Order, StringComparison.Ordinal);
            if (nn == 0)
            {
                nn = m.Pos.CompareTo(n.Pos);
            }
            if (SortUp)
            {
                return -nn;
            }
            return nn;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByLicensePlate(IAwnSend m, IAwnSend n)
        {
            int o = string.Compare(m.Reference.LicensePlate, n.Reference.LicensePlate, StringComparison.Ordinal);
            if (o == 0)
            {
                // Equal plates defer to CompareByOrder, which already applies SortUp. Do not
                // negate its result here.
                return CompareByOrder(m, n);
            }
            if (SortUp)
            {
                return -o;
            }
            return o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByPosition(IAwnSend m, IAwnSend n)
        {
            int nn = m.Pos.CompareTo(n.Pos);
            if (nn == 0)
            {
                // This is the inverse tie-break to CompareByOrder: position first, then order
                // number.
                nn = string.Compare(m.Reference.Order, n.Reference.Order, StringComparison.Ordinal);
            }
            if (SortUp)
            {
                return -nn;
            }
            return nn;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByReference(IAwnSend m, IAwnSend n)
        {
            int num = string.Compare(m.Reference.Reference, n.Reference.Reference, StringComparison.Ordinal);
            if (!SortUp)
            {
                return num;
            }
            return -num;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByReferenceAndDate(IAwnSend m, IAwnSend n)
        {
            int nn = string.Compare(m.Reference.Reference, n.Reference.Reference, StringComparison.Ordinal);
            if (nn != 0)
            {
                if (SortUp)
                {
                    return -nn;
                }
                return nn;
            }
            // CompareByDate and CompareByDId each apply SortUp themselves. Only the reference step
            // above negates locally.
            nn = CompareByDate(m, n);
            if (nn != 0)
            {
                return nn;
            }
            return CompareByDId(m, n);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByResult(IAwnSend m, IAwnSend n)
        {
            AwnOrder mOrder = m.Data as AwnOrder;
            AwnOrder nOrder = n.Data as AwnOrder;
            int num = 0;
            if (mOrder != null && nOrder != null)
            {
                // Uses AwnResult's own CompareTo, so the order follows that type's values, not the
                // result text.
                num = mOrder.ResultCode.CompareTo(nOrder.ResultCode);
            }
            if (SortUp)
            {
                return -num;
            }
            return num;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByResultText(IAwnSend m, IAwnSend n)
        {
            // Sorts by the record's result string, not by the AwnOrder result code used in
            // CompareByResult.
            int num = string.Compare(m.Result, n.Result, StringComparison.Ordinal);
            if (!SortUp)
            {
                return num;
            }
            return -num;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByPlannedStartDate(IAwnSend m, IAwnSend n)
        {
            AwnOrder mOrder = m.Data as AwnOrder;
            AwnOrder nOrder = n.Data as AwnOrder;
            int num = 0;
            if (mOrder != null && nOrder != null)
            {
                num = mOrder.OrderPlannedStart.Time.CompareTo(nOrder.OrderPlannedStart.Time);
            }
            if (SortUp)
            {
                return -num;
            }
            return num;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByState(IAwnSend m, IAwnSend n)
        {
            AwnOrder mOrder = m.Data as AwnOrder;
            AwnOrder nOrder = n.Data as AwnOrder;
            int num = 0;
            if (mOrder != null && nOrder != null)
            {
                num = mOrder.OrderState.CompareTo(nOrder.OrderState);
            }
            // A state tie, including any pair where either record's Data is not an AwnOrder, falls
            // through to CompareByOrder. That method applies SortUp itself, so the direction is
            // flipped once, not twice.
            if (num == 0)
            {
                return CompareByOrder(m, n);
            }
            if (SortUp)
            {
                return -num;
            }
            return num;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static AwnComparer()
        {
        }

        internal static bool AddVisitor()
        {
            return true;
        }

        internal static bool CallVisitor()
        {
            return false;
        }
    }
}
