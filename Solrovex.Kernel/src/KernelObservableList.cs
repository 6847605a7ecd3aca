namespace Solrovex.Kernel {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.ComponentModel;
	using Solrovex.Kernel.Serialization;

	/// <summary>
	/// Root type of lower layer implementation of lists that otherwise don't implement <see cref="IBindingList"/>.
	/// </summary>
	public abstract class KernelObservableList<TItem> : NotifyPropertyChanged, INotifyCollectionChanged, IKernelObservableList, IItemTypeAwareList, IDocument, IPortableType, IEnumerable<TItem> where TItem : class {

		/// <summary>
		/// The name of the <see cref="Count"/> property.
		/// </summary>
		public const string CountPropertyName = "Count";
		#region Constructors/Destructors
		protected KernelObservableList() {
		}

		/// <summary>
		/// Initializes a list that is full of the items of the supplied list.
		/// </summary>
		public KernelObservableList(KernelObservableList<TItem> items) {
			// Items are added one by one through the abstract Add, so derived validation runs per
			// item.
			ValidationUtils.ObjectHasContent(items, nameof(items));
			foreach (TItem item in items)
				Add(item);
		}
		#endregion Constructors/Destructors
		#region Events
		/// <summary>
		/// Notifies clients that the collection is changing.
		/// </summary>
		public event NotifyCollectionChangedEventHandler CollectionChanged;
		#endregion Events
		#region Properties
		/// <summary>
		/// Gets a value indicating whether item changed notifications are enabled.
		/// </summary>
		protected bool HasCollectionChanged => CollectionChanged != null;

		/// <summary>
		/// Gets the declared type of the items in the collection.
		/// </summary>
		public Type ItemDeclaredType => typeof(TItem);
		#endregion Properties
		#region Functions
		protected virtual void OnListReset() {
			// No event is raised without listeners or while notifications are frozen.
			if (!HasCollectionChanged || FrozenCollectionChangedNotifications)
				return;
			var eventArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
			CollectionChanged(this, eventArgs);
		}
		protected virtual void OnItemAdded(TItem addedItem, int addedItemIndex) {
			if (!HasCollectionChanged || FrozenCollectionChangedNotifications)
				return;
			var eventArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, addedItem, addedItemIndex);
			CollectionChanged(this, eventArgs);
		}
		protected virtual void OnItemUpdated(TItem oldItem, TItem newItem, int oldItemIndex, int newItemIndex) {
			if (!HasCollectionChanged || FrozenCollectionChangedNotifications)
				return;
			NotifyCollectionChangedEventArgs eventArgs;
			// A changed index reports Move, otherwise Replace at the same position.
			if (oldItemIndex != newItemIndex)
				eventArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, newItem, newItemIndex, oldItemIndex);
			else
				eventArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newItem, oldItem, oldItemIndex);
			CollectionChanged(this, eventArgs);
		}
		protected virtual void OnItemRemoved(TItem removedItem, int removedItemIndex) {
			if (!HasCollectionChanged || FrozenCollectionChangedNotifications)
				return;
			var eventArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removedItem, removedItemIndex);
			CollectionChanged(this, eventArgs);
		}

		/// <summary>
		/// Notifies clients that the collection has changed.  Should be called by implementers whenever a batch collection change is made (e.g. - list initialized, column sorted).
		/// </summary>
		public void NotifyRefreshList() {
			// Count is announced before the reset so listeners read the new size.
			OnPropertyChanged(CountPropertyName);
			OnListReset();
		}
		/// <summary>
		/// Freezes or unfreezes notifications of changes to the collection.  When notifications are unfrozen, a
		/// notification of reset is passed to the listeners, forcing them to update.
		/// </summary>
		public override void FreezeCollectionChangedNotifications(bool freeze) {
			base.FreezeCollectionChangedNotifications(freeze);
			// Unfreezing always raises a reset, since changes made while frozen were not
			// announced.
			if (!FrozenCollectionChangedNotifications)
				NotifyRefreshList();
		}
		/// <summary>
		/// Finds the <paramref name="item"/> by reference in the list.
		/// </summary>
		/// <returns>The index of <paramref name="item"/> in the collection or -1 if <paramref name="item"/> should exist but doesn't.</returns>
		public int FindIndex(TItem item) {
			int i = 0;
			// Compares by reference, so an equal but distinct item yields -1.
			foreach (TItem candidateItem in this) {
				if (candidateItem == item)
					return i;
				++i;
			}
			return -1;
		}
		#endregion Functions
		#region Abstracts
		/// <summary>
		/// Gets the count of items in the collection.
		/// </summary>
		public abstract int Count { get; }

		/// <summary>
		/// Gets an enumerator that provides access to each of the items of this enumerable collection.
		/// </summary>
		public abstract IEnumerator<TItem> GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		/// <summary>
		/// Adds a new item to the list.
		/// </summary>
		public abstract void Add(object item);
		#endregion Abstracts
	}
}
