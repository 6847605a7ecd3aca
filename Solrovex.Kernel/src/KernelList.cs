namespace Solrovex.Kernel {
	using System.Collections;
	using System.Collections.Generic;

	/// <summary>
	/// Root type of lower layer linear implementations of <see cref="KernelObservableList{TItemType}"/>.
	/// </summary>
	public abstract class KernelList<TItem> : KernelObservableList<TItem> where TItem : class {
		#region Fields
		/// <summary>
		/// The internal container.
		/// </summary>
		protected List<TItem> Items = new List<TItem>();
		#endregion Fields
		#region Constructors
		protected KernelList() {
		}

		/// <summary>
		/// Initializes a list that is full of the items of the supplied list.
		/// </summary>
		public KernelList(KernelObservableList<TItem> items) : base(items) {
		}
		#endregion Constructors
		#region Properties
		/// <summary>
		///  Gets the maximum number of items allowed in the collection.  Zero implies no limit.
		/// <para>Implementers which return a limit greater than one have half of the items removed
		/// when the limit is reached.</para>
		/// </summary>
		protected virtual int CountLimit => 0;
		public TItem this[int index] => Items[index];
		/// <summary>
		/// Gets the count of items in the collection.
		/// </summary>
		public override int Count => Items.Count;
		#endregion Properties
		#region Functions
		/// <summary>
		/// If <see cref="CountLimit"/> is greater than <b>1</b> and the <see cref="Count"/> is greater than or equal to it, half of the current <see cref="Count"/> will be removed 
		/// from the beginning of the list and an event will notify for a refresh.
		/// </summary>
		protected void MakeRoomWhenLimitExceeded() {
			if (CountLimit > 1 && Count >= CountLimit) {
				// Drops the oldest half, e.g. a limit of 100 reached at 100 items leaves 50 before
				// the new one is added.
				Items.RemoveRange(0, Count / 2);
				// A reset is raised instead of per-item removals.
				NotifyRefreshList();
			}
		}

		/// <summary>
		/// Gets an enumerator that provides access to each of the items of this enumerable collection.
		/// </summary>
		public override IEnumerator<TItem> GetEnumerator() {
			return Items.GetEnumerator();
		}

		/// <summary>
		/// Searches for the next item after the specified item.
		/// </summary>
		/// <param name="item">The item whose successor to find.</param>
		/// <param name="getFirstIfNoNext"><c>True</c> if the first element should be returned if no successor were found, or <c>false</c> if not.  This is needed to travel around the list.</param>
		/// <returns>The next item or, if none, the first item when requested or the last item other than <paramref name="item"/>.</returns>
		public virtual TItem FindNext(TItem item, bool getFirstIfNoNext) {
			// Items are compared by reference.
			TItem firstItem = null, lastItem = null;
			bool foundItem = false;
			foreach (TItem candidateItem in this) {
				if (firstItem == null)
					firstItem = candidateItem;
				// Returns the item right after the first reference match.
				if (foundItem)
					return candidateItem;
				if (candidateItem == item)
					foundItem = true;
				else
					lastItem = candidateItem;
			}
			// With no successor the first item is returned, or the last item other than the given
			// one; null on an empty list.
			if (getFirstIfNoNext)
				return firstItem;
			return lastItem;
		}
		/// <summary>
		/// To be overriden by implementers that need to run validation before adding the item.
		/// 
		/// Called by <see cref="Add(TItem)"/> before anything else.
		/// </summary>
		public virtual void ValidateAdd(TItem item) {
		}

		/// <summary>
		/// Adds a new item to the list using an overridable validation mecanism.
		/// <para>If <see cref="CountLimit"/> is greater than <b>1</b> and the <see cref="Count"/> is greater than or equal to it, half of the
		/// current <see cref="Items"/> are removed before the item is added.</para>
		/// </summary>
		/// <exception cref="ValidationException">When the item is missing or fails validation.</exception>
		public virtual void Add(TItem item) {
			// Order matters: validation runs before trimming so a rejected item leaves the list
			// untouched.
			ValidationUtils.ObjectHasContent(item, nameof(item));
			ValidateAdd(item);
			MakeRoomWhenLimitExceeded();
			Items.Add(item);
			OnPropertyChanged(CountPropertyName);
			// The new item is always last, so its index is Count - 1.
			OnItemAdded(item, Count - 1);
		}

		/// <summary>
		/// Add all the items in the specified list to the end of this collection.
		/// </summary>
		/// <param name="items">The items to be added.</param>
		public void Add(KernelObservableList<TItem> items) {
			ValidationUtils.ObjectHasContent(items, nameof(items));
			foreach (TItem item in items)
				Add(item);
		}

		public override void Add(object item) {
			ValidationUtils.ObjectHasContent(item, nameof(item));
			var specificType = item.GetType();
			var genericType = typeof(TItem);
			// Rejects items whose runtime type is not TItem or derived from it, instead of failing
			// on the cast.
			if (!genericType.IsAssignableFrom(specificType))
				throw new ValidationException($"The type of the item to add to the list is \"{specificType.FullName}\" instead of (one derived from) \"{genericType.FullName}\".");
			Add((TItem)item);
		}
		/// <summary>
		/// Replaces <paramref name="oldItem"/> by <paramref name="newItem"/> if <paramref name="oldItem"/> is found by reference in the list, otherwise adds <paramref name="newItem"/>.
		/// </summary>
		/// <param name="oldItem"><c>null</c> or the instance in the <see cref="Items"/> to be replaced.</param>
		/// <param name="newItem">The item that replaces <paramref name="oldItem"/> or is added.</param>
		public void AddOrReplace(TItem oldItem, TItem newItem) {
			int index = -1;
			// A null old item always means adding.
			if (oldItem != null)
				index = FindIndex(oldItem);
			if (index >= 0) {
				// Replacing, not adding.
				ValidateAdd(newItem);
				Items[index] = newItem;
				// Count does not change on replace, but the notification is raised anyway.
				OnPropertyChanged(CountPropertyName);
				OnItemUpdated(oldItem, newItem, index, index);
			} else
				Add(newItem);
		}

		/// <summary>
		/// Removes the item at <paramref name="index"/>, checking that the index is within range.
		/// </summary>
		public virtual void RemoveAt(int index) {
			// Index must be between 0 and Count - 1.
			ValidationUtils.Integer(index, 0, Count - 1, nameof(index));
			TItem item = Items[index];
			Items.RemoveAt(index);
			OnPropertyChanged(CountPropertyName);
			OnItemRemoved(item, index);
		}

		/// <summary>
		/// Removes <paramref name="item"/>, checking for whether it exists in the list.
		/// <para>It will always notify a change of the <see cref="KernelObservableList{TItemType}.Count"/> unless <paramref name="item"/> is <c>null</c>.</para>
		/// </summary>
		public void RemoveItem(TItem item) {
			if (item == null)
				return;
			int index = FindIndex(item);
			// A missing item raises no removal event but Count is still announced.
			if (index >= 0) {
				Items.RemoveAt(index);
				OnItemRemoved(item, index);
			}
			OnPropertyChanged(CountPropertyName);
		}
		/// <summary>
		/// Removes all the items.
		/// </summary>
		public virtual void Clear() {
			// A single reset replaces per-item notifications.
			Items.Clear();
			NotifyRefreshList();
		}
		#endregion Functions
	}
}
