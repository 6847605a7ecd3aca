/*
 * Null-safe extension checks for whether an array holds elements; null and zero-length arrays both
 * count as having no content.
 */
using System;

namespace Solrovex.Kernel
{
    public static class ArrayUtils
    {
        public static bool HasContent(this Array array)
        {
            // Null short-circuits before Length is read, so a null array gives false instead of
            // throwing.
            return (array != null && array.Length > 0);
        }

        /// <summary>
        /// Null and empty are treated alike.
        /// </summary>
        public static bool NoContent(this Array array)
        {
            return (array == null || array.Length <= 0);
        }
    }
}
