/*
 * Supplies hashing, equality and ordering for Int64 values through one shared instance. Each
 * member delegates to Int64's built-in operations, so Equals and GetHashCode agree, and Compare
 * returns a negative, zero or positive result.
 */
using System;

namespace Solrovex.Kernel
{
    public class Int64Comparer : IItemEqualityComparer<Int64>
    {
        private static readonly Int64Comparer _Instance = new Int64Comparer();

        public static Int64Comparer Instance { get { return _Instance; } }

        #region Methods

        public int GetHashCode(Int64 integer)
        {
            return integer.GetHashCode();
        }

        public bool Equals(Int64 integer1, Int64 integer2)
        {
            return integer1 == integer2;
        }

        public int Compare(Int64 integer1, Int64 integer2)
        {
            return integer1.CompareTo(integer2);
        }

        #endregion Methods
    }
}
