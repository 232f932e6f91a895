/*
 * Keeps an observable, ordered list of IAwnSend items that tracks the item with the latest header
 * time and whether the list has changed since it was last saved. Every insert, replace, remove and
 * clear passes through the overridden Collection hooks, which update MostCurrent, MostCurrentSend
 * and IsChanged and raise PropertyChanged. When DeleteFileOnRemove is set, removing or clearing
 * items also deletes the files of items whose Data is an IAwnFile. Subclasses supply Find, which
 * Process uses to add, replace or remove incoming items, and can build it on BinarySearch and
 * InternalSort.
 */
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

using Facade = CyneRa.Shared.Facade;

namespace CyneRa.AwnCollection
{
    public abstract class AwnBaseCollection : ObservableCollection<IAwnSend>, IDisposable
    {
        #region Fields

        private bool _DeleteFileOnRemove = false;
        private bool _Disposed;
        private bool _IsChanged = false;
        /// <summary>
        /// Zero ticks is the smallest DateTime, so the first item with any later header time
        /// becomes the newest.
        /// </summary>
        private DateTime m_MostCurrent = new DateTime(0);
        private IAwnSend mostCurrentSend = null;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Only items removed after this is set have their files deleted; RemoveItem and ClearItems
        /// read the flag at that moment.
        /// </summary>
        public bool DeleteFileOnRemove
        {
            get { return _DeleteFileOnRemove; }
            set
            {
                _DeleteFileOnRemove = value;
                OnPropertyChanged(new PropertyChangedEventArgs(Facade.EnableAuthentication(0)));
            }
        }

        /// <summary>
        /// Signals a change in the collection
        /// </summary>
        public bool IsChanged
        {
            get { return _IsChanged; }
            private set { _IsChanged = value; }
        }

        public DateTime MostCurrent
        {
            get { return m_MostCurrent; }
            private set { m_MostCurrent = value; }
        }

        public IAwnSend MostCurrentSend
        {
            get { return mostCurrentSend; }
            private set { mostCurrentSend = value; }
        }

