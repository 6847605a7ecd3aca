/*
 * Fixes RsaAlg to 3072 bits, so AlgSizeBytes is 384 and MaxProcessableSizeBytes is 383, with its
 * own expiration time.
 */
using System;

namespace Solrovex.Crypto.Asymmetric
{
    public class Rsa3072 : RsaAlg
    {
        #region RsaAlg

        #region UniversalNodeProperty

        public override int AlgSizeBits
        {
            get { return 3072; }
        }

        public override DateTime ExpirationTime
        {
            get { return new DateTime(2035, 1, 1); }
        }

        #endregion

        #region MethodKey

        /// <summary>
        /// Creates a new Rsa3072 and copies this instance's public key into it, so the result has
        /// the same size.
        /// </summary>
        public override AsymmAlg GetPublicAlg()
        {
            var rsaAlg = new Rsa3072();
            CopyPublicKeyTo(rsaAlg);
            return rsaAlg;
        }

        #endregion

        #endregion
    }
}
