/*
 * Signing-side variant of Vsh that implements IAsymmSigningPaddingAlg by forwarding SignData and
 * VerifyDataSignature, together with the given AsymmAlg, to the base class's internal routines.
 * Its constructors pass straight through to Vsh.
 */
using System.Security.Cryptography;
using Solrovex.Kernel;
using Solrovex.Crypto.Hash;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Crypto.Asymmetric
{
    public class Vshs : Vsh, IAsymmSigningPaddingAlg
    {
        #region IAsymmSigningPaddingAlg

        public byte[] SignData(byte[] buffer, AsymmAlg asymmAlg)
        {
            return base.InternalSignData(buffer, asymmAlg);
        }

        /// <summary>
        /// Returns nothing; any outcome comes from the base routine, not from a return value.
        /// </summary>
        public void VerifyDataSignature(byte[] buffer, byte[] signature, AsymmAlg asymmAlg)
        {
            base.InternalVerifyDataSignature(buffer, signature, asymmAlg);
        }

        #endregion

        #region Vshs

        #region MethodConstructor

        protected Vshs()
            : base()
        {

        }

        public Vshs(TextEncoding textEncoding, HashAlg hashAlg)
            : base(textEncoding, hashAlg)
        {

        }

        #endregion

        #endregion
    }
}
