namespace Solrovex.Kernel {
	using System.Collections.Generic;
	using Solrovex.Kernel.Serialization;

	/// <summary>
	/// Root type of ordered lower layer implementations of <see cref="KernelKeyedList{TKeyType,TItemType}"/>.  A key uniquely identifies each item.
	/// </summary>
	public abstract class KernelSortedList<TKey, TItem> : KernelKeyedList<TKey, TItem> where TItem : class {
		#region Constructors/Destructors
		protected KernelSortedList(IItemEqualityComparer<TKey> comparer) : base(comparer) {
			// Items are kept ordered by the key comparer, so indexes follow key order, not
			// insertion order.
			Items = new SortedList<TKey, TItem>(comparer);
		}
		#endregion Constructors/Destructors
		#region Functions

		/// <summary>
		/// Removes the element at the specified, zero-based, index of the <see cref="SortedList{TKey,TValue}"/>.
		/// </summary>
		/// <param name="index">The zero-based index of the element to remove.</param>
		public virtual void RemoveAt(int index) {
			// Out-of-range indexes, including any index on an empty list, fail validation before
			// removal.
			ValidationUtils.Integer(index, 0, Count - 1, nameof(index));
			var specializedItems = (SortedList<TKey, TItem>)(object)Items;
			// The item is read before removal so it can be passed to the removal event.
			TItem item = Items[specializedItems.Keys[index]];
			specializedItems.RemoveAt(index);
			OnPropertyChanged(CountPropertyName);
			OnItemRemoved(item, index);
		}
		#endregion Functions
	}
}
