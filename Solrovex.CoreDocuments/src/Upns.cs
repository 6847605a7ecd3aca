using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
    /// <seealso cref="KernelSortedList{TKey, TValue, TKeyReadable}" />
    /// <see cref="Upn" />
    public class Upns : KernelSortedList<Locator, Upn>
    {
        /// <summary>
        /// Sorted and keyed by fingerprint. Two UPNs with the same fingerprint map to the same key.
        /// </summary>
        public Upns() : base(LocatorComparer.Instance) { }

        /// <summary>
        /// Gets the fingerprint of the passed upn.
        /// </summary>
        /// <param name="item">An Upn.</param>
        /// <seealso cref="KernelSortedList{TKey, TValue, TKeyReadable}" />
        /// <see cref="Locator" />
        /// <see cref="Solrovex.Kernel.ReadableSortedList{TKey, TItem}.SortMethod" />
        /// <see cref="Solrovex.Kernel.ReadableSortedList{TKey, TItem}.SortDirection" />
        public override Locator GetKey(Upn item)
        {
            ValidationUtils.ObjectHasContent(item, nameof(item));
            // The key is computed lazily from the UPN, so the first insert pays for the
            // fingerprint hash.
            return item.Fingerprint;
        }
    }
}
