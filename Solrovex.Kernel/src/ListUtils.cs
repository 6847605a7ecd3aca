/*
 * Emptiness checks for collections and KernelObservableList that accept null, plus an
 * element-by-element equality test for two observable lists using a comparer supplied by the
 * caller.
 */
using System.Collections;

namespace Solrovex.Kernel
{
    public static class ListUtils
    {
        /// <summary>
        /// Null counts as empty, so HasContent(null) is false and NoContent(null) is true.
        /// </summary>
        public static bool HasContent(this IKernelObservableList list)
        {
            return (list != null && list.Count > 0);
        }
        public static bool HasContent(this ICollection list)
        {
            return (list != null && list.Count > 0);
        }

        public static bool NoContent(this IKernelObservableList list)
        {
            return (list == null || list.Count <= 0);
        }

        public static bool NoContent(this ICollection list)
        {
            return (list == null || list.Count <= 0);
        }

        /// <summary>
        /// Two null lists are equal, and one null list is not; otherwise the counts must match and
        /// the items are compared in pairs in enumeration order.
        /// </summary>
        public static bool Equals<TItem>(KernelObservableList<TItem> list1, KernelObservableList<TItem> list2, System.Func<TItem, TItem, bool> areItemsEqual)
            where TItem : class
        {
            ValidationUtils.ObjectHasContent(areItemsEqual, "areItemsEqual");
            if (list1 == null)
            {
                return (list2 == null);
            }
            if (list2 == null)
            {
                return false;
            }
            if (list1.Count != list2.Count)
            {
                return false;
            }
            var enumerator2 = list2.GetEnumerator();
            foreach (TItem item1 in list1)
            {
                // Returns false if list2 yields fewer items than its Count reported.
                if (!enumerator2.MoveNext())
                {
                    return false;
                }
                if (!areItemsEqual(item1, enumerator2.Current))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
