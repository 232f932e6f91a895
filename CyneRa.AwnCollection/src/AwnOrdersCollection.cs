/*
 * Keeps order groups, each an AwnOrderItemsCollection, in a list sorted by order key and
 * observable through ObservableCollection events. Sends are validated, then routed by their
 * reference's order to the matching group: AddSend appends them, ProcessSend hands them to the
 * group's Process, and RemoveSend deletes one. A group is created on demand and dropped once it
 * holds no items and no vehicle. A shared dirty flag is set by every list change and cleared only
 * after SaveToStream writes all groups; loading rebuilds the list from a stream of sends.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.CompilerServices;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;

// ReSharper disable once CheckNamespace
namespace CyneRa.AwnCollection
{
		public partial class AwnOrdersCollection : ObservableCollection<AwnOrderItemsCollection>
		{
			/// <summary>
			/// Dirty flag set by every mutation below; SaveToStream is the only place that resets
			/// it.
			/// </summary>
			private bool _isChanged;

			public bool IsChanged
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
					// Once any group reports a change, the flag latches true, so later reads skip
					// the scan until the next save.
					if (!_isChanged)
					{
						using (System.Collections.Generic.IEnumerator<AwnOrderItemsCollection> enumerator = GetEnumerator())
						{
							while (enumerator.MoveNext())
							{
								if (enumerator.Current.IsChanged)
								{
									_isChanged = true;
									break;
								}
							}
						}
					}
					return _isChanged;
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			protected override void ClearItems()
			{
				// Marking before the base call means Clear, and therefore LoadFromStream, always
				// leaves the collection dirty.
				_isChanged = true;
				base.ClearItems();
			}


			public object SyncRoot
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
					return ((System.Collections.ICollection)this).SyncRoot;
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public int Add(AwnOrderItemsCollection orderItems)
			{
				int result;
				// Fast path: a key ordinally greater than the last one is appended without
				// searching, which keeps in-order loads linear.
				if (Count == 0 || string.Compare(base[Count - 1].Order, orderItems.Order, StringComparison.Ordinal) < 0)
				{
					base.Add(orderItems);
					result = Count - 1;
				}
				else
				{
					// Example: with keys A and C, adding B searches (middle 0 gives A<B so low=1;
					// middle 1 gives C>B so high=0), returns -2, and ~(-2)=1 inserts B between
					// them, if CompareTo ranks A<B<C.
					result = BinarySearch(orderItems);
					if (result >= 0)
					{
						// An equal key replaces the existing group rather than adding a duplicate,
						// so keys stay unique.
						base[result] = orderItems;
					}
					else
					{
						result = ~result;
						this.Insert(result, orderItems);
					}
				}
				_isChanged = true;
				return result;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void AddSend(IAwnSend send)
			{
				ValidateSend(send);
				int itemIndex;
				int index = FindSend(send, out itemIndex);
				_isChanged = true;
				// No group for this order yet, so a new one holding just this send is inserted in
				// sorted position.
				if (index < 0)
				{
					Add(new AwnOrderItemsCollection
					{
						send
					});
				}
				else
				{
					base[index].Add(send);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public int Find(string order)
			{
				// Builds a probe group carrying only the order key; a negative result is the
				// complement of the insertion point.
				return BinarySearch(new AwnOrderItemsCollection(order));
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public int FindSend(IAwnSend send, out int itemIndex)
			{
				itemIndex = -1;
				ValidateSend(send);
				int index = Find(send.Reference.Order);
				if (index >= 0)
				{
					// itemIndex stays -1 when the order is missing; otherwise it is the group's
					// own Find result.
					itemIndex = base[index].Find(send);
				}
				return index;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public AwnOrderItemsCollection FindSendItem(IAwnSend send, out int itemIndex)
			{
				AwnOrderItemsCollection awnOrderItemsCollection = null;
				itemIndex = -1;
				ValidateSend(send);
				int index = Find(send.Reference.Order);
				if (index >= 0)
				{
					awnOrderItemsCollection = base[index];
					itemIndex = awnOrderItemsCollection.Find(send);
				}
				return awnOrderItemsCollection;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void LoadFromFile(string fileName)
			{
				using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
				{
					LoadFromStream(fileStream);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void LoadFromIsoStore(IsolatedStorageFile store, string fileName)
			{
				using (Stream stream = new IsolatedStorageFileStream(fileName, FileMode.Open, store))
				{
					LoadFromStream(stream);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void LoadFromStream(Stream stream)
			{
				this.Clear();
				// Reads sends back to back until the stream is exhausted, so the stream must
				// support Length and Position.
				while (stream.Position < stream.Length)
				{
					IAwnSend awnSend = AwnFactory.CreateAwnSend(null);
					try
					{
						awnSend.LoadFromStream(stream, true);
					}
					catch (Exception)
					{
						// A send that fails to read ends loading quietly, keeping the groups added
						// so far; validation errors from AddSend are not caught here.
						return;
					}
					AddSend(awnSend);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void ProcessSend(IAwnSend send)
			{
				ValidateSend(send);
				int itemIndex;
				int index = FindSend(send, out itemIndex);
				_isChanged = true;
				if (index < 0)
				{
					AwnOrderItemsCollection awnOrderItemsCollection = new AwnOrderItemsCollection();
					awnOrderItemsCollection.Process(send);
					// A send whose processing leaves the new group empty and without a vehicle is
					// not stored.
					if (awnOrderItemsCollection.Count > 0 || awnOrderItemsCollection.HasVehicle)
					{
						Add(awnOrderItemsCollection);
					}
				}
				else
				{
					base[index].Process(send);
					// Processing may empty the group; it is removed then so no empty groups
					// remain.
					if (base[index].Count == 0 && !base[index].HasVehicle)
					{
						this.RemoveAt(index);
					}
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void RemoveSend(IAwnSend send)
			{
				ValidateSend(send);
				int itemIndex;
				int index = FindSend(send, out itemIndex);
				// Nothing is removed unless both the order group and the send inside it were
				// found.
				if (index <= -1 || itemIndex <= -1)
				{
					return;
				}
				base[index].RemoveAt(itemIndex);
				if (base[index].Count == 0 && !base[index].HasVehicle)
				{
					this.RemoveAt(index);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void SaveToFile(string fileName)
			{
				// Creates or truncates the file, locks it against other access and writes with a
				// 524288-byte buffer.
				using (FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 524288))
				{
					SaveToStream(fileStream);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void SaveToIsoStore(IsolatedStorageFile store, string fileName)
			{
				using (Stream stream = new IsolatedStorageFileStream(fileName, FileMode.Create, store))
				{
					SaveToStream(stream);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void SaveToStream(Stream stream)
			{
				using (System.Collections.Generic.IEnumerator<AwnOrderItemsCollection> enumerator = GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						enumerator.Current.SaveToStream(stream);
					}
				}
				// Cleared only after every group is written; an exception while writing leaves the
				// collection dirty.
				_isChanged = false;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			protected override void InsertItem(int index, AwnOrderItemsCollection item)
			{
				// Every Insert, RemoveAt and indexer set goes through these overrides, so each
				// marks the collection dirty.
				base.InsertItem(index, item);
				_isChanged = true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			protected override void RemoveItem(int index)
			{
				base.RemoveItem(index);
				_isChanged = true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			protected override void SetItem(int index, AwnOrderItemsCollection item)
			{
				base.SetItem(index, item);
				_isChanged = true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private int BinarySearch(AwnOrderItemsCollection item)
			{
				int low = 0;
				int high = Count - 1;
				while (low <= high)
				{
					int middle = low + (high - low) / 2;
					int comparison = base[middle].CompareTo(item);
					if (comparison < 0)
					{
						low = middle + 1;
					}
					else if (comparison > 0)
					{
						high = middle - 1;
					}
					else
					{
						return middle;
					}
				}
				// Equals ~low, the index where item would be inserted to keep the order.
				return -(low + 1);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private static void ValidateSend(IAwnSend m)
			{
				if (m == null)
				{
					throw new ArgumentNullException("CyneRa.AwnCollection.AwnOrdersCollection.ComputeAuthentication(CyneRa.AwnCore.Interfaces.IAwnSend)::m", "m is null");
				}
				// Accepts only sends whose Data is an AwnVehicle or AwnOrder and whose reference
				// id is Routing or Node.
				if (!(m.Data is AwnVehicle) && !(m.Data is AwnOrder))
				{
					throw new ArgumentException("m isn't AwnOrder", "CyneRa.AwnCollection.AwnOrdersCollection.ComputeAuthentication(CyneRa.AwnCore.Interfaces.IAwnSend)::m");
				}
				if (m.Reference.Id != AwnReferenceId.Routing && m.Reference.Id != AwnReferenceId.Node)
				{
					throw new ArgumentException("m isn't AwnVehicle", "CyneRa.AwnCollection.AwnOrdersCollection.ComputeAuthentication(CyneRa.AwnCore.Interfaces.IAwnSend)::m");
				}
			}
		}
	}
