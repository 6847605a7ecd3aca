/*
 * Fixes RsaAlg to 8192 bits, so AlgSizeBytes is 1024 and MaxProcessableSizeBytes is 1023, with its
 * own expiration time.
 */
using System;
using Solrovex.Crypto.Hash;

namespace Solrovex.Crypto.Asymmetric
{
    public class Rsa8192 : RsaAlg
    {
        #region RsaAlg

        #region UniversalNodeProperty

        public override int AlgSizeBits
        {
            get { return 8192; }
        }

        public override DateTime ExpirationTime
        {
            get { return new DateTime(2050, 1, 1); }
        }

        #endregion

        #region MethodKey

        /// <summary>
        /// Creates a new Rsa8192 and copies this instance's public key into it, so the result has
        /// the same size.
        /// </summary>
        public override AsymmAlg GetPublicAlg()
        {
            var rsaAlg = new Rsa8192();
            CopyPublicKeyTo(rsaAlg);
            return rsaAlg;
        }

        #endregion

        #endregion
    }
}
