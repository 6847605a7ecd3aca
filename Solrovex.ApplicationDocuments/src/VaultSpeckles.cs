using Solrovex.Kernel;

namespace Solrovex.ApplicationDocuments
{
    /// <summary>
    /// <para>Represents a sorted list of <see cref="VaultSpeckle"/> instances.</para>
    /// </summary>
    /// <remarks>
    /// <para>The list is sorted by the value of <see cref="VaultSpeckle.SortKey"/>.</para>
	/// <para><see cref="VaultSpeckles"/> is not threadsafe.</para>
    /// </remarks>
    public class VaultSpeckles : KernelSortedList<Tuple, VaultSpeckle>
    {
        /// <summary>
        /// <para>Initializes a new instance of the <see cref="VaultSpeckles"/> class.</para>
        /// </summary>
        public VaultSpeckles()
            : base(TupleComparer.Instance)
        {
        }

        /// <summary>
        /// <para>Gets a key used to sort <paramref name="item"/>.</para>
        /// </summary>
        /// <param name="item">Item to generate key for.</param>
        /// <returns>
        /// <para>A key to the corresponding to the search key value.</para>
        /// </returns>
        public override Tuple GetKey(VaultSpeckle item)
        {
            // A null item would have no sort key and is rejected.
            ValidationUtils.ObjectHasContent(item, "item");

            return item.SortKey;
        }

        /// <summary>
        /// <para>Tries to find the vault identified by <paramref name="storehouseKey"/>.</para>
        /// </summary>
        /// <param name="storehouseKey">Locator of the vault within the vault storehouse.</param>
        /// <returns>
        /// <para>The <see cref="VaultSpeckle"/> instance corresponding to  
        /// <paramref name="storehouseKey"/> or <see langword="null"/> if no matching instance exists in  
        /// this list.</para>
        /// </returns>
        public VaultSpeckle FindByStorehouseKey(Locator storehouseKey)
        {
            ValidationUtils.ObjectHasContent(storehouseKey, "storehouseKey");

            // The search is linear because the list is ordered by the sort key, not by storehouse
            // key.
            foreach (VaultSpeckle vault in this)
            {
                // Returns the first vault with an equal storehouse key.
                if (vault.StorehouseKey.Equals(storehouseKey))
                    return vault;
            }

            return null;
        }
    }
}
