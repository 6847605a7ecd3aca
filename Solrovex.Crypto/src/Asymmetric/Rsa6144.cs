/*
 * Fixes RsaAlg to 6144 bits, so AlgSizeBytes is 768 and MaxProcessableSizeBytes is 767, with its
 * own expiration time.
 */
using System;

namespace Solrovex.Crypto.Asymmetric
{
    public class Rsa6144 : RsaAlg
    {
        #region RsaAlg

        #region UniversalNodeProperty

        public override int AlgSizeBits
        {
            get { return 6144; }
        }

        public override DateTime ExpirationTime
        {
            get { return new DateTime(2045, 1, 1); }
        }

        #endregion

        #region MethodKey

        /// <summary>
        /// Creates a new Rsa6144 and copies this instance's public key into it, so the result has
        /// the same size.
        /// </summary>
        public override AsymmAlg GetPublicAlg()
        {
            var rsaAlg = new Rsa6144();
            CopyPublicKeyTo(rsaAlg);
            return rsaAlg;
        }

        #endregion

        #endregion
    }
}
