using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Storehouse
{
    /// <summary>
    /// Storehouse entropy; the instance locator is predefined
    /// </summary>
    public class StorehouseEntropy: Sheaf
    {
        /// <summary>
        /// The text, encoded with KernelUtils.GetDeepTextEncoding, of the predefined instance locator
        /// </summary>
        public const string PredefinedInstanceLocatorText = "Storehouse entropy";

        /// <summary>
        /// The <see cref="PredefinedInstanceLocator"/> internal storage
        /// </summary>
        private static Locator _PredefinedInstanceLocator;

        /// <summary>
        /// The <see cref="EntropyAlg"/> internal storage
        /// </summary>
        private EntropyAlg _EntropyAlg;

        /// <summary>
        /// This constructor is for serializable compliance and should not be used programmatically
        /// </summary>
        protected StorehouseEntropy(): base(PredefinedInstanceLocator)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="entropyAlg">The <see cref="EntropyAlg"/> to use</param>
        public StorehouseEntropy(EntropyAlg entropyAlg): base(PredefinedInstanceLocator)
        {
            // Goes through the setter, so a null or empty entropy is rejected at construction.
            EntropyAlg = entropyAlg;
        }

        /// <summary>
        /// The predefined locator of this instance
        /// </summary>
        public static Locator PredefinedInstanceLocator
        {
            get
            {
                // Lazily built once and cached; the check is not synchronized, so concurrent first
                // calls may each build an equal locator and the last one written wins.
                if (_PredefinedInstanceLocator == null)
                {
                    // The locator bytes come from the fixed text, so every store finds its entropy
                    // record under the same locator.
                    _PredefinedInstanceLocator = new Locator(
                        KernelUtils.GetDeepTextEncoding().TextToArray(PredefinedInstanceLocatorText, false));
                }

                return _PredefinedInstanceLocator;
            }
        }

        /// <summary>
        /// The entropy to be periodically saved and merged into the <see cref="EntropyPool"/>
        /// </summary>
        [Serialize]
        public EntropyAlg EntropyAlg
        {
            get
            {
                return _EntropyAlg;
            }

            set
            {
                // The entropy is required because it is merged into the pool on each update.
                ValidationUtils.ObjectHasContent(value, "EntropyAlg");
                _EntropyAlg = value;
            }
        }
    }
}
