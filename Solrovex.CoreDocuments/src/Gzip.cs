using Solrovex.Kernel;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Solrovex.CoreDocuments
{
    /// <summary>Compression algorithm implementing GZip.</summary>
    public class Gzip
      : CompressionAlg
    {
        #region Construction

        /// <summary>Constructs a compression algorithm instance.</summary>
        public Gzip()
          : base()
        {
            return;
        }

        #endregion


        #region Methods

        /// <summary>Compresses a buffer. The locks are already acquired.</summary>
        /// <param name="buffer">The buffer.</param>
        /// <returns>The compressed buffer.</returns>
        public override byte[] Compress(byte[] buffer)
        {
            ValidationUtils.ArrayHasContent(buffer, nameof(buffer));
            using (MemoryStream ms = new MemoryStream())
            {
                // The GZip stream must be disposed before reading the memory stream, because
                // disposal flushes the final block and trailer; reading inside this block would
                // return truncated data.
                using (GZipStream gzip = new GZipStream(ms, CompressionMode.Compress))
                {
                    gzip.Write(buffer, 0, buffer.Length);
                }
                // ToArray still works after the GZip stream closed the memory stream, so the
                // compressed bytes stay readable here.
                return ms.ToArray();
            }
        }

        /// <summary>De-compresses a buffer. The locks are already acquired.</summary>
        /// <param name="buffer">The buffer.</param>
        /// <returns>The de-compressed buffer.</returns>
        public override byte[] Decompress(byte[] buffer)
        {
            ValidationUtils.ArrayHasContent(buffer, nameof(buffer));
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                using (MemoryStream decompressedMs = new MemoryStream())
                {
                    using (GZipStream gzip = new GZipStream(ms, CompressionMode.Decompress))
                    {
                        // Data that is not valid GZip throws here; an empty input never gets this
                        // far because it is rejected above.
                        gzip.CopyTo(decompressedMs);
                    }
                    return decompressedMs.ToArray();
                }
            }
        }

        #endregion
    }
}
