/*
 * Fixes RsaAlg to 2048 bits, so AlgSizeBytes is 256 and MaxProcessableSizeBytes is 255, with its
 * own expiration time.
 */
using System;

namespace Solrovex.Crypto.Asymmetric
{
    public class Rsa2048 : RsaAlg
    {
        #region RsaAlg

        #region UniversalNodeProperty

        public override int AlgSizeBits
        {
            get { return 2048; }
        }

        public override DateTime ExpirationTime
        {
            get { return new DateTime(2030, 1, 1); }
        }

        #endregion

        #region MethodKey

        /// <summary>
        /// Creates a new Rsa2048 and copies this instance's public key into it, so the result has
        /// the same size.
        /// </summary>
        public override AsymmAlg GetPublicAlg()
        {
            var rsaAlg = new Rsa2048();
            CopyPublicKeyTo(rsaAlg);
            return rsaAlg;
        }

        #endregion

        #endregion
    }
}
