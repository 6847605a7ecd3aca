/*
 * Treats two objects as equal only when they are the same instance, ignoring any overridden
 * Equals, through one shared instance usable wherever an EqualityComparer<object> is accepted.
 */
using System.Collections.Generic;

namespace Solrovex.Kernel
{
    public class ReferenceComparer : EqualityComparer<object>
    {
        private static readonly ReferenceComparer _Instance = new ReferenceComparer();

        public static ReferenceComparer Instance { get { return _Instance; } }

        #region Methods

        /// <summary>
        /// Arguments that are equal by reference are one object and so share its hash code, which
        /// keeps hashing consistent with Equals.
        /// </summary>
        public override int GetHashCode(object data)
        {
            return data.GetHashCode();
        }

        /// <summary>
        /// Use the method ReferenceEquals instead of equal signs.
        /// </summary>
        /// <param name="object1"></param>
        /// <param name="object2"></param>
        /// <returns></returns>
        public override bool Equals(object object1, object object2)
        {
            return object.ReferenceEquals(object1, object2);
        }

        #endregion Methods
    }
}
