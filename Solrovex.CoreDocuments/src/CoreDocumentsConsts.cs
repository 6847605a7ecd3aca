using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
    /// <summary>
    /// Constants used for algorithm and document validation in Solrovex.CoreDocuments.
    /// </summary>
    public static class CoreDocumentsConsts
    {
        /// <summary>
        /// Limits used when validating speckle filters: the number of filters and the size of each
        /// value.
        /// </summary>
        public const int SpeckleFilterSizeMax = 16;
        public const int SpeckleFilterValueSizeMax = 1024;

        public const int DisalignmentSizeZenith = 1024;

        /// <summary>
        /// Symmetric key sizes run from 16 to 128, with 32 as the default.
        /// </summary>
        public const int SymmEncryptionKeySizeMin = 16;
        public const int SymmEncryptionKeySizeMax = 128;
        public const int SymmEncryptionKeySizeDef = 32;

        /// <summary>
        /// Upper bound on classifier length, applied when Prea generates a classifier.
        /// </summary>
        public const int UpnClassifierSizeMax = 128;
    }
}
