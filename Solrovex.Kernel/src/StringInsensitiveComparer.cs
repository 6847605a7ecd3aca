/*
 * Compares strings ordinally while ignoring case, for hashing, equality and ordering, through one
 * shared instance. All three members go through StringComparer.OrdinalIgnoreCase, so texts that
 * compare equal, such as Name and NAME, also hash alike.
 */
using System;

namespace Solrovex.Kernel
{
    /// <summary>
    /// Provides a culture and case insensitive text comparer tailored for the table data sets.
    /// </summary>
    public class StringInsensitiveComparer : IItemEqualityComparer<string>
    {
        private static readonly StringInsensitiveComparer _Instance = new StringInsensitiveComparer();

        public static StringInsensitiveComparer Instance { get { return _Instance; } }

        #region Methods

        public int GetHashCode(String text)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(text);
        }

        public bool Equals(String text1, String text2)
        {
            return StringComparer.OrdinalIgnoreCase.Equals(text1, text2);
        }

        public int Compare(String text1, String text2)
        {
            return StringComparer.OrdinalIgnoreCase.Compare(text1, text2);
        }

        #endregion Methods
    }
}
