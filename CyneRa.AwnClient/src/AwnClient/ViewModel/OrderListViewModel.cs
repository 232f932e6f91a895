/*
 * Keeps an observable list of AwnSendContainer wrappers that mirrors one source collection, either
 * List or AllList depending on ShowAllOrders. Changes in the source arrive through
 * List_CollectionChanged and are applied here at the same positions. Each wrapper records two
 * things: whether its item is found in List, and whether a matching entry exists in the vehicle
 * list. The current selection is kept as a Selected mark on the wrappers. SetVehicleList must be
 * called before any item is added, and both List and AllList must be set before ShowAllOrders is
 * changed.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

using System.ComponentModel;
using CyneRa.AwnCore.Interfaces;
using CyneRa.AwnCollection;
using CyneRa.AwnClient.Interface;

namespace CyneRa.AwnClient.ViewModel
{
    /// <summary>
    /// Wrappers live in the base ObservableCollection, so each insert, remove, move or replace here
    /// raises this collection's own change events.
    /// </summary>
    public class OrderListViewModel : ObservableCollection<AwnSendContainer>, IOrderDisplayAdapter, IAdapterBase
    {
        #region Constructor
        public OrderListViewModel()
        {
        }
        #endregion
        #region Members
        /// <summary>
        /// -1 means no entry is marked.
        /// </summary>
        private int m_SelectedIndex = -1;
        private string _ownDisplayLocation;
        private bool _showAllOrders = false;
        /// <summary>
        /// Read by HasVehicle under its SyncRoot lock on every add, replace and rebuild.
        /// </summary>
        private AwnSameRefCollection _vehicleList;
        #endregion
        #region Properties
        private AwnSameRefCollection _list;
        public AwnSameRefCollection List
        {
            get { return this._list; }
            private set
            {
                this._list = value;
            }
        }
        public int Index
        {
            get
            {
                return this.m_SelectedIndex;
            }
            set
            {
                // Entries added, removed or moved since the last set carry their mark with them,
                // so the stored position is taken from the marked entry (-1 when none is marked).
                this.m_SelectedIndex = -1;
                for (int i = 0; i < this.Count; i++)
                    if (this.Items[i].Selected)
                        this.m_SelectedIndex = i;
                // Asking for the position that is already marked changes nothing and raises no
                // notification.
                if (value == this.m_SelectedIndex)
                    return;
                // Out-of-range values are stored but mark nothing. For example, with Count 4 and
                // entry 2 marked, setting 5 clears entry 2, stores 5 and notifies; the next set
                // then recomputes the position as -1.
                if (this.m_SelectedIndex > -1 && this.m_SelectedIndex < this.Count)
                    this.Items[this.m_SelectedIndex].Selected = false;
                this.m_SelectedIndex = value;
                if (value > -1 && value < this.Count)
                    this.Items[value].Selected = true;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(CyneRa.Identifiers.Initializer.PublishListener(4306)));
            }
        }
        public string OwnDisplayLocation
        {
            get
            {
                return this._ownDisplayLocation;
            }
            set
            {
                this._ownDisplayLocation = value;
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(CyneRa.Identifiers.Initializer.PublishListener(4320)));
            }
        }
        private bool _showVehicle;
        public bool ShowVehicle
        {
            get { return this._showVehicle; }
            set
            {
                this._showVehicle = value;
            }
        }
        public void SetVehicleList(AwnSameRefCollection e) { this._vehicleList = e; }
        /// <summary>
        /// The view's current contents are not rebuilt here; only later events from the new list
        /// change them.
        /// </summary>
        public void SetList(AwnSameRefCollection e)
        {
            // The old list is unhooked first, so it no longer raises events here.
            if (this.List != null)
                this.List.CollectionChanged -= new NotifyCollectionChangedEventHandler(this.List_CollectionChanged);
            this.List = e;
            if (e != null)
                this.List.CollectionChanged += new NotifyCollectionChangedEventHandler(this.List_CollectionChanged);
        }
        private AwnSameRefCollection _allList;
        /// <summary>
        /// Setting this does not hook its events; that happens only when ShowAllOrders becomes
        /// true.
        /// </summary>
        public AwnSameRefCollection AllList
        {
            get { return this._allList; }
            set
            {
                this._allList = value;
            }
        }
        public bool ShowAllOrders
        {
            get
            {
                return this._showAllOrders;
            }
            set
            {
                // Repeating the current value returns early, so no rebuild or notification takes
                // place.
                if (this._showAllOrders == value)
                    return;
                this._showAllOrders = value;
                // Both sources are unhooked before the rebuild, and afterwards only the one that
                // fits the new mode is hooked again. Both List and AllList are dereferenced here.
                this.List.CollectionChanged -= new NotifyCollectionChangedEventHandler(this.List_CollectionChanged);
                this.AllList.CollectionChanged -= new NotifyCollectionChangedEventHandler(this.List_CollectionChanged);
                this.Rebuild();
                if (!this.ShowAllOrders)
                    this.List.CollectionChanged += new NotifyCollectionChangedEventHandler(this.List_CollectionChanged);
                else
                    this.AllList.CollectionChanged += new NotifyCollectionChangedEventHandler(this.List_CollectionChanged);
                this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(CyneRa.Identifiers.Initializer.PublishListener(4338)));
            }
        }
        #endregion
        /// <summary>
        /// An index of -1 appends. Any other value inserts at that source position, so the view
        /// keeps the source's order.
        /// </summary>
        private void AddContainer(IAwnSend item, int index, bool inList, bool hasVehicle)
        {
            AwnSendContainer container = new AwnSendContainer(item, this.OwnDisplayLocation, inList, hasVehicle);
            if (index > -1)
                base.Insert(index, container);
            else
                base.Add(container);
        }
        private bool HasVehicle(IAwnSend item)
        {
            string order = item.Reference.Order;
            string licensePlate = item.Reference.LicensePlate;
            // The lock is held on the vehicle list's SyncRoot while both loops enumerate it.
            lock (this._vehicleList.SyncRoot)
            {
                // A plate match is checked across all vehicles before any order match; either one
                // is enough. An order without a plate is matched by its order reference only.
                foreach (IAwnSend vehicle in this._vehicleList)
                {
                    if (!string.IsNullOrEmpty(licensePlate) && vehicle.Reference.LicensePlate == licensePlate)
                        return true;
                }
                foreach (IAwnSend vehicle in this._vehicleList)
                {
                    if (vehicle.Reference.Order == order)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Find gives the item's position in List, or a negative value when it is absent.
        /// </summary>
        private bool IsInList(IAwnSend item)
        {
            return this.List.Find(item) >= 0;
        }

        private void MoveContainer(int newIndex, int oldIndex)
        {
            // The arguments are swapped back into the base Move order (old, new).
            Move(oldIndex, newIndex);
        }

        /// <summary>
        /// Source indices are applied directly, which relies on the view holding the same items in
        /// the same order as the source. In List mode, inList is always true; in all-orders mode it
        /// is looked up in List.
        /// </summary>
        private void List_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (object added in e.NewItems)
                    {
                        IAwnSend item = (IAwnSend)added;
                        this.AddContainer(item, e.NewStartingIndex, !this.ShowAllOrders || this.IsInList(item), this.HasVehicle(item));
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Wrappers are removed by matching the item, not by OldStartingIndex.
                    foreach (object removed in e.OldItems)
                    {
                        this.RemoveContainer((IAwnSend)removed);
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                    // Only the first new item is used, and it is placed at the old starting index.
                    IAwnSend replacement = (IAwnSend)e.NewItems[0];
                    this.ReplaceContainer(replacement, e.OldStartingIndex, !this.ShowAllOrders || this.IsInList(replacement), this.HasVehicle(replacement));
                    break;
                case NotifyCollectionChangedAction.Move:
                    this.MoveContainer(e.NewStartingIndex, e.OldStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // A reset empties the view without re-reading the source.
                    this.Clear();
                    break;
            }
        }
        private void Rebuild()
        {
            // The source is chosen from the current mode, and every item is appended in source
            // order.
            AwnSameRefCollection source = this.ShowAllOrders ? this.AllList : this.List;
            this.Clear();
            foreach (IAwnSend item in source)
            {
                this.AddContainer(item, -1, !this.ShowAllOrders || this.IsInList(item), this.HasVehicle(item));
            }
        }
        private void RemoveContainer(IAwnSend send)
        {
            for (int i = 0; i < this.Count; i++)
            {
                // Only the first wrapper whose item compares equal (CompareTo returns 0) is
                // removed; if none matches, nothing happens.
                if (this.Items[i].Item.CompareTo(send) == 0)
                {
                    this.RemoveAt(i);
                    return;
                }
            }
        }
        private void ReplaceContainer(IAwnSend item, int index, bool inList, bool hasVehicle)
        {
            AwnSendContainer container = new AwnSendContainer(item, this.OwnDisplayLocation, inList, hasVehicle);
            // The Selected mark is copied to the new wrapper, so the marked position stays the
            // same across a replace.
            container.Selected = this.Items[index].Selected;
            this.SetItem(index, container);
        }
    }
}
