using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
    /// <summary>Compression algorithm.</summary>
    public abstract class CompressionAlg
      : IImmutableAlgorithm, IDocument
    {
        #region Methods

        /// <summary>Compresses a buffer. The locks are already acquired.</summary>
        /// <param name="buffer">The buffer.</param>
        /// <returns>The compressed buffer.</returns>
        public abstract byte[] Compress(byte[] buffer);

        /// <summary>De-compresses a buffer. The locks are already acquired.</summary>
        /// <param name="buffer">The buffer.</param>
        /// <returns>The de-compressed buffer.</returns>
        public abstract byte[] Decompress(byte[] buffer);

        #endregion
    }
}
