using System;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;

namespace CyneRa.AwnCollection
{
    /// <summary>
    /// Send object collection containing only the objects
    /// with same refererence type.
    /// </summary>
    public sealed class AwnSameRefCollection : AwnBaseCollection
    {
        /// <summary>
        /// Compares objects
        /// </summary>
        private AwnComparer m_Comparer;
        private Boolean m_AlphanumericRef;
        private AwnCollectionSortKey m_SortKey;
        private Boolean m_UseDateAsKey;
        private CyneRa.AwnCore.AwnReferenceId m_RefId;

        /// <summary>
        /// Reference of objects
        /// in collection. If collection is
        /// empty it's value is AwnReferenceId.None.
        /// </summary>
        public CyneRa.AwnCore.AwnReferenceId RefId
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return m_RefId;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private set
            {
                m_RefId = value;
            }
        }

        /// <summary>
        /// Gets/Sets new sort key and sorts the collection.
        /// Setting the current key again reverses the sort direction.
        /// </summary>
        public AwnCollectionSortKey SortKey
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.m_SortKey;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // Setting the same key again only flips the direction of the existing comparer,
                // while a new key starts a fresh comparer with its default direction.
                if (this.m_SortKey == value)
                {
                    this.m_Comparer.SortUp = !this.m_Comparer.SortUp;
                }
                else
                {
                    this.m_Comparer = new AwnComparer(value);
                    this.m_SortKey = value;
                }
                // The items are resorted with the current comparer so that Find, which uses a
                // binary search, stays valid after the key or direction changes.
                this.InternalSort(this.m_Comparer);
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(CyneRa.Shared.Facade.EnableAuthentication(800)));
            }
        }

        /// <summary>
        /// Sets date as key for this collection.
        /// </summary>
        public System.Boolean UseDateAsKey
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.m_UseDateAsKey;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.m_UseDateAsKey = value;
                // Date is ignored as a key once the collection holds Alphaneric references; the
                // flag is cleared after being set so the stored value always matches the key
                // actually used.
                if (this.RefId == AwnReferenceId.Alphaneric)
                {
                    this.m_UseDateAsKey = false;
                }
                // When the flag changes the comparer, the items are resorted with it, as SortKey
                // does, so that Find's binary search stays valid.
                AwnComparer comparer = this.m_Comparer;
                this.UpdateComparer();
                if (this.m_Comparer != comparer)
                {
                    this.InternalSort(this.m_Comparer);
                }
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(CyneRa.Shared.Facade.EnableAuthentication(818)));
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Add(CyneRa.AwnCore.Interfaces.IAwnSend item)
        {
            base.Add(item);
        }

        /// <summary>
        /// Returns an index of given collection if item exists.
        /// Else, returns a negative number.
        /// </summary>
        /// <param name="item">Item to search</param>
        /// <returns>An integer: TheItemIndex | negative</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override int Find(IAwnSend item)
        {
            // The binary search is only correct while the items are ordered by this same comparer.
            return BinarySearch(item, this.m_Comparer);
        }

        /// <summary>
        /// Sorts given in collection to give sort key asc[or desc]
        /// </summary>
        /// <param name="key">SortKey</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Sort(AwnCollectionSortKey key)
        {
            this.SortKey = key;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void ClearComplete()
        {
            base.ClearComplete();
            // Clearing resets the reference kind to None so the next item added may carry any
            // kind.
            this.RefId = AwnReferenceId.None;
            // The Alphaneric flag is reset together with the reference kind, so the next first
            // item sets both afresh.
            this.m_AlphanumericRef = false;
            this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(CyneRa.Shared.Facade.EnableAuthentication(846)));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void InsertItem(System.Int32 index, CyneRa.AwnCore.Interfaces.IAwnSend item)
        {
            if (item == null)
            {
                throw new System.ArgumentNullException(CyneRa.Shared.Facade.EnableAuthentication(270), CyneRa.Shared.Facade.EnableAuthentication(282));
            }

            // The first item added fixes the reference kind of the whole collection; every later
            // item must carry the same kind or the add throws.
            if (this.RefId == AwnReferenceId.None)
            {
                this.RefId = item.Reference.Id;
                // Alphaneric references are always sorted by order and never by date, so the date
                // flag is forced off here as well as in UseDateAsKey.
                this.m_AlphanumericRef = this.RefId == CyneRa.AwnCore.AwnReferenceId.Alphaneric;
                if (this.m_AlphanumericRef)
                {
                    this.m_UseDateAsKey = false;
                }
                this.UpdateComparer();
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(CyneRa.Shared.Facade.EnableAuthentication(846)));
            }
            else if (this.RefId != item.Reference.Id)
            {
                throw new System.ArgumentException(CyneRa.Shared.Facade.EnableAuthentication(860));
            }

            // Find relies on the collection staying sorted by the current comparer; an exact match
            // replaces the stored item in place, otherwise the complement of the negative result
            // is the insertion point that keeps the order. Example: a result of -3 inserts at
            // index 2.
            int position = this.Find(item);
            if (position >= 0)
            {
                // The replaced item is handed to DeleteItemFile before the slot is
                // overwritten, so it is dealt with while still reachable.
                DeleteItemFile(base[position]);
                base[position] = item;
            }
            else
            {
                base.InsertItem(~position, item);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void UpdateComparer()
        {
            // Alphaneric references take precedence over the date flag when the sort key is
            // derived.
            AwnCollectionSortKey key;
            if (this.m_AlphanumericRef)
            {
                key = AwnCollectionSortKey.ByOrder;
            }
            else if (this.m_UseDateAsKey)
            {
                key = AwnCollectionSortKey.ByReferenceAndDate;
            }
            else
            {
                key = AwnCollectionSortKey.ByReference;
            }

            // The comparer is rebuilt only when the derived key changes or none exists yet, so a
            // key set through SortKey survives calls that derive the same key again.
            if (this.m_SortKey != key || this.m_Comparer == null)
            {
                this.m_SortKey = key;
                this.m_Comparer = new AwnComparer(key);
            }
        }
    }

    public sealed class AwnSendCollection : AwnBaseCollection
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public System.Int32 Add(CyneRa.AwnCore.Interfaces.IAwnSend item)
        {
            // Unlike the sorted collection, this one matches items with Equals and a linear scan,
            // so adding costs time in proportion to Count.
            int index = this.Find(item);
            if (index >= 0)
            {
                // A matching item is handed to DeleteItemFile and then replaced, so equal
                // items never appear twice.
                DeleteItemFile(base[index]);
                base[index] = item;
            }
            else
            {
                base.Add(item);
            }
            // The return is the index of a replaced item, or -1 when the item was appended, not
            // the index of the new item.
            return index;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override System.Int32 Find(CyneRa.AwnCore.Interfaces.IAwnSend item)
        {
            // The scan returns the first equal item in list order, or -1 when none matches,
            // including when the collection is empty.
            for (int index = 0; index < this.Count; index++)
            {
                if (base[index].Equals(item))
                {
                    return index;
                }
            }
            return -1;
        }
    }

    /// <summary>
    /// Simple container for visualizing CyneRa.AwnCore.Send objects.
    /// </summary>
    public class AwnSendContainer : System.IDisposable, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// An AwnOrder obj.
        /// </summary>
        private readonly CyneRa.AwnCore.Interfaces.IAwnOrder m_Order;

        /// <summary>
        /// An AwnSend obj.
        /// </summary>
        private readonly CyneRa.AwnCore.Interfaces.IAwnSend m_Send;
        private System.Boolean m_Selected;
        private readonly bool m_HasVehicle;
        private readonly bool m_MatchingOrder;
        private readonly string m_OwnLocation;
        private readonly bool m_OwnOrder;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public AwnSendContainer(CyneRa.AwnCore.Interfaces.IAwnSend send, System.String ownLocation)
            : this(send, ownLocation, false, false)
        {
        }

        /// <summary>
        /// Wraps a send for display: matchingOrder marks an order of the current list, hasVehicle
        /// one with a vehicle.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public AwnSendContainer(CyneRa.AwnCore.Interfaces.IAwnSend send, System.String ownLocation, System.Boolean matchingOrder, System.Boolean hasVehicle)
        {
            this.m_Send = send;
            this.m_Order = send.Data as CyneRa.AwnCore.Interfaces.IAwnOrder;
            this.m_OwnLocation = ownLocation;
            this.m_MatchingOrder = matchingOrder;
            this.m_HasVehicle = hasVehicle;
            this.m_OwnOrder = !string.IsNullOrEmpty(ownLocation) && (send.Data as AwnOrder)?.OrderRealDLoc == ownLocation;
            this.m_Send.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.OnItemPropertyChanged);
            this.m_Send.Reference.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.OnItemPropertyChanged);
            if (this.m_Order != null)
            {
                this.m_Order.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.OnItemPropertyChanged);
            }
        }

        /// <summary>
        /// Gets the date time of related send object.
        /// </summary>
        public System.String DateTime
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.m_Send.Header.Time.ToString();
            }
        }

        /// <summary>
        /// Connected send object to this.
        /// </summary>
        public CyneRa.AwnCore.Interfaces.IAwnSend Item
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.m_Send;
            }
        }

        /// <summary>
        /// Gets true if the send obj has any vehicle else false.
        /// </summary>
        public System.Boolean HasVehicle
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return m_HasVehicle;
            }
        }

        /// <summary>
        /// Gets a string which is LicensePlate of matching send object.
        /// </summary>
        public System.String LicensePlate
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // A matching order's plate takes precedence over the plate carried in the send's
                // reference.
                if (this.m_Order != null)
                    return this.m_Order.VehicleLicensePlate;
                return this.m_Send.Reference.LicensePlate;
            }
        }

        /// <summary>
        /// Gets true if the send obj has any matching order.
        /// </summary>
        public System.Boolean MatchingOrder
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return m_MatchingOrder;
            }
        }

        /// <summary>
        /// Gets an order number as string.
        /// </summary>
        public System.String Order
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.m_Send.Reference.Order;
            }
        }

        /// <summary>
        /// Returns Text out of the Order, or empty if there is no matching order.
        /// </summary>
        public System.String OrderTxt
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                if (this.m_Order != null)
                    return this.m_Order.OrderText;
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets a string value owner device location.
        /// </summary>
        public System.String OwnLocation
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return m_OwnLocation;
            }
        }

        /// <summary>
        /// Gets true if the send obj has any matching owner order.
        /// </summary>
        public System.Boolean OwnOrder
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return m_OwnOrder;
            }
        }

        /// <summary>
        /// Gets a string value that is position of away
        /// from order destination.
        /// </summary>
        public System.String Pos
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.m_Send.Pos.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets result of send object.
        /// </summary>
        public System.String Result
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.m_Send.Result;
            }
        }

        /// <summary>
        /// Gets a code that defines send result state.
        /// </summary>
        public CyneRa.AwnCore.AwnResult ResultCode
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // Without a matching order the result is reported as Free rather than null.
                if (this.m_Order != null)
                    return this.m_Order.ResultCode;
                return AwnResult.Free;
            }
        }

        /// <summary>
        /// Property for selecting or diselecting send object.
        /// </summary>
        public System.Boolean Selected
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.m_Selected;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // The change is raised even when the value is the same as before.
                m_Selected = value;
                OnPropertyChanged(CyneRa.Shared.Facade.EnableAuthentication(1040));
            }
        }

        /// <summary>
        /// Gets a string value of device serial number.
        /// </summary>
        public System.String Service
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.m_Send.Header.DId;
            }
        }

        /// <summary>
        /// Gets state of the send.
        /// (If there is not any matching send. Returns Free state.)
        /// </summary>
        public CyneRa.AwnCore.AwnOrderState State
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // Without a matching order the state is reported as Free.
                if (this.m_Order != null)
                    return this.m_Order.OrderState;
                return AwnOrderState.Free;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Handlers are detached before the send is disposed, so this wrapper stops receiving
            // events from objects it no longer uses.
            this.m_Send.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(this.OnItemPropertyChanged);
            this.m_Send.Reference.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(this.OnItemPropertyChanged);
            // The order is optional, so it is unsubscribed only when present.
            if (this.m_Order != null)
            {
                this.m_Order.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(this.OnItemPropertyChanged);
            }
            // Disposing the wrapper also disposes the send it wraps, so the send must not be used
            // after this call.
            this.m_Send.Dispose();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected virtual void OnPropertyChanged(System.String propertyName)
        {
            // The handler is read once, so a subscriber removed during the call does not cause a
            // null dereference.
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnItemPropertyChanged(System.Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Two property names raised by the wrapped objects are forwarded under different
            // names; every other name passes through unchanged.
            if (e.PropertyName == CyneRa.Shared.Facade.EnableAuthentication(1060))
            {
                OnPropertyChanged(CyneRa.Shared.Facade.EnableAuthentication(1084));
            }
            else if (e.PropertyName == CyneRa.Shared.Facade.EnableAuthentication(1098))
            {
                OnPropertyChanged(CyneRa.Shared.Facade.EnableAuthentication(1140));
            }
            else
            {
                OnPropertyChanged(e.PropertyName);
            }
        }
    }
}
