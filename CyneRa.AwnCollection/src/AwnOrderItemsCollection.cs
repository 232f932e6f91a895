namespace CyneRa.AwnCollection
{
	using System;
	using System.Reflection;
	using System.Diagnostics;
	using System.Runtime.CompilerServices;
	using System.IO;
	using System.Linq;
	using System.ComponentModel;

    using CyneRa.AwnCore;
    using CyneRa.AwnCore.Interfaces;

	/// <summary>
	/// Class <see cref="AwnOrderItemsCollection"/>.
	/// <para>This class holds the items of a particular order, together with an optional vehicle item.</para>
	/// </summary>
	public partial class AwnOrderItemsCollection : AwnBaseCollection, IComparable
	{
		private readonly AwnComparer	m_Comparer;					// Stores the comparer instance used to sort items.
		private IAwnSend				m_Vehicle;						// Stores the vehicle item of this collection.

	/// <summary>
		/// Gets a value indicating whether any vehicle is defined.
		/// </summary>
		/// <value><c>true</c> if has vehicle; otherwise, <c>false</c>.</value>
		public bool HasVehicle
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_Vehicle != null; }
		}

	/// <summary>
		/// Gets the order number with which these items are related.
		/// </summary>
		/// <value>The order.</value>
		public string Order
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get;
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set;
		}

	/// <summary>
		/// Gets the vehicle item of the current order.
		/// </summary>
		/// <value>The vehicle.</value>
		public IAwnSend Vehicle
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return HasVehicle ? m_Vehicle : null; }
		}

	/// <summary>
		/// Initializes a new instance; items are kept sorted by order number and position.
		/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
		public AwnOrderItemsCollection()
		{
			m_Comparer		= new AwnComparer(AwnCollectionSortKey.ByOrder);
		}

	/// <summary>
		/// Initializes a new instance for the given order number.
		/// </summary>
		/// <param name="order">The order number.</param>
	[MethodImpl(MethodImplOptions.NoInlining)]
		public AwnOrderItemsCollection(string order) : this()
		{
			Order			= order;
		}

	//***************************************************
		//	!!! METHODS
		//***************************************************

	/// <summary>
		/// Compares to instance where first instance should always be smaller than second.
		/// <para>Less than zero -> This instance is smaller than the specified.</para>
		/// <para>Equals zero -> This instance is equals to the specified.</para>
		/// <para>Greater than zero -> This instance is greater than the specified.</para>
		/// </summary>
		/// <param name="obj">The instance to which to compare with. Must be the same type as this instance.</param>
		/// <returns>System.Int32.</returns>
	[MethodImpl(MethodImplOptions.NoInlining)]
		public int CompareTo(object obj)
		{
			// Passing null or an object of another type throws rather than returning an ordering.
			var other		= obj as AwnOrderItemsCollection; if (ReferenceEquals(other, null)) throw new ArgumentException(Shared.Facade.EnableAuthentication(126));
			// Ordinal comparison keeps ordering and equality independent of culture.
			return		string.Compare(Order, other.Order, StringComparison.Ordinal);
		}

	/// <summary>
		/// Hides <see cref="AwnBaseCollection.Add(IAwnSend)"/>.
		/// <para>If the item data is a <b>VEHICLE</b> it becomes the vehicle of this collection instead of being inserted.</para>
		/// </summary>
		/// <param name="item">The instance to which to which registers as a 'child'.</param>
		/// <returns>System.Int32.</returns>
	/// <exception cref="ArgumentException">If the item does not belong to this order.</exception>
	[MethodImpl(MethodImplOptions.NoInlining)]
		public new int Add(IAwnSend item)
		{
			// Validation runs first for every item, vehicles included, so the first accepted item
			// fixes the order number and any later item from another order is rejected before it
			// is stored.
			ValidateItem(item);

			// A vehicle item is never inserted into the sorted list; it replaces any vehicle held
			// before, and 0 is returned as a placeholder, not as a list position.
			if (item.Data is AwnVehicle)
			{
				m_Vehicle	= item;
				OnPropertyChanged(new PropertyChangedEventArgs(Shared.Facade.EnableAuthentication(252)));
				return 0;
			}

			// A negative result is the bitwise complement of the insertion point, so the list
			// stays sorted without a separate sort step.
			var index			= Find(item);

			if (index < 0)
			{
				// For example, a result of -3 gives ~(-3) = 2, so the item is inserted at index 2.
				index = ~index;
				base.Insert(index, item);
			}
			else
			{
				// An item comparing equal to one already held replaces it, so the list never holds
				// two items the comparer treats as the same.
				base[index] = item;
			}

			return index;
		}

	/// <summary>
		/// Overrides <see cref="AwnBaseCollection.Equals(object)"/>.
		/// </summary>
		/// <param name="obj">The instance to compare with.</param>
		/// <returns>To.</returns>
	[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool Equals(object obj)
		{
			if (!(obj is AwnOrderItemsCollection))
			{
				return false;
			}

			return CompareTo(obj) == 0;
		}

	/// <summary>
		/// Overrides <see cref="AwnBaseCollection.Find(IAwnSend)"/>.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns>System.Int32.</returns>
	/// <exception cref="ArgumentNullException">If the item given is null.</exception>
	/// <exception cref="ArgumentException">If the item data is neither an order nor a vehicle.</exception>
	/// <exception cref="ArgumentException">If the item reference is not of an allowed kind.</exception>
	/// <exception cref="ArgumentException">If order number assigned to this instance has not been defined.</exception>
	/// <exception cref="ArgumentException">If different order number has been specified.</exception>
	[MethodImpl(MethodImplOptions.NoInlining)]
		public override int Find(IAwnSend item)
		{
			ValidateItem(item);
			// Binary search is only valid because every insertion goes through InsertItem, which
			// keeps the list ordered by the same comparer.
			return BinarySearch(item, m_Comparer);
		}

	/// <summary>
		/// Overrides <see cref="AwnBaseCollection.GetHashCode()"/>.
		/// </summary>
		/// <returns>Hash code.</returns>
	[MethodImpl(MethodImplOptions.NoInlining)]
		public override int GetHashCode()
		{
			// Hashes on the order number alone so that it agrees with Equals, which compares only
			// the order number.
			return Order == null ? 0 : Order.GetHashCode();
		}

	/// <summary>
		/// Overrides <see cref="AwnBaseCollection.LoadFromStream(Stream)"/>.
		/// </summary>
		/// <param name="stream">Input stream.</param>
	[MethodImpl(MethodImplOptions.NoInlining)]
		public override void LoadFromStream(Stream stream)
		{
			// Clearing first also drops the vehicle, so a reload never mixes stale items with the
			// stream contents.
			Clear();

			// Items are read until the stream is exhausted; an empty stream leaves the collection
			// empty.
			while (stream.Position < stream.Length)
			{
				var send 		= AwnFactory.CreateAwnSend(null);
				send.LoadFromStream(stream, true);
				// Add routes a vehicle read from the stream back into the vehicle slot, which
				// matches SaveToStream writing it ahead of the other items.
				Add(send);
			}
		}

	/// <summary>
		/// Determines if one instance equals another.
		/// </summary>
		/// <param name="left">The First.</param>
		/// <param name="right">The Second.</param>
		/// <returns><c>true</c> if equal; <c>false</c> otherwise.</returns>
	[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool operator ==(AwnOrderItemsCollection left, AwnOrderItemsCollection right)
		{
			// Two null references are equal; one null and one non-null are not.
			if (!ReferenceEquals(left, null) && !ReferenceEquals(right, null))
			{
				return left.Equals(right);
			}

			return ReferenceEquals(left, right);
		}

	/// <summary>
		/// Determines if one instance is greater than another.
		/// </summary>
		/// <param name="left">The First.</param>
		/// <param name="right">The Second.</param>
		/// <returns><c>true</c> if greater; <c>false</c> otherwise.</returns>
	[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool operator >(AwnOrderItemsCollection left, AwnOrderItemsCollection right)
		{
			// The left operand must not be null, since CompareTo is called on it directly.
			return left.CompareTo(right) > 0;
		}

	/// <summary>
		/// Determines if one instance does not equal another.
		/// </summary>
		/// <param name="left">The First.</param>
		/// <param name="right">The Second.</param>
		/// <returns><c>true</c> if does not equal; <c>false</c> otherwise.</returns>
	[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool operator !=(AwnOrderItemsCollection left, AwnOrderItemsCollection right)
		{
			if (!ReferenceEquals(left, null) && !ReferenceEquals(right, null))
			{
				return !left.Equals(right);
			}

			return !ReferenceEquals(left, right);
		}

	/// <summary>
		/// Determines if one instance is smaller than another.
		/// </summary>
		/// <param name="left">The First.</param>
		/// <param name="right">The Second.</param>
		/// <returns><c>true</c> if smaller; <c>false</c> otherwise.</returns>
	[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool operator <(AwnOrderItemsCollection left, AwnOrderItemsCollection right)
		{
			return left.CompareTo(right) < 0;
		}

	/// <summary>
		/// Overrides <see cref="AwnBaseCollection.Process(IAwnSend)"/>.
		/// </summary>
		/// <param name="item">The item.</param>
	[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Process(IAwnSend item)
		{
			ValidateItem(item);

			// Anything other than a vehicle is handled by the base collection's processing.
			if (!(item.Data is AwnVehicle))
			{
				base.Process(item);
				return;
			}

			switch (item.Operation)
			{
				case AwnOperation.VEHICLE	:
				case AwnOperation.LIST:
					m_Vehicle	= item;
					OnPropertyChanged(new PropertyChangedEventArgs(Shared.Facade.EnableAuthentication(252)));
					MarkChanged();
					return;

				// This operation sets the vehicle only when none is held, so it never overwrites
				// an existing one.
				case AwnOperation.GETREFLIST:
					if (!HasVehicle)
					{
						m_Vehicle = item;
						OnPropertyChanged(new PropertyChangedEventArgs(Shared.Facade.EnableAuthentication(252)));
						MarkChanged();
					}

					return;

				case AwnOperation.DELETE:
					RemoveVehicle();
					return;

				// Other operations on a vehicle item are ignored.
				default:
					return;
			}
		}

	/// <summary>
		/// Removes the vehicle.
		/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
		public void RemoveVehicle()
		{
			m_Vehicle		= null;
			OnPropertyChanged(new PropertyChangedEventArgs(Shared.Facade.EnableAuthentication(252)));
			MarkChanged();
		}

	/// <summary>
		/// Overrides <see cref="AwnBaseCollection.SaveToStream(Stream)"/>.
		/// </summary>
		/// <param name="stream">Output stream.</param>
	[MethodImpl(MethodImplOptions.NoInlining)]
		public override void SaveToStream(Stream stream)
		{
			// The vehicle, when present, is written before the list items so it is read back
			// first.
			if (HasVehicle)
			{
				m_Vehicle.SaveToStream(stream, true);
			}

			base.SaveToStream(stream);
		}

		//***************************************************
		//	!!! INTERNAL METHODS
		//***************************************************

	/// <summary>
		/// Overrides <see cref="AwnBaseCollection.ClearComplete()"/>.
		/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void ClearComplete()
		{
			// The vehicle is removed before the base clear, so listeners see it gone by the time
			// clearing completes.
			RemoveVehicle();
			base.ClearComplete();
		}

	/// <summary>
		/// Overrides <see cref="AwnBaseCollection.InsertItem(int, IAwnSend)"/>: the item goes where Find places it.
		/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void InsertItem(int index, IAwnSend item)
		{
			var i			= Find(item);
			base.InsertItem(i < 0 ? ~i : i, item);
		}

		//***************************************************
		//	!!! PRIVATE METHODS
		//***************************************************

	/// <summary>
		/// Validates that the item belongs to this order and adopts its order number when none is set yet.
		/// </summary>
		/// <param name="m">The M.</param>
	[MethodImpl(MethodImplOptions.NoInlining)]
		private void ValidateItem(IAwnSend m)
		{
			if (m == null)
				throw new ArgumentNullException(Shared.Facade.EnableAuthentication(270), Shared.Facade.EnableAuthentication(282));

			if (!(m.Data is AwnVehicle) && !(m.Data is AwnOrder))
				throw new ArgumentException(Shared.Facade.EnableAuthentication(662), Shared.Facade.EnableAuthentication(270));

			// Only order and order-item references are accepted.
			if (m.Reference.Id != AwnReferenceId.ORDER && m.Reference.Id != AwnReferenceId.ORDERITEM)
				throw new ArgumentException(Shared.Facade.EnableAuthentication(392), Shared.Facade.EnableAuthentication(270));

			// Once the order number is set, it never changes; every later item must carry exactly
			// the same value.
			if (!string.IsNullOrEmpty(Order))
			{
				if (Order != m.Reference.Order)
					throw new ArgumentException(Shared.Facade.EnableAuthentication(576), Shared.Facade.EnableAuthentication(270));

				return;
			}

			// The order number is adopted from the first valid item, and a missing or empty one is
			// rejected right after assignment.
			Order			= m.Reference.Order;

			if (string.IsNullOrEmpty(Order))
				throw new ArgumentException(Shared.Facade.EnableAuthentication(488), Shared.Facade.EnableAuthentication(270));

			OnPropertyChanged(new PropertyChangedEventArgs(Shared.Facade.EnableAuthentication(562)));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static AwnOrderItemsCollection()
		{
		}
	}
}
