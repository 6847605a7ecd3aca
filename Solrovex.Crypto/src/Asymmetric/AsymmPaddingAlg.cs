/*
 * Abstract base for padding algorithms that holds a text encoding and a hash algorithm, both
 * marked for serialization. The protected setters reject missing values, so the public constructor
 * fails if either argument has no content. The protected parameterless constructor skips the
 * setters and leaves both properties null.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Crypto.Hash;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Crypto.Asymmetric
{
    public abstract class AsymmPaddingAlg :
        IImmutableAlgorithm,
        IExpirableAlgorithm,
        IPortableType
    {
        #region IExpirableAlgorithm

        public abstract DateTime ExpirationTime { get; }

        #endregion

        #region AsymmPaddingAlg

        #region UniversalNode

        [Serialize]
        public TextEncoding TextEncoding
        {
            get { return _TextEncoding; }
            protected set
            {
                // Validation happens in the setter, so it applies to every assignment, including
                // the one in the public constructor.
                ValidationUtils.ObjectHasContent(value, nameof(TextEncoding));
                _TextEncoding = value;
            }
        }

        private TextEncoding _TextEncoding;

        /// <summary>
        /// The hash algorithm used in padding.
        /// </summary>
        [Serialize]
        public HashAlg HashAlg
        {
            get { return _HashAlg; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(HashAlg));
                _HashAlg = value;
            }
        }

        private HashAlg _HashAlg;

        #endregion

        #region MethodConstructor

        /// <summary>
        /// Leaves TextEncoding and HashAlg unset; no validation runs on this path.
        /// </summary>
        protected AsymmPaddingAlg()
        {

        }

        public AsymmPaddingAlg(TextEncoding textEncoding, HashAlg hashAlg)
        {
            this.TextEncoding = textEncoding;
            this.HashAlg = hashAlg;
        }

        #endregion

        #endregion 
    }
}
