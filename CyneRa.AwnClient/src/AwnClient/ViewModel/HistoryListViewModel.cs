using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using CyneRa.AwnClient.Interface;
using CyneRa.AwnCollection;
using CyneRa.AwnCore.Interfaces;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CyneRa.AwnClient.ViewModel
{
    /// <summary>
    /// Mirrors an AwnSameRefCollection as display containers, one per item, kept at the same
    /// positions as the source list by replaying each of its change events.
    /// </summary>
    public class HistoryListViewModel : ObservableCollection<AwnSendContainer>, IHistoryDisplayAdapter, IAdapterBase
    {
        private int m_Index;
        private string m_OwnDisplayLocation;
        private AwnSameRefCollection m_List;

        public AwnSameRefCollection List
        {
            get
            {
                return m_List;
            }
            private set
            {
                m_List = value;
            }
        }
        public int Index
        {
            get
            {
                return m_Index;
            }

            set
            {
                // Raises the change notification only when the value really differs, so setting
                // the same index again causes no UI update.
                if (value != m_Index)
                {
                    m_Index = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Index"));
                }
            }
        }

        public string OwnDLoc { get => OwnDisplayLocation; set => OwnDisplayLocation = value; }

        public string OwnDisplayLocation
        {
            get
            {
                return m_OwnDisplayLocation;
            }
            set
            {
                // Unlike Index, this notifies on every set, even when the value is the same.
                m_OwnDisplayLocation = value;
                OnPropertyChanged(new PropertyChangedEventArgs("OwnDisplayLocation"));
            }
        }


        /// <summary>
        /// Unsubscribes from the previous list before switching, so events from a detached list no
        /// longer change this one, and mirrors the items the new list already holds; passing null
        /// detaches and empties the view.
        /// </summary>
        public void SetList(AwnSameRefCollection value)
        {
            if (List != null)
            {
                List.CollectionChanged -= new NotifyCollectionChangedEventHandler(UpdateHandler);
            }
            List = value;
            Clear();
            if (value != null)
            {
                foreach (IAwnSend item in value)
                {
                    InsertHistoryItem(item, Count);
                }
                List.CollectionChanged += new NotifyCollectionChangedEventHandler(UpdateHandler);
            }
        }

        /// <summary>
        /// Creates a new AwnSendContainer item with the given IAwnSend-Item and inserts it into the History list.
        /// </summary>
        /// <param name="added">the new IAwnSend-Item</param>
        /// <param name="index">the position of the new AwnSendContainer in the list</param>
        private void InsertHistoryItem(IAwnSend added, int index)
        {
            // Each container takes the display location current at creation, so a later change to
            // OwnDisplayLocation does not reach containers that already exist.
            AwnSendContainer awnSendContainer = new AwnSendContainer(added, OwnDisplayLocation);
            base.Insert(index, awnSendContainer);
        }

        /// <summary>
        /// Moves a history item from one position to another.
        /// </summary>
        /// <param name="to">the new position</param>
        /// <param name="from">the former position</param>
        private void MoveHistoryItem(int to, int from)
        {
            Move(from, to);
        }

        /// <summary>
        /// Adjusts the history list with the recieved event
        /// </summary>
        /// <param name="args">the NotifyCollectionChangedEventArgs given by the IAwnSend-list</param>
        private void UpdateHandler(object _, NotifyCollectionChangedEventArgs args)
        {
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    {
                        // Every new item is inserted at the same NewStartingIndex, so a batch of
                        // several items ends up in reverse order; a single-item add keeps the
                        // positions equal to the source list.
                        foreach (IAwnSend addedSend in args.NewItems)
                        {
                            InsertHistoryItem(addedSend, args.NewStartingIndex);
                        }
                        break;
                    }
                case NotifyCollectionChangedAction.Move:
                    {
                        MoveHistoryItem(args.NewStartingIndex, args.OldStartingIndex);
                        break;
                    }
                case NotifyCollectionChangedAction.Remove:
                    {
                        foreach (IAwnSend item in args.OldItems)
                        {
                            RemoveByPointer(item);
                        }
                        break;
                    }
                case NotifyCollectionChangedAction.Replace:
                    {
                        // Only the first new item is used and it is placed at OldStartingIndex, so
                        // the replace keeps the slot of the item it overwrites.
                        ReplaceHistoryItem((IAwnSend)args.NewItems[0], args.OldStartingIndex);
                        break;
                    }
                case NotifyCollectionChangedAction.Reset:
                    {
                        // A reset carries no items, so the display list is emptied.
                        Clear();
                        break;
                    }
            }
        }

        /// <summary>
        /// Searches a given IAwnSend and removes it from the History list.
        /// </summary>
        /// <param name="awnSend">The item that shall be removed</param>
        private void RemoveByPointer(IAwnSend awnSend)
        {
            for (int i = 0; i < base.Count; i++)
            {
                // Matching goes by CompareTo on the wrapped item, not by position, and stops at
                // the first hit; if nothing matches, the list stays unchanged.
                if (base.Items[i].Item.CompareTo(awnSend) == 0)
                {
                    this.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Changes an entry in the history list.
        /// </summary>
        /// <param name="newItem">The item that shall be placed in the history</param>
        /// <param name="index">The index of the item to be replaced</param>
        private void ReplaceHistoryItem(IAwnSend newItem, int index)
        {
            AwnSendContainer newContainer = new AwnSendContainer(newItem, OwnDisplayLocation);
            this.SetItem(index, newContainer);
        }
    }
}
