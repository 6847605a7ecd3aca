/*
 * Abstract observable list that stores its items in the dictionary Items under the key that GetKey
 * computes, so key lookups are direct and enumeration follows Items.Values. Adds and replacements
 * go through Add(TItem, bool), and removals through Remove(TKey). These run the validation hooks,
 * keep Items and the Count property in step, and, when listeners are attached and notifications
 * are not frozen, use FindIndex to report item positions. Items is never assigned in this class,
 * and Comparer only from the constructor argument, so derived types must provide both before use.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Solrovex.Kernel {

  /*****************************************************************************
   * Class: KernelKeyedList
   * Role:
   *   
   * Notes:
   *   The items of this list are indexed by keys. Each key must be unique
   *   in the list, otherwise an exception will be raised when trying to add
   *   an item whose key already exists in the list.
   *   The keys are not necessarily comparable, since the list should be able
   *   to contain only items which are equal with one another.
   *   
   ****************************************************************************/
  public abstract class KernelKeyedList<TKey,TItem>: KernelObservableList<TItem>
  where TItem: class {

    // Constructors /////////////////////////////////////////////////////////

    protected KernelKeyedList() {}


    /// <summary>
    /// The comparer is required here; the parameterless constructor leaves Comparer unset, and
    /// FindNext and FindPrevious depend on it.
    /// </summary>
    protected KernelKeyedList(IEqualityComparer<TKey> comparer) {
      ValidationUtils.ObjectHasContent(comparer, "comparer");
      Comparer = comparer;
    }


    // Properties ///////////////////////////////////////////////////////////

    protected IEqualityComparer<TKey> Comparer;


    /// <summary>
    /// Backing store owned by derived types, which may replace it entirely, as the size-limited
    /// dictionary does.
    /// </summary>
    protected IDictionary<TKey,TItem> Items;


    /// <summary>
    /// A missing key yields null rather than an exception; Find, FindByItem and AddOnlyNew rely on
    /// this, and Add rejects null items so null always means absent.
    /// </summary>
    public virtual TItem this[TKey key] {
      get {
        TItem item;
        if (!Items.TryGetValue(key, out item)) {
          return null;
        }
        return item;
      }
    }


    public override int Count {
      get {
        int result = Items.Count;
        return result;
      }
    }


    private bool _UpdateIfSameKey;
    /// <summary>
    /// Default behaviour for the Add overloads without a flag: when false, adding an existing key
    /// throws.
    /// </summary>
    public bool UpdateIfSameKey {
      get {
        return _UpdateIfSameKey;
      }
      set {
        _UpdateIfSameKey = value;
      }
    }


    // Methods //////////////////////////////////////////////////////////////

    public abstract TKey GetKey(TItem item);


    /// <summary>
    /// Override to change the exception thrown for a duplicate key when updating is not allowed.
    /// </summary>
    protected virtual BaseException GetAlreadyExistingKeyException(TKey key, TItem item) {
      return new ValidationException(string.Format("An item with the key \"{0}\" already exists in the list.", key));
    }


    /// <summary>
    /// Called on every add before anything changes; throwing here aborts the add and leaves the
    /// list untouched.
    /// </summary>
    protected virtual void ValidateAddOrUpdate(TItem item) {
    }


    /// <summary>
    /// Called only when an existing item is about to be replaced, again before any change.
    /// </summary>
    protected virtual void ValidateUpdate(TItem existingItem, TItem newItem) {
    }


    public override IEnumerator<TItem> GetEnumerator() {
      return Items.Values.GetEnumerator();
    }


    public virtual bool ContainsKey(TKey key) {
      bool result = Items.ContainsKey(key);
      return result;
    }


    /// <summary>
    /// Matches by key only, so a different object with the same key counts as contained.
    /// </summary>
    public virtual bool ContainsItem(TItem item) {
      TKey key = GetKey(item);
      bool result = Items.ContainsKey(key);
      return result;
    }


    public virtual TItem Find(TKey key) {
      TItem result = this[key];
      return result;
    }


    public virtual TItem FindByItem(TItem item) {
      ValidationUtils.ObjectHasContent(item, "item");

      TKey key = GetKey(item);
      TItem result = this[key];
      return result;
    }


    /// <summary>
    /// Example with items A, B, C: for A it returns B. For C it returns A when getFirstIfNoNext is
    /// set, otherwise B, the last item whose key did not match.
    /// </summary>
    public virtual TItem FindNext(TItem item, bool getFirstIfNoNext) {
      TKey key = GetKey(item);
      TItem firstItem = null;
      TItem prevItem = null;

      // It has to parse the items in order to determine whether this item is
      // the ultimate one and, optionally, return the first item.
      bool found = false;
      foreach (TItem currentItem in this) {
        if (firstItem == null) {
          firstItem = currentItem;
        }
        if (found) {
          return currentItem;
        }
        if (Comparer.Equals(GetKey(currentItem), key)) {
          found = true;
        } else {
          prevItem = currentItem;
        }
      }

      if (!getFirstIfNoNext) {
        return prevItem;
      }

      // If no next item was found and the flag requires to return the first,
      // rewind the list.
      return firstItem;
    }


    /// <summary>
    /// Example with items A, B, C: for B it returns A. For A it returns C when getLastIfNoPrevious
    /// is set, otherwise null.
    /// </summary>
    public virtual TItem FindPrevious(TItem item, bool getLastIfNoPrevious) {
      TKey key = GetKey(item);
      TItem lastItem = null;
      TItem previousItem = null;

      // It has to parse the items in order to determine whether this item is
      // the ultimate one and, optionally, return the last item.
      foreach (TItem currentItem in this) {
        if (Comparer.Equals(GetKey(currentItem), key)) {
          return previousItem == null ? (getLastIfNoPrevious ? GetLastItem() : null) : previousItem;
        }
        
        previousItem = currentItem;
      }

      if (!getLastIfNoPrevious) {
        return previousItem;
      }

      return lastItem;
    }


    /// <summary>
    /// Scans the given list in its order and returns this list's stored item, not the argument's,
    /// for the first key present.
    /// </summary>
    public virtual TItem FindAny(KernelObservableList<TItem> items) {
      ValidationUtils.ObjectHasContent(items, "items");

      foreach (TItem item in items) {
        TKey key = GetKey(item);
        TItem existingItem = this[key];

        if (existingItem != null) {
          return existingItem;
        }
      }
      return null;
    }


    /// <summary>
    /// Snapshot in enumeration order; later changes to the list do not affect the returned array.
    /// </summary>
    public TItem[] GetItems() {
      int resultSize = Items.Count;
      TItem[] result = new TItem[resultSize];

      int index = 0;
      foreach (TItem item in this) {
        result[index] = item;
        index++;
      }

      return result;
    }


    /// <summary>
    /// The Count guard ensures MoveNext lands on an element; "first" means first in Items.Values
    /// order.
    /// </summary>
    public TItem GetFirstItem() {
      if (Count <= 0) {
        return null;
      }

      IEnumerator enumerator = GetEnumerator();
      enumerator.Reset();
      enumerator.MoveNext();

      TItem result = enumerator.Current as TItem;
      return result;
    }


    /// <summary>
    /// Walks the whole enumeration, so the cost grows with Count.
    /// </summary>
    public TItem GetLastItem() {
      if (Count <= 0) {
        return null;
      }

      IEnumerator enumerator = GetEnumerator();
      enumerator.Reset();

      TItem result = null;
      while (enumerator.MoveNext()) {
        result = enumerator.Current as TItem;
      }

      return result;
    }


    public virtual void Add(TItem item, bool updateIfSameKey) {
      ValidationUtils.ObjectHasContent(item, "item");

      ValidateAddOrUpdate(item);

      TKey key = GetKey(item);

      // Presence is computed once, before either branch changes Items.
      bool contains = Items.ContainsKey(key);

      if (updateIfSameKey) {
        if (contains) {

          TItem existingItem = Items[key];

          ValidateUpdate(existingItem, item);

          if (HasCollectionChanged && !FrozenCollectionChangedNotifications) {
            // The old item's index is read before replacement because it can no longer be found
            // afterwards; the new index is read after storing, since ordering may place it
            // elsewhere.
            int removedItemIndex = FindIndex(existingItem);
            if (removedItemIndex < 0) {
              throw new ValidationException(string.Format("The item with the key \"{0}\" is missing even tough it was just found.", key));
            }

            Items[key] = item;

            int addedItemIndex = FindIndex(item);
            if (addedItemIndex < 0) {
              // At this point the replacement is already stored.
              throw new ValidationException(string.Format("The item with the key \"{0}\" is missing even tough it was just added.", key));
            }

            // No Count notification, because replacing keeps the number of items unchanged.
            OnItemUpdated(existingItem, item, removedItemIndex, addedItemIndex);

          } else {

            Items[key] = item;
          }

        } else {

          Items.Add(key, item);

          if (HasCollectionChanged && !FrozenCollectionChangedNotifications) {
            int addedItemIndex = FindIndex(item);
            if (addedItemIndex < 0) {
              throw new ValidationException(string.Format("The item with the key \"{0}\" is missing even tough it was just added.", key));
            }

            OnItemAdded(item, addedItemIndex);
          }
          // Raised even when collection-change notifications are frozen, since it sits outside
          // that condition.
          OnPropertyChanged(CountPropertyName);
        }
        return;
      }

      // No update.

      if (contains) {
        // The duplicate is detected before storing, so the list stays unchanged when this throws.
        throw GetAlreadyExistingKeyException(key, item);
      } 

      Items.Add(key, item);

      if (HasCollectionChanged && !FrozenCollectionChangedNotifications) {
        int addedItemIndex = FindIndex(item);
        if (addedItemIndex < 0) {
          throw new ValidationException(string.Format("The item with the key \"{0}\" is missing even tough it was just added.", key));
        }

        OnItemAdded(item, addedItemIndex);
      }
      OnPropertyChanged(CountPropertyName);
    }


    public void Add(TItem item) {
      Add(item, UpdateIfSameKey);
    }


    public void Add(KernelObservableList<TItem> items, bool updateIfSameKey) {
      ValidationUtils.ObjectHasContent(items, "items");

      foreach (TItem item in items) {
        Add(item, updateIfSameKey);
      }
    }


    public void Add(KernelObservableList<TItem> items) {
      Add(items, UpdateIfSameKey);
    }


    /// <summary>
    /// Non-generic entry point: accepts TItem or a derived type, then follows UpdateIfSameKey like
    /// Add(TItem).
    /// </summary>
    public override void Add(object item) {
      ValidationUtils.ObjectHasContent(item, "item");

      Type type = item.GetType();
      Type inputType = typeof(TItem);
      if (!inputType.IsAssignableFrom(type)) {
        throw new ValidationException(string.Format("The type of the item to add to the list is \"{0}\" instead of (one derived from) \"{1}\".", type.FullName, inputType.FullName));
      }

      Add((TItem)item);
    }


    /// <summary>
    /// Returns the stored item when the key is present, leaving the list unchanged, or null after
    /// adding the argument; the earlier lookup means Add cannot meet a duplicate.
    /// </summary>
    public TItem AddOnlyNew(TItem item) {
      TKey key = GetKey(item);
      TItem existingItem = this[key];

      if (existingItem != null) {
        return existingItem;
      }

      Add(item, false);
      return null;
    }


    public void AddOnlyNew(KernelObservableList<TItem> items) {
      ValidationUtils.ObjectHasContent(items, "items");

      foreach (TItem item in items) {
        AddOnlyNew(item);
      }
    }


    public virtual void AddOrUpdate(TItem item) {
      Add(item, true);
    }


    /// <summary>
    /// The old item is removed first, or skipped when null; if newItem's key is still present and
    /// UpdateIfSameKey is false, Add throws after that removal.
    /// </summary>
    public void AddOrReplace(TItem oldItem, TItem newItem) {
      RemoveItem(oldItem);
      Add(newItem);
    }


    /// <summary>
    /// Only keys missing here are copied, so on a conflict this list's item wins.
    /// </summary>
    public void Merge(KernelKeyedList<TKey,TItem> list) {
      ValidationUtils.ObjectHasContent(list, "list");

      foreach (TItem item in list) {
        TKey key = GetKey(item);
        if (Find(key) == null) {
          Add(item);
        }
      }
    }


    public virtual TItem Remove(TKey key) {
      // A null key is rejected; a key that is not present returns null without notifications.
      ValidationUtils.ObjectHasContent(key, "key");

      if (!Items.ContainsKey(key)) {
        return null;
      }

      TItem result = Items[key];

      if (HasCollectionChanged && !FrozenCollectionChangedNotifications) {
        // The index is read before removal, since FindIndex cannot locate the item afterwards.
        int index = FindIndex(result);
        if (index < 0) {
          throw new ValidationException(string.Format("The item with the key \"{0}\" is missing even tough it was just found.", key));
        }

        Items.Remove(key);

        OnItemRemoved(result, index);

      } else {

        Items.Remove(key);
      }

      OnPropertyChanged(CountPropertyName);

      return result;
    }


    public TItem RemoveItem(TItem item) {
      if (item == null) {
        return null;
      }

      TItem result = Remove(GetKey(item));
      return result;
    }


    /// <summary>
    /// Raises one refresh notification instead of a removal event per item.
    /// </summary>
    public virtual void Clear() {
      Items.Clear();

      NotifyRefreshList();
    }


  }

}
