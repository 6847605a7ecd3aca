using System;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Tuple = Solrovex.Kernel.Tuple;

namespace Solrovex.ApplicationDocuments
{
    /// <summary>
    /// <para>Represents a base speckle for <see cref="Vault"/> instances.</para>
    /// </summary>
    public class VaultSpeckle : ViewSpeckle
    {
        /// <summary>
        /// <para>Initializes a new instance of the <see cref="VaultSpeckle"/> class.</para>
        /// </summary>
        protected VaultSpeckle()
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="VaultSpeckle"/> class.</para>
        /// </summary>
        /// <param name="storehouseKey">Value of <see cref="StorehouseKey"/> of this vault speckle.</param>
        /// <param name="sheafTypeName">Value of <see cref="SheafTypeName"/> of this vault speckle.</param>
        public VaultSpeckle(Locator storehouseKey, String sheafTypeName)
            : base(storehouseKey, sheafTypeName)
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="VaultSpeckle"/> class.</para>
        /// </summary>
        /// <param name="storehouseKey">Value of <see cref="StorehouseKey"/> of this vault speckle.</param>
        /// <param name="sheafTypeName">Value of <see cref="SheafTypeName"/> of this vault speckle.</param>
        /// <param name="loadedSpeckleFilters">Initial loaded speckle filters for this vault speckle.</param>
        public VaultSpeckle(Locator storehouseKey, String sheafTypeName, SpeckleFilters loadedSpeckleFilters)
            : base(storehouseKey, sheafTypeName, loadedSpeckleFilters)
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="VaultSpeckle"/> class.</para>
        /// </summary>
        /// <param name="sheaf">Sheaf to use to initialize this vault speckle.</param>
        public VaultSpeckle(ISheaf sheaf)
            : base(sheaf)
        {
        }

        /// <summary>
        /// <para>Gets entity name of the associated vault as loaded into this speckle instance.</para>
        /// </summary>
        public String EntityName
        {
            get
            {
                // Uses the Get form, so the entity name filter is expected to be loaded before
                // sorting.
                return GetLoadedSpeckleFilter<String>("Vault.EntityName#4");
            }
        }

        /// <summary>
        /// <para>Gets an instance that can be used as a key for a sort operation. Source properties in the
        /// following order: <see cref="EntityName"/>, <see cref="Speckle.CreationTime"/>, and
        /// <see cref="Speckle.StorehouseKey"/>.</para>
        /// </summary>
        public Tuple SortKey
        {
            get
            {
                // The storehouse key is last so vaults with equal names and creation times still
                // sort as distinct entries.
                return new Tuple(EntityName, CreationTime, StorehouseKey);
            }
        }
    }
}
