/*
 * Fixes RsaAlg to 4096 bits, so AlgSizeBytes is 512 and MaxProcessableSizeBytes is 511, with its
 * own expiration time.
 */
using System;

namespace Solrovex.Crypto.Asymmetric
{
    public class Rsa4096 : RsaAlg
    {
        #region RsaAlg

        #region UniversalNodeProperty

        public override int AlgSizeBits
        {
            get { return 4096; }
        }

        public override DateTime ExpirationTime
        {
            get { return new DateTime(2040, 1, 1); }
        }

        #endregion

        #region MethodKey

        /// <summary>
        /// Creates a new Rsa4096 and copies this instance's public key into it, so the result has
        /// the same size.
        /// </summary>
        public override AsymmAlg GetPublicAlg()
        {
            var rsaAlg = new Rsa4096();
            CopyPublicKeyTo(rsaAlg);
            return rsaAlg;
        }

        #endregion

        #endregion
    }
}
