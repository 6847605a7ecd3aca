using System;

namespace Solrovex.Controls
{
    /// <summary>
    /// Marks a class to be registered for the application
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public abstract class ViewRegistrationAttribute : Attribute
    {
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        protected ViewRegistrationAttribute()
        {
        }

        /// <summary>
        /// Creates a new instance
        /// </summary>
        /// <param name="sortKey">A unique SortKey for this registration</param>
        public ViewRegistrationAttribute(string sortKey)
        {
            // The key must be unique across registrations of the same attribute type, since the
            // collection keys on it.
            SortKey = sortKey;
        }

        private string _SortKey;
        /// <summary>
        /// gets or sets the SortKey of this registration
        /// </summary>
        public string SortKey
        {
            get { return _SortKey; }
            set
            {
                // Checked in the setter so a named-argument assignment in the attribute usage is
                // validated too.
                Solrovex.Kernel.ValidationUtils.TextHasContent(value, "SortKey");
                _SortKey = value;
            }
        }
    }
}
