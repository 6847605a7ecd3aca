/*
 * Supplies an integer comparer that tests equality with ==, hashes with int.GetHashCode and orders
 * with CompareTo, shared through one static instance created when the type loads.
 */
using System.Collections.Generic;

namespace Solrovex.Kernel
{
    /// <summary>Basic integer comparer.</summary>
    public class IntComparer : IItemEqualityComparer<int>
    {
        private static readonly IntComparer _Instance = new IntComparer();

        public static IntComparer Instance { get { return _Instance; } }

        #region IItemEqualityComparer<int>

        public int GetHashCode(int integer)
        {
            return integer.GetHashCode();
        } // GetHashCode()

        public bool Equals(int integer1, int integer2)
        {
            return integer1 == integer2;
        } // Equals()

        #endregion

        #region IComparer<int>

        /// <summary>
        /// The result is negative, zero or positive; comparing 3 with 7 gives a negative value.
        /// </summary>
        public int Compare(int integer1, int integer2)
        {
            return integer1.CompareTo(integer2);
        } // Compare() --int--

        #endregion

    } // IntComparer
}
