using Solrovex.Kernel;

namespace Solrovex.ApplicationDocuments
{
    /// <summary>
    /// <para>Represents a list of <see cref="LetterSpeckle"/> instances.</para>
    /// </summary>
	/// <remarks>
	/// <para><see cref="LetterSpeckles"/> is not threadsafe.</para>
	/// </remarks>
    public class LetterSpeckles : KernelList<LetterSpeckle>
    {
        /// <summary>
        /// <para>Initializes a new instance of the <see cref="LetterSpeckles"/> class.</para>
        /// </summary>
        public LetterSpeckles()
        {
        }

        /// <summary>
        /// <para>Returns the letter speckle instance identified by <paramref name="storehouseKey"/>.</para>
        /// </summary>
        /// <param name="storehouseKey">Locator of the letter within the letter vault storehouse.</param>
        /// <returns>
        /// <para>The <see cref="LetterSpeckle"/> instance corresponding to <paramref name="storehouseKey"/> or
        /// <see langword="null"/> if the speckle is not found.</para>
        /// </returns>
        public LetterSpeckle FindByStorehouseKey(Locator storehouseKey)
        {
            // A null key is rejected before the linear scan.
            ValidationUtils.ObjectHasContent(storehouseKey, "storehouseKey");

            foreach (LetterSpeckle speckle in this)
            {
                // Returns the first letter with an equal key.
                if (speckle.StorehouseKey.Equals(storehouseKey))
                    return speckle;
            }

            return null;
        }
    }
}
