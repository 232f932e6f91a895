/*
 * Orders message objects for a sort that takes an IComparer, choosing one comparison rule from a
 * sort key fixed at construction and a direction flag that can be changed later. Compare casts
 * both arguments to IAwnSend and hands them to one private method for each key. Each method works
 * out an ascending result and negates it when SortUp is true. Several methods break ties by
 * calling another comparison method, which applies the direction itself, so every level of a
 * multi-field order runs the same way. Rules that read order data treat entries whose Data is not
 * an AwnOrder as equal on that field.
 */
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
    public class AwnComparer : IComparer
    {
        /// <summary>
        /// Set once in the constructor, this is the only value Compare uses to pick a rule.
        /// </summary>
        private readonly AwnCollectionSortKey _sortKey;
        /// <summary>
        /// False unless set, which gives ascending order; true reverses every rule. Changing it
        /// while a sort is running would make earlier and later comparisons disagree.
        /// </summary>
        private bool _sortUp;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AwnComparer(AwnCollectionSortKey key)
        {
            _sortKey = key;
        }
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
            // A direct cast, so an argument that is not an IAwnSend throws InvalidCastException. A
            // null passes the cast but fails later, since every rule reads members of both
            // arguments.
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
            // Any key value without a case above, including a value outside the named ones, sorts
            // by reference.
            return CompareByReference(x1, y1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByDate(IAwnSend x, IAwnSend y)
        {
            // If x's time is earlier than y's this is negative; with SortUp true the sign flips,
            // so the later entry sorts first.
            int compareResult = x.Header.Time.Time.CompareTo(y.Header.Time.Time);
            if (SortUp)
            {
                return -compareResult;
            }
            return compareResult;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByOrderDescription(IAwnSend x, IAwnSend y)
        {
            AwnOrder xOrder = x.Data as AwnOrder;
            AwnOrder yOrder = y.Data as AwnOrder;
            int compareResult = 0;
            // When either side's Data is not an AwnOrder the result stays 0, so that pair counts
            // as equal on this key.
            if (xOrder != null && yOrder != null)
            {
                compareResult = string.Compare(xOrder.OrderText, yOrder.OrderText, StringComparison.Ordinal);
            }
            if (SortUp)
            {
                return -compareResult;
            }
            return compareResult;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByDId(IAwnSend x, IAwnSend y)
        {
            // Ordinal comparison by character code, so case and culture play no part; a null DId
            // sorts before any non-null one.
            int compareResult = string.Compare(x.Header.DId, y.Header.DId, StringComparison.Ordinal);
            if (!SortUp)
            {
                return compareResult;
            }
            return -compareResult;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByOrder(IAwnSend x, IAwnSend y)
        {
            int compareResult = string.Compare(x.Reference.Order, y.Reference.Order, StringComparison.Ordinal);
            // Entries with the same order string fall back to their position number.
            if (compareResult == 0)
            {
                compareResult = x.Pos.CompareTo(y.Pos);
            }
            if (SortUp)
            {
                return -compareResult;
            }
            return compareResult;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByLicensePlate(IAwnSend x, IAwnSend y)
        {
            int compareResult = string.Compare(x.Reference.LicensePlate, y.Reference.LicensePlate, StringComparison.Ordinal);
            if (compareResult == 0)
            {
                // A tie goes to CompareByOrder, which applies SortUp itself, so its result is
                // returned directly to avoid flipping the sign twice.
                return CompareByOrder(x, y);
            }
            if (SortUp)
            {
                return -compareResult;
            }
            return compareResult;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByPosition(IAwnSend x, IAwnSend y)
        {
            // This is the reverse of CompareByOrder's field order: position first, with the order
            // string only as a tiebreaker.
            int compareResult = x.Pos.CompareTo(y.Pos);
            if (compareResult == 0)
            {
                compareResult = string.Compare(x.Reference.Order, y.Reference.Order, StringComparison.Ordinal);
            }
            if (SortUp)
            {
                return -compareResult;
            }
            return compareResult;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByReference(IAwnSend x, IAwnSend y)
        {
            int compareResult = string.Compare(x.Reference.Reference, y.Reference.Reference, StringComparison.Ordinal);
            if (!SortUp)
            {
                return compareResult;
            }
            return -compareResult;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByReferenceAndDate(IAwnSend x, IAwnSend y)
        {
            int compareResult = string.Compare(x.Reference.Reference, y.Reference.Reference, StringComparison.Ordinal);
            // Only the reference step is negated here; the date and DId tiebreakers each apply
            // SortUp themselves.
            if (compareResult != 0)
            {
                if (SortUp)
                {
                    return -compareResult;
                }
                return compareResult;
            }
            // Example: with equal references and equal times, the pair falls through to DId, so
            // with SortUp true the larger DId comes first.
            compareResult = CompareByDate(x, y);
            if (compareResult != 0)
            {
                return compareResult;
            }
            return CompareByDId(x, y);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByResult(IAwnSend x, IAwnSend y)
        {
            AwnOrder xOrder = x.Data as AwnOrder;
            AwnOrder yOrder = y.Data as AwnOrder;
            int compareResult = 0;
            // Result codes are compared only when both sides carry an AwnOrder; otherwise the pair
            // counts as equal.
            if (xOrder != null && yOrder != null)
            {
                compareResult = xOrder.ResultCode.CompareTo(yOrder.ResultCode);
            }
            if (SortUp)
            {
                return -compareResult;
            }
            return compareResult;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByResultText(IAwnSend x, IAwnSend y)
        {
            // This reads the send's own Result text rather than its order data, so it still orders
            // entries whose Data is not an AwnOrder.
            int compareResult = string.Compare(x.Result, y.Result, StringComparison.Ordinal);
            if (!SortUp)
            {
                return compareResult;
            }
            return -compareResult;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByPlannedStartDate(IAwnSend x, IAwnSend y)
        {
            AwnOrder xOrder = x.Data as AwnOrder;
            AwnOrder yOrder = y.Data as AwnOrder;
            int compareResult = 0;
            // As with the order description, entries that are not orders compare equal on the
            // planned start.
            if (xOrder != null && yOrder != null)
            {
                compareResult = xOrder.OrderPlannedStart.Time.CompareTo(yOrder.OrderPlannedStart.Time);
            }
            if (SortUp)
            {
                return -compareResult;
            }
            return compareResult;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CompareByState(IAwnSend x, IAwnSend y)
        {
            AwnOrder xOrder = x.Data as AwnOrder;
            AwnOrder yOrder = y.Data as AwnOrder;
            int compareResult = 0;
            if (xOrder != null && yOrder != null)
            {
                compareResult = xOrder.OrderState.CompareTo(yOrder.OrderState);
            }
            // Equal states, and pairs where either Data is not an AwnOrder, are ordered by order
            // string and position instead of counting as equal.
            if (compareResult == 0)
            {
                return CompareByOrder(x, y);
            }
            if (SortUp)
            {
                return -compareResult;
            }
            return compareResult;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static AwnComparer()
        {
        }

        /// <summary>
        /// Returns true and has no other effect.
        /// </summary>
        internal static bool AddVisitor()
        {
            return true;
        }

        /// <summary>
        /// Returns false and has no other effect.
        /// </summary>
        internal static bool CallVisitor()
        {
            return false;
        }
    }
}