        /// <summary>
        /// Exposes the explicitly implemented ICollection.SyncRoot so callers can lock on the same
        /// object the base collection offers.
        /// </summary>
        public object SyncRoot
        {
            get { return ((System.Collections.ICollection)this).SyncRoot; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Should return a non-negative index when a matching item is present and a negative value
        /// otherwise, because Process tests only the sign.
        /// </summary>
        public abstract int Find(IAwnSend item);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Get the AwnFile.FileName if the Array[index] object DATA is of type IAwnFile
        /// </summary>
        /// <param name="index">Array Index of the data to retrieve</param>
        public string GetFileName(int index)
        {
            // The indexer throws for an index outside 0 to Count - 1; items whose Data is not an
            // IAwnFile yield an empty string.
            IAwnFile data = this[index].Data as IAwnFile;
            if (data != null)
                return data.FileName;
            else
                return String.Empty;
        }

        public virtual void LoadFromStream(Stream stream)
        {
            // Clear goes through ClearItems, so with DeleteFileOnRemove set the files of the
            // current items are deleted before loading.
            Clear();
            // Reads items back to back until the end, so the stream must support Position and
            // Length, and each LoadFromStream call must consume exactly one item.
            while (stream.Position < stream.Length)
            {
                IAwnSend send = AwnFactory.CreateAwnSend(null);
                send.LoadFromStream(stream, true);
                // Add goes through InsertItem, which updates MostCurrent and marks the collection
                // changed even though it now matches the stream.
                Add(send);
            }
        }

        /// <summary>
        /// Process the Input Args into this collection
        /// </summary>
        /// <param name="item">The CyneRa.AwnCore.Interfaces.IAwnSend to process</param>
        public virtual void Process(IAwnSend item)
        {
            int i = Find(item);
            switch (item.Operation)
            {
                case AwnOperation.Data:
                    // A Data item is added only when no match exists; an existing match is left as
                    // it is rather than replaced.
                    if (i < 0)
                    {
                        Add(item);
                    }
                    break;
                case AwnOperation.Deleted:
                    if (i >= 0)
                    {
                        RemoveAt(i);
                    }
                    break;
                // Any other operation replaces a match in place through SetItem, or appends when
                // none is found.
                default:
                    if (i >= 0)
                    {
                        this[i] = item;
                    }
                    else
                    {
                        Add(item);
                    }
                    break;
            }
        }

        public virtual void SaveToStream(Stream stream)
        {
            foreach (IAwnSend item in this)
            {
                item.SaveToStream(stream, true);
            }
            // Loading and then saving leaves IsChanged false, since the loaded items set it during
            // Add.
            IsChanged = false;
            OnPropertyChanged(new PropertyChangedEventArgs(Facade.EnableAuthentication(40)));
        }

        /// <summary>
        /// Binary search of the sorted collection
        /// </summary>
        /// <param name="item">The item to search for</param>
        /// <param name="comparer">The comparer the collection is sorted by</param>
        /// <returns>The index of the item, or the negated insertion point minus one</returns>
        protected int BinarySearch(IAwnSend item, AwnComparer comparer)
        {
            int i = 0;
            int j = Count - 1;
            while (i <= j)
            {
                // Written as i + (j - i) / 2 so the sum cannot overflow for large indexes.
                int iMid = i + ((j - i) / 2);
                int Rc = comparer.Compare(this[iMid], item);
                if (Rc < 0)
                {
                    i = iMid + 1;
                }
                else if (Rc > 0)
                {
                    j = iMid - 1;
                }
                else
                {
                    return iMid;
                }
            }
            // Example: for times 1, 3, 5 and a search for 4, i moves to 2, j falls to 1, and -3 is
            // returned; the caller recovers insertion point 2 as -(-3) - 1.
            return -(i + 1);
        }

        protected virtual void ClearComplete()
        {
            MostCurrent = new DateTime(0);
            MostCurrentSend = null;
            IsChanged = true;
        }

        protected override void ClearItems()
        {
            // ClearItems does not call RemoveItem, so files have to be deleted here for each item
            // before the base clear drops them.
            if (_DeleteFileOnRemove)
            {
                foreach (IAwnSend iAwnSend in this)
                {
                    DeleteItemFile(iAwnSend);
                }
            }
            base.ClearItems();
            ClearComplete();
        }

        protected override void InsertItem(int index, IAwnSend item)
        {
            // Null items are still inserted, but they are never tracked as the newest. Because the test is
            // strictly greater, an item with an equal time keeps the earlier item as
            // MostCurrentSend.
            if (item != null && item.Header.Time > MostCurrent)
            {
                MostCurrent = item.Header.Time;
                MostCurrentSend = item;
                // PropertyChanged for the new newest item is raised before base.InsertItem, so
                // listeners see it before the item appears in the collection.
                OnPropertyChanged(new PropertyChangedEventArgs(Facade.EnableAuthentication(62)));
                OnPropertyChanged(new PropertyChangedEventArgs(Facade.EnableAuthentication(88)));
            }
            IsChanged = true;
            base.InsertItem(index, item);
        }

        protected void InternalSort(AwnComparer comparer)
        {
            // Selection sort: each pass finds the smallest remaining item and moves it into place,
            // so a list of n items needs up to n - 1 Move calls, each raising CollectionChanged.
            for (int Index = 0; Index < Count - 1; Index++)
            {
                int j = Index;
                for (int iNext = Index + 1; iNext < Count; iNext++)
                {
                    // Strict less-than keeps the first of equal items as the minimum.
                    if (comparer.Compare(this[iNext], this[j]) < 0)
                    {
                        j = iNext;
                    }
                }
                if (j != Index)
                {
                    Move(j, Index);
                }
            }
        }

        protected override void RemoveItem(int index)
        {
            IAwnSend removedItem = this[index];
            // The file is deleted before the item leaves the collection; DeleteItemFile does
            // nothing when DeleteFileOnRemove is off.
            DeleteItemFile(removedItem);
            base.RemoveItem(index);
            if (removedItem.Equals(MostCurrentSend))
            {
                MostCurrent = new DateTime(0);
                MostCurrentSend = null;
                // Removing the newest item forces a full rescan of the remaining items, and the
                // events fire each time a newer item is found during the scan.
                foreach (IAwnSend iAwnSend in this)
                {
                    if (iAwnSend.Header.Time > MostCurrent)
                    {
                        MostCurrent = iAwnSend.Header.Time;
                        MostCurrentSend = iAwnSend;
                        OnPropertyChanged(new PropertyChangedEventArgs(Facade.EnableAuthentication(62)));
                        OnPropertyChanged(new PropertyChangedEventArgs(Facade.EnableAuthentication(88)));
                    }
                }
            }
            IsChanged = true;
        }

        protected override void SetItem(int index, IAwnSend item)
        {
            base.SetItem(index, item);
            // Unlike InsertItem, this check runs after base.SetItem, and it only ever raises
            // MostCurrent.
            if (item != null && item.Header.Time > MostCurrent)
            {
                MostCurrent = item.Header.Time;
                MostCurrentSend = item;
                OnPropertyChanged(new PropertyChangedEventArgs(Facade.EnableAuthentication(62)));
                OnPropertyChanged(new PropertyChangedEventArgs(Facade.EnableAuthentication(88)));
            }
            IsChanged = true;
        }

        /// <summary>
        /// Lets other types in the same assembly flag the collection as changed without altering
        /// its items.
        /// </summary>
        internal void MarkChanged()
        {
            IsChanged = true;
            OnPropertyChanged(new PropertyChangedEventArgs(Facade.EnableAuthentication(40)));
        }

        internal void DeleteItemFile(IAwnSend item)
        {
            if (!_DeleteFileOnRemove)
            {
                return;
            }
            IAwnFile data = item.Data as IAwnFile;
            if (data != null)
            {
                // File.Delete can throw for locked files or missing rights; the error is traced
                // and swallowed so the removal or clear still completes.
                try
                {
                    string fileName = data.FileName;
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
        }

        private void Dispose(bool disposing)
        {
            // _Disposed makes sure the clear runs at most once, so disposing again does nothing.
            if (!_Disposed && disposing)
            {
                // Clear runs ClearItems, so disposing with DeleteFileOnRemove set also deletes the
                // items' files.
                Clear();
            }
            _Disposed = true;
        }

        static AwnBaseCollection()
        {
        }

        /// <summary>
        /// Both helpers return fixed values and read no state.
        /// </summary>
        internal static bool CollectVisitor() { return true; }
        internal static bool PopVisitor() { return false; }
        #endregion Methods
    }
}
