/*
 * Keyed dictionary with a size cap. When an insert meets the limit, it keeps only the items whose
 * GetItemAge time lies after the midpoint between the earliest and latest times. If that still
 * leaves the list at the limit, it removes the first item, and then it adds or updates. Derived
 * types supply GetItemAge and may replace the pruning.
 */
using System;
using System.Collections.Generic;

namespace Solrovex.Kernel {

  /***************************************************************************
   * Class: KernelDictionaryWithLimit
   * Role:
   *   
   * Notes:
   *   
   **************************************************************************/
  public abstract class KernelDictionaryWithLimit<TKey,TItem>: KernelDictionary<TKey,TItem>
  where TItem: class {

    // Constructors /////////////////////////////////////////////////////////

    protected KernelDictionaryWithLimit(IEqualityComparer<TKey> comparer): base(comparer) {}


    // Methods //////////////////////////////////////////////////////////////

    protected abstract DateTime GetItemAge(TItem item);


    /// <summary>
    /// Example: times 10:00, 10:30 and 12:00 give a midpoint of 11:00, so only the 12:00 item is
    /// kept. If all times are equal, no item is strictly later and none is kept.
    /// </summary>
    protected virtual void MakeRoomWhenLimitExceeded(Dictionary<TKey,TItem> newItems) {
      DateTime youngAge = DateTime.MaxValue;
      DateTime oldAge = DateTime.MinValue;
      foreach (TItem item in this) {
        DateTime age = GetItemAge(item);

        if (age > oldAge) {
          oldAge = age;
        }

        if (age < youngAge) {
          youngAge = age;
        }
      }

      DateTime middleAge = youngAge.AddTicks((oldAge.Ticks - youngAge.Ticks) / 2);
      foreach (TItem item in this) {
        if (GetItemAge(item) > middleAge) {
          newItems.Add(GetKey(item), item);
        }
      }
    }


    public virtual void AddOrUpdateWithLimit(TItem item, int limit) {
      ValidationUtils.Integer(limit, 1, Int32.MaxValue, "limit");

      // The check runs before the add, so even an update of a key already present prunes when
      // Count is at the limit.
      if (Count >= limit) {
        Dictionary<TKey,TItem> newItems = new Dictionary<TKey,TItem>(Comparer);
        MakeRoomWhenLimitExceeded(newItems);
        // Swaps the whole backing dictionary at once and then raises a single refresh notification
        // instead of one removal event per item.
        Items = newItems;

        if (Count >= limit) {
          RemoveItem(GetFirstItem());
        }

        NotifyRefreshList();
      }

      AddOrUpdate(item);
    }


  }

}
