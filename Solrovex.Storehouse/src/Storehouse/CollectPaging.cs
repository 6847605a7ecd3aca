using System.Linq;
using Solrovex.Kernel;

namespace Solrovex.Storehouse
{
    /// <summary>
    /// Collect entries paging
    /// </summary>
    public class CollectPaging
    {
        /// <summary>
        /// The NewestFirst field internal storage
        /// </summary>
        private bool _NewestFirst;

        /// <summary>
        /// The Offset field internal storage
        /// </summary>
        private int _Offset;

        /// <summary>
        /// The Count field internal storage
        /// </summary>
        private int _Count;

        /// <summary>
        /// Constructor
        /// </summary>
        public CollectPaging()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="newestFirst">The <see cref="NewestFirst"/> to use</param>
        /// <param name="offset">The <see cref="Offset"/> to use</param>
        /// <param name="count">The <see cref="Count"/> to use</param>
        public CollectPaging(bool newestFirst, int offset, int count)
        {
            // Properties are assigned through their setters so the range checks below also apply
            // to constructed instances; a negative offset or a count below 1 throws here.
            NewestFirst = newestFirst;
            Offset      = offset;
            Count       = count;
        }

        /// <summary>
        /// Specifies if the order is from the newest to the oldest
        /// </summary>
        public bool NewestFirst
        {
            get
            {
                return _NewestFirst;
            }

            protected set
            {
                _NewestFirst = value;
            }
        }

        /// <summary>
        /// The offset of the first entry
        /// </summary>
        public int Offset
        {
            get
            {
                return _Offset;
            }

            protected set
            {
                // Zero is allowed and means start at the first entry in the chosen order.
                ValidationUtils.Integer(value, 0, int.MaxValue, "Offset");
                _Offset = value;
            }
        }

        /// <summary>
        /// The number of entries to collect
        /// </summary>
        public int Count
        {
            get
            {
                return _Count;
            }

            protected set
            {
                // At least one entry must be requested; a zero-size page is rejected rather than
                // returning nothing.
                ValidationUtils.Integer(value, 1, int.MaxValue, "Count");
                _Count = value;
            }
        }

        /// <summary>
        /// Modifies the <see cref="Offset"/> by the given <paramref name="shift"/>
        /// </summary>
        /// <param name="shift">The shift entries</param>
        public void ModifyOffset(int shift)
        {
            // checked turns an int overflow into an exception instead of wrapping to a negative
            // value; the setter then rejects any result below zero, so shifting offset 5 by -6
            // throws.
            Offset = checked(Offset + shift);
        }
    }
}
