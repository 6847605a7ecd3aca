/*
 * Encryption-side variant of Vsh that implements IAsymmEncryptionPaddingAlg by forwarding
 * DecryptData and EncryptData, together with the given AsymmAlg, to the base class's internal
 * routines. Its constructors pass straight through to Vsh.
 */
using System.Security.Cryptography;
using Solrovex.Kernel;
using Solrovex.Crypto.Hash;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Crypto.Asymmetric
{
    public class Vshe : Vsh, IAsymmEncryptionPaddingAlg
    {
        #region IAsymmEncryptionPaddingAlg

        public byte[] DecryptData(byte[] buffer, AsymmAlg asymmAlg)
        {
            return base.InternalDecryptData(buffer, asymmAlg);
        }

        public byte[] EncryptData(byte[] buffer, AsymmAlg asymmAlg)
        {
            return base.InternalEncryptData(buffer, asymmAlg);
        }

        #endregion

        #region Vshe

        #region MethodConstructor

        /// <summary>
        /// Mirrors the base parameterless constructor; nothing is set here.
        /// </summary>
        protected Vshe()
            : base()
        {

        }

        public Vshe(TextEncoding textEncoding, HashAlg hashAlg)
            : base(textEncoding, hashAlg)
        {

        }

        #endregion

        #endregion
    }
}
