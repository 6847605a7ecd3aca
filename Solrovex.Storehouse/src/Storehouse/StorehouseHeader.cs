using System;
using Solrovex.Crypto;
using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Symmetric;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Storehouse
{
    /// <summary>
    /// Storehouse header
    /// </summary>
    public sealed class StorehouseHeader: Sheaf
    {
        /// <summary>
        /// The <see cref="TextEncoding"/> internal storage
        /// </summary>
        private TextEncoding _TextEncoding;

        /// <summary>
        /// The <see cref="MacAlg"/> internal storage
        /// </summary>
        private MacAlg _MacAlg;

        /// <summary>
        /// The <see cref="CompressionAlg"/> internal storage
        /// </summary>
        private CompressionAlg _CompressionAlg;

        /// <summary>
        /// The <see cref="SymmAlg"/> internal storage
        /// </summary>
        private SymmAlg _SymmAlg;

        /// <summary>
        /// The <see cref="PasswordBlenderAlg"/> internal storage
        /// </summary>
        private PasswordBlenderAlg _PasswordBlenderAlg;

        /// <summary>
        /// The <see cref="AttachmentsKey"/> internal storage
        /// </summary>
        private byte[] _AttachmentsKey;

        /// <summary>
        /// The <see cref="SheafsRootKey"/> internal storage
        /// </summary>
        private byte[] _SheafsRootKey;

        /// <summary>
        /// This constructor is for serializable compliance and should not be used programmatically
        /// </summary>
        private StorehouseHeader()
        {
        }

        /// <summary>
        /// Constructor; generates <see cref="AttachmentsKey"/> and <see cref="SheafsRootKey"/> using 
        /// <see cref="SymmAlg"/>.<see cref="SymmAlg.AlgSizeBytes"/>
        /// </summary>
        /// <param name="instanceLocator">The instance locator</param>
        /// <param name="textEncoding">The text encoding</param>
        /// <param name="macAlg">The MAC to use</param>
        /// <param name="compressionAlg">The compression to use</param>
        /// <param name="symmAlg">The symmetric algorithm to use</param>
        /// <param name="passwordBlenderAlg">The password blender algorithm to use</param>
        public StorehouseHeader(

            Locator                 instanceLocator,
            TextEncoding            textEncoding,
            MacAlg                  macAlg,
            CompressionAlg          compressionAlg,
            SymmAlg                 symmAlg,
            PasswordBlenderAlg      passwordBlenderAlg): base(instanceLocator)
        {
            // Algorithms are assigned before the keys because the key size is read from SymmAlg.
            TextEncoding            = textEncoding;
            MacAlg                  = macAlg;
            CompressionAlg          = compressionAlg;
            SymmAlg                 = symmAlg;
            PasswordBlenderAlg      = passwordBlenderAlg;
            // Both keys are freshly drawn from the entropy pool and match SymmAlg.AlgSizeBytes,
            // which Validate later enforces.
            AttachmentsKey          = EntropyPool.GetBytes(SymmAlg.AlgSizeBytes, true);
            SheafsRootKey           = EntropyPool.GetBytes(SymmAlg.AlgSizeBytes, true);
        }

        /// <summary>
        /// See base
        /// </summary>
        public override DateTime ExpirationTime
        {
            get
            {
                // The header expires as soon as any of its algorithms expires, so the earliest
                // time among them is reported.
                return KernelUtils.MinTime(base.ExpirationTime, MacAlg.ExpirationTime, SymmAlg.ExpirationTime, PasswordBlenderAlg.ExpirationTime);
            }
        }

        /// <summary>
        /// The text encoding
        /// </summary>
        public TextEncoding TextEncoding
        {
            get
            {
                return _TextEncoding;
            }

            // TextEncoding has no Serialize attribute, so after deserialization it is only set if
            // something else assigns it.
            private set
            {
                ValidationUtils.ObjectHasContent(value, "TextEncoding");
                _TextEncoding = value;
            }
        }

        /// <summary>
        /// The MAC to be used in the security filter
        /// </summary>
        [Serialize]
        public MacAlg MacAlg
        {
            get
            {
                return _MacAlg;
            }

            private set
            {
                ValidationUtils.ObjectHasContent(value, "MacAlg");
                _MacAlg = value;
            }
        }

        /// <summary>
        /// The compression to be used in the security filter
        /// </summary>
        [Serialize(MustBeDeserialized = false)]
        public CompressionAlg CompressionAlg
        {
            // Compression is optional: it may be null and it need not be present when
            // deserializing.
            get
            {
                return _CompressionAlg;
            }

            private set
            {
                _CompressionAlg = value;
            }
        }

        /// <summary>
        /// The symmetric algorithm to be used in the security filter
        /// </summary>
        [Serialize]
        public SymmAlg SymmAlg
        {
            get
            {
                return _SymmAlg;
            }

            private set
            {
                ValidationUtils.ObjectHasContent(value, "SymmAlg");
                _SymmAlg = value;
            }
        }

        /// <summary>
        /// The password blender for the security filter
        /// </summary>
        [Serialize]
        public PasswordBlenderAlg PasswordBlenderAlg
        {
            get
            {
                return _PasswordBlenderAlg;
            }

            private set
            {
                ValidationUtils.ObjectHasContent(value, "PasswordBlenderAlg");
                _PasswordBlenderAlg = value;
            }
        }

        /// <summary>
        /// This random <see cref="SymmAlg.AlgSizeBytes"/>-size key is used to encrypt the attachments
        /// </summary>
        [Serialize]
        public byte[] AttachmentsKey
        {
            get
            {
                return _AttachmentsKey;
            }

            private set
            {
                ValidationUtils.ArrayHasContent(value, "AttachmentsKey");
                _AttachmentsKey = value;
            }
        }

        /// <summary>
        /// This random <see cref="SymmAlg.AlgSizeBytes"/>-size key is used to generate the keys to encrypt 
        /// the stored <see cref="ISheaf"/>s in the <see cref="IStorehouseTransaction"/>s
        /// </summary>
        [Serialize]
        public byte[] SheafsRootKey
        {
            get
            {
                return _SheafsRootKey;
            }

            private set
            {
                ValidationUtils.ArrayHasContent(value, "SheafsRootKey");
                _SheafsRootKey = value;
            }
        }

        /// <summary>
        /// Validates this instance
        /// </summary>
        private void Validate()
        {
            // A key whose length differs from the algorithm's size means a corrupt header or a
            // changed algorithm; both keys are checked on serialize and on deserialize.
            if (AttachmentsKey.Length != SymmAlg.AlgSizeBytes)
            {
                throw new ValidationException(
                string.Format("The size of the \"AttachmentsKey\" is {0} bytes instead of {1} bytes.",
                    AttachmentsKey.Length, SymmAlg.AlgSizeBytes));
            }

            if (SheafsRootKey.Length != SymmAlg.AlgSizeBytes)
            {
                throw new ValidationException(
                string.Format("The size of the \"SheafsRootKey\" is {0} bytes instead of {1} bytes.",
                    SheafsRootKey.Length, SymmAlg.AlgSizeBytes));
            }
        }

        /// <summary>
        /// Notification method, on going to serialize this instance
        /// </summary>
        private void Serializing()
        {
            Validate();
        }

        /// <summary>
        /// Notification method, on deserialized of this instance
        /// </summary>
        private void Deserialized()
        {
            Validate();
        }

        /// <summary>
        /// Generates the blended user password given a <paramref name="salt"/> and a <paramref name="userPassword"/>
        /// </summary>
        /// <param name="salt">The salt to use with <paramref name="userPassword"/></param>
        /// <param name="userPassword">The user password to blend with <paramref name="salt"/></param>
        public byte[] GenerateBlendedUserPassword(byte[] salt, string userPassword)
        {
            // Blends in user-password mode; the salt is the random value stored with the envelope.
            return PasswordBlenderAlg.GenerateBlendedPassword(salt, userPassword, true);
        }

        /// <summary>
        /// Generates a sheaf encryption key associated with a <paramref name="storehouseKey"/> based on <see cref="SheafsRootKey"/>
        /// </summary>
        /// <param name="storehouseKey">The storehouse key of a <see cref="ISheaf"/></param>
        public byte[] GenerateSheafEncryptionKey(Locator storehouseKey)
        {
            ValidationUtils.ObjectHasContent(storehouseKey, "storehouseKey");

            // The record locator acts as the salt and SheafsRootKey as the secret, so each record
            // gets its own key and the same locator always yields the same key.
            return PasswordBlenderAlg.GenerateBlendedPassword(storehouseKey.Value, SheafsRootKey, false);
        }
    }
}
