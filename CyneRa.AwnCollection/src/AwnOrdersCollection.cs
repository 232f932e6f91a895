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
			private bool _isChanged;

			public bool IsChanged
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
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
			public int Add(AwnOrderItemsCollection m)
			{
				int result;
				if (Count == 0 || string.Compare(base[Count - 1].Order, m.Order, StringComparison.Ordinal) < 0)
				{
					base.Add(m);
					result = Count - 1;
				}
				else
				{
					result = BinarySearch(m);
					if (result >= 0)
					{
						base[result] = m;
					}
					else
					{
						result = ~result;
						this.Insert(result, m);
					}
				}
				_isChanged = true;
				return result;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void AddSend(IAwnSend m)
			{
				ValidateSend(m);
				int itemIndex;
				int index = FindSend(m, out itemIndex);
				_isChanged = true;
				if (index < 0)
				{
					AwnOrderItemsCollection awnOrderItemsCollection = new AwnOrderItemsCollection
					{
						m
					};
					Add(awnOrderItemsCollection);
				}
				else
				{
					base[index].Add(m);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public int Find(string m)
			{
				return BinarySearch(new AwnOrderItemsCollection(m));
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public int FindSend(IAwnSend m, out int n)
			{
				n = -1;
				ValidateSend(m);
				int index = Find(m.Reference.Order);
				if (index >= 0)
				{
					n = base[index].Find(m);
				}
				return index;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public AwnOrderItemsCollection FindSendItem(IAwnSend m, out int n)
			{
				AwnOrderItemsCollection awnOrderItemsCollection = null;
				n = -1;
				ValidateSend(m);
				int index = Find(m.Reference.Order);
				if (index >= 0)
				{
					awnOrderItemsCollection = base[index];
					n = awnOrderItemsCollection.Find(m);
				}
				return awnOrderItemsCollection;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void LoadFromFile(string m)
			{
				using (FileStream fileStream = new FileStream(m, FileMode.Open, FileAccess.Read))
				{
					LoadFromStream(fileStream);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void LoadFromIsoStore(IsolatedStorageFile m, string n)
			{
				using (Stream stream = new IsolatedStorageFileStream(n, FileMode.Open, m))
				{
					LoadFromStream(stream);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void LoadFromStream(Stream m)
			{
				this.Clear();
				while (m.Position < m.Length)
				{
					IAwnSend awnSend = AwnFactory.CreateAwnSend(null);
					try
					{
						awnSend.LoadFromStream(m, true);
					}
					catch (Exception)
					{
						return;
					}
					AddSend(awnSend);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void ProcessSend(IAwnSend m)
			{
				ValidateSend(m);
				int itemIndex;
				int index = FindSend(m, out itemIndex);
				_isChanged = true;
				if (index < 0)
				{
					AwnOrderItemsCollection awnOrderItemsCollection = new AwnOrderItemsCollection();
					awnOrderItemsCollection.Process(m);
					if (awnOrderItemsCollection.Count > 0 || awnOrderItemsCollection.HasVehicle)
					{
						Add(awnOrderItemsCollection);
					}
				}
				else
				{
					base[index].Process(m);
					if (base[index].Count == 0 && !base[index].HasVehicle)
					{
						this.RemoveAt(index);
					}
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void RemoveSend(IAwnSend m)
			{
				ValidateSend(m);
				int itemIndex;
				int index = FindSend(m, out itemIndex);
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
			public void SaveToFile(string m)
			{
				using (FileStream fileStream = new FileStream(m, FileMode.Create, FileAccess.Write, FileShare.None, 524288))
				{
					SaveToStream(fileStream);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void SaveToIsoStore(IsolatedStorageFile m, string n)
			{
				using (Stream stream = new IsolatedStorageFileStream(n, FileMode.Create, m))
				{
					SaveToStream(stream);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void SaveToStream(Stream m)
			{
				using (System.Collections.Generic.IEnumerator<AwnOrderItemsCollection> enumerator = GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						enumerator.Current.SaveToStream(m);
					}
				}
				_isChanged = false;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			protected override void InsertItem(int m, AwnOrderItemsCollection n)
			{
				base.InsertItem(m, n);
				_isChanged = true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			protected override void RemoveItem(int m)
			{
				base.RemoveItem(m);
				_isChanged = true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			protected override void SetItem(int m, AwnOrderItemsCollection n)
			{
				base.SetItem(m, n);
				_isChanged = true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private int BinarySearch(AwnOrderItemsCollection m)
			{
				int low = 0;
				int high = Count - 1;
				while (low <= high)
				{
					int middle = low + (high - low) / 2;
					int comparison = base[middle].CompareTo(m);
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
				return -(low + 1);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private static void ValidateSend(IAwnSend m)
			{
				if (m == null)
				{
					throw new ArgumentNullException("CyneRa.AwnCollection.AwnOrdersCollection.ComputeAuthentication(CyneRa.AwnCore.Interfaces.IAwnSend)::m", "m is null");
				}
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
