/*
 * Extends a public identity with private-key operations: it decrypts data with the encryption key
 * and signs data with the signing key. Each call hands the caller's padding scheme to the matching
 * asymmetric algorithm.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;
using Solrovex.Crypto.Asymmetric;

namespace Solrovex.CoreDocuments
{
	public class PrivateIdentity: PublicIdentity, IEncryptableDocument
	{
        #region Methods (Constructors)

        protected PrivateIdentity() 
        {
        }

        public PrivateIdentity(UpnAlg upnAlg, ushort processingPort, AsymmAlg encryptionAca, AsymmAlg signingAca) :
            base(upnAlg, processingPort, encryptionAca, signingAca)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// The padding scheme must match the one used when the data was encrypted.
        /// </summary>
        public byte[] DecryptData(byte[] buffer, IAsymmEncryptionPaddingAlg asymmEncryptionPaddingAlg)
        {
            return EncryptionAca.DecryptData(buffer, asymmEncryptionPaddingAlg);
        }

        public byte[] SignData(byte[] buffer, IAsymmSigningPaddingAlg asymmSigningPaddingAlg)
        {
            return SigningAca.SignData(buffer, asymmSigningPaddingAlg);
        }

        #endregion
    }
}
