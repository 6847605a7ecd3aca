/*
 * Forwards hashing, equality and ordering of Tuple values to the first Tuple's own GetHashCode,
 * Equals and Compare, through one shared instance. The first argument is checked for null through
 * ValidationUtils; the second is passed on as given.
 */
using System;

namespace Solrovex.Kernel
{
    /// <summary>
    /// Provides a comparer for tuples.
    /// </summary>
    public class TupleComparer : IItemEqualityComparer<Tuple>
    {
        private static readonly TupleComparer _Instance = new TupleComparer();

        public static TupleComparer Instance { get { return _Instance; } }

        #region Methods

        public int GetHashCode(Tuple tuple)
        {
            ValidationUtils.ObjectHasContent(tuple, "tuple");

            return tuple.GetHashCode();
        }

        public bool Equals(Tuple tuple1, Tuple tuple2)
        {
            ValidationUtils.ObjectHasContent(tuple1, "tuple1");

            return tuple1.Equals(tuple2);
        }

        public int Compare(Tuple tuple1, Tuple tuple2)
        {
            ValidationUtils.ObjectHasContent(tuple1, "tuple1");

            return tuple1.Compare(tuple2);
        }

        #endregion Methods
    }
}
