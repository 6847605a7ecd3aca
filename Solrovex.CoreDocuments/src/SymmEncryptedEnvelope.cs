/*
 * Password-based envelope that encrypts each document with a random session key and stores that
 * key wrapped under a key derived from the password and salt. SymmEncryptionSessionKey holds the
 * raw key between generation and EncryptSessionKey, and the wrapped key once it is serialized.
 * DecryptSessionKey unwraps it in place before the base class reads it. The password can be text,
 * which is blended with the salt, or bytes, which are used directly.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Hash;
using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Symmetric;

namespace Solrovex.CoreDocuments
{
	public class SymmEncryptedEnvelope : EncryptedEnvelope
	{
        protected SymmEncryptedEnvelope()
        {
        }

        public SymmEncryptedEnvelope(Locator instanceLocator, MacAlg macAlg, CompressionAlg compressionAlg,
            SymmAlg symmAlg, PasswordBlenderAlg passwordBlenderAlg): base(instanceLocator, macAlg, compressionAlg,
            symmAlg)
        {
            PasswordBlenderAlg = passwordBlenderAlg;
		}

        #region Properties

        /// <summary>
        /// The last derived password key, kept so SaveToFileVerify can reload with it.
        /// </summary>
        byte[] _BlendedPassword;
        private byte[] BlendedPassword
        {
            get => _BlendedPassword;
            set { ValidationUtils.ArrayHasContent(value); _BlendedPassword = value; }
        }

        public override DateTime ExpirationTime
        {
            get
            {
                return KernelUtils.MinTime(base.ExpirationTime, PasswordBlenderAlg.ExpirationTime);
            }
        }

        private PasswordBlenderAlg _PasswordBlenderAlg;
        /// <summary>
        /// Needed only when a text password is blended, and not required when deserializing.
        /// </summary>
        [Serialize(MustBeDeserialized = false)]
        public PasswordBlenderAlg PasswordBlenderAlg
        {
            get => _PasswordBlenderAlg;
            protected set => _PasswordBlenderAlg = value;
        }

        private byte[] _SymmEncryptionSessionKey;
        [Serialize]
        public byte[] SymmEncryptionSessionKey
        {
            get => _SymmEncryptionSessionKey;
            protected set { ValidationUtils.ArrayHasContent(value); _SymmEncryptionSessionKey = value; }
        }

        #endregion

        #region Methods (EncryptedEnvelope)

        protected override void GenerateSymmEncryptionSessionKey(object password)
        {
            // A fresh random key of the cipher's key size is drawn on each encryption.
            SymmEncryptionSessionKey = EntropyPool.GetBytes(SymmAlg.AlgSizeBytes);
        }

        protected override byte[] GetSymmEncryptionSessionKey()
        {
            return SymmEncryptionSessionKey;
        }

        protected override byte[] GetSymmDecryptionSessionKey(object password)
        {
            // The key is valid here only after DecryptSessionKey has unwrapped it.
            return SymmEncryptionSessionKey;
        }

        protected byte[] GenerateBlendedPassword(object password)
        {
            ValidateEncryptionPassword(password);
            byte[] blendedPassword;
            // A byte-array password skips blending and is used as the key material directly; a
            // string is blended with the current Salt, so Salt must already be set.
            if (password is byte[] bufferPassword)
                blendedPassword = bufferPassword;
            else if (password is string stringPassword)
                blendedPassword = PasswordBlenderAlg.GenerateBlendedPassword(Salt, stringPassword);
            else
                throw new ValidationException($"The password must be either a buffer or a text, not a \"{password.GetType().FullName}\".");
            // Both forms are aligned to the cipher's key size before being used as a key.
            return SymmAlg.AlignToAlgSize(blendedPassword);
        }

        protected override void ValidateEncryptionPassword(object password)
        {
            ValidationUtils.Password(password, nameof(password));
        }

        protected override void ValidateDecryptionPassword(object password)
        {
            ValidateEncryptionPassword(password);
        }

        protected override void EncryptSessionKey(object password)
        {
            BlendedPassword = GenerateBlendedPassword(password);
            // No padding is applied, since the session key is already one key size long.
            SymmEncryptionSessionKey = SymmAlg.Encrypt(SymmEncryptionSessionKey, SymmPaddings.None, 
                SymmAlg.Chaining, Salt, BlendedPassword);
        }

        protected override bool DecryptSessionKey(object password)
        {
            ValidateDecryptionPassword(password);
            BlendedPassword = GenerateBlendedPassword(password);
            SymmEncryptionSessionKey = SymmAlg.Decrypt(SymmEncryptionSessionKey, SymmPaddings.None,
                SymmAlg.Chaining, Salt, BlendedPassword);
            // Always true: a wrong password is not detected here and surfaces later as the MAC
            // mismatch during decryption.
            return true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Saves the document in a new envelope and returns the unencrypted MAC of its ciphertext.
        /// </summary>
        public static byte[] SaveToFileVerify(Locator instanceLocator, IEncryptableDocument encryptableDocument, byte[] salt, object password, MacAlg macAlg, 
            CompressionAlg compressionAlg, SymmAlg symmAlg, PasswordBlenderAlg passwordBlenderAlg, string fileName, 
            ISerializer serializer, bool verifySave = false)
        {
            var symmEncryptedEnvelope = new SymmEncryptedEnvelope(instanceLocator, macAlg, compressionAlg, symmAlg, passwordBlenderAlg);
            symmEncryptedEnvelope.EncryptableDocument = encryptableDocument;
            symmEncryptedEnvelope.SaveToFile(fileName, salt, password, serializer);
            if (verifySave)
            {
                // Reloads with the blended password bytes, so no blending happens again. The
                // comparison then checks the MAC recorded during encryption against the MAC
                // decrypted from the file.
                var reloadedDoc = LoadFromFile(fileName, symmEncryptedEnvelope.BlendedPassword, encryptableDocument.GetType(), out IDeserializer _);
                ValidationUtils.ObjectHasContent(reloadedDoc, nameof(reloadedDoc));
                if (!BufferUtils.Equals(symmEncryptedEnvelope.PriorEncryptedDocumentMacValue, reloadedDoc.EncryptedDocumentMacValue))
                {
                    throw new ValidationException("The original data of the content of this symmetrically encrypted document is different than the reloaded data.");
                }
            }
            return symmEncryptedEnvelope.PriorEncryptedDocumentMacValue;
        }

        /// <summary>
        /// Fixes the envelope type; the result is null if the loaded object is not a
        /// SymmEncryptedEnvelope.
        /// </summary>
        public static SymmEncryptedEnvelope LoadFromBuffer(byte[] buffer, object password,
            Type encryptableDocumentType, out IDeserializer deserializer)
        {
            return LoadFromBuffer(buffer, password, typeof(SymmEncryptedEnvelope), encryptableDocumentType, out deserializer)
                as SymmEncryptedEnvelope;
        }

        public static SymmEncryptedEnvelope LoadFromFile(string fileName, object password,
            Type encryptableDocumentType, out IDeserializer deserializer)
        {
            return LoadFromFile(fileName, password, typeof(SymmEncryptedEnvelope), encryptableDocumentType, out deserializer)
                as SymmEncryptedEnvelope;
        }

        #endregion
    }
}
