/*
 * Wraps a serializable document in an encrypted, MAC-protected envelope. Encryption serializes the
 * inner document, compresses it if a compression algorithm is set, frames it to a block size,
 * encrypts it with a session key, computes a MAC over the ciphertext with a key hashed from the
 * salt and session key, and encrypts that MAC. Last of all, the subclass protects the session key
 * with the password. Decryption first recovers the session key, then checks the MAC before it
 * decrypts the document, and undoes the remaining steps in reverse order. Subclasses supply all
 * session-key handling through the abstract hooks, and the static loaders deserialize an envelope
 * and then decrypt its contents.
 */
using System;
using Solrovex.Crypto.Symmetric;
using Solrovex.Crypto.Mac;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;
using Solrovex.Crypto;
using System.Reflection;

namespace Solrovex.CoreDocuments
{
	public abstract class EncryptedEnvelope: ILocatable, IDocument, IEncryptableDocument
    {
        /// <summary>
        /// The document to protect when saving, and the decrypted inner document after a successful
        /// load.
        /// </summary>
        private IEncryptableDocument _EncryptableDocument;
        /// <summary>
        /// MAC of the ciphertext before that MAC is itself encrypted. Encryption sets it,
        /// decryption clears it first, and it is not serialized.
        /// </summary>
        private byte[] _PriorEncryptedDocumentMacValue;

        private Locator _InstanceLocator;
        private byte[] _Salt;
        private MacAlg _MacAlg;
        private CompressionAlg _CompressionAlg;
        private SymmAlg _SymmAlg;
        private int _EncryptedDocumentBlockSize;
        /// <summary>
        /// Holds the encrypted MAC while serialized; after a successful DecryptEncryptableDocument
        /// it holds the decrypted MAC instead.
        /// </summary>
        private byte[] _EncryptedDocumentMacValue;
        private byte[] _EncryptedDocumentValue;
        private IUnencryptedDocument _UnencryptedDocument;

        #region Methods (Abstract)

        /// <summary>
        /// Hooks called by the encrypt and decrypt flows. GenerateSymmEncryptionSessionKey and
        /// GetSymmEncryptionSessionKey supply the raw key, and EncryptSessionKey runs last to
        /// protect it with the password. On load, DecryptSessionKey runs first, and a false result
        /// makes decryption return false with no deserializer.
        /// </summary>
        protected abstract void GenerateSymmEncryptionSessionKey(object password);
        protected abstract byte[] GetSymmEncryptionSessionKey();
        protected abstract byte[] GetSymmDecryptionSessionKey(object password);
        protected abstract void ValidateEncryptionPassword(object password);
        protected abstract void ValidateDecryptionPassword(object password);
        protected abstract void EncryptSessionKey(object password);
        protected abstract bool DecryptSessionKey(object password);

        #endregion

        #region Methods (Constructors)

        /// <summary>
        /// Parameterless so deserialization can create the object and then fill in the serialized
        /// properties.
        /// </summary>
        protected EncryptedEnvelope()
        {
        }

        protected EncryptedEnvelope(Locator instanceLocator, MacAlg macAlg, CompressionAlg compressionAlg, 
			SymmAlg symmAlg)
		{
            InstanceLocator = instanceLocator;
            MacAlg = macAlg;
            CompressionAlg = compressionAlg;
            SymmAlg = symmAlg;
        }

        #endregion

        #region Properties (ILocatable)

        [Serialize]
        public Locator InstanceLocator
        {
            get => _InstanceLocator;
            protected set { ValidationUtils.ObjectHasContent(value); _InstanceLocator = value; }
        }

        #endregion

        #region Properties (IExpirableAlgorithm)

        /// <summary>
        /// Earliest expiry of the MAC and symmetric algorithms; the compression algorithm is not
        /// considered.
        /// </summary>
        public virtual DateTime ExpirationTime => KernelUtils.MinTime(MacAlg.ExpirationTime, SymmAlg.ExpirationTime);
        #endregion
        #region Properties

        public IEncryptableDocument EncryptableDocument
        {
            get => _EncryptableDocument;
            set { ValidationUtils.ObjectHasContent(value); _EncryptableDocument = value; }
        }

        /// <summary>
        /// Callers read this after encrypting to learn the MAC of the data just written.
        /// </summary>
        public byte[] PriorEncryptedDocumentMacValue
        {
            get => _PriorEncryptedDocumentMacValue;
            protected set { ValidationUtils.ArrayHasContent(value); _PriorEncryptedDocumentMacValue = value; }
        }

        [Serialize]
        public byte[] Salt
        {
            get => _Salt;
            protected set { ValidationUtils.ArrayHasContent(value); _Salt = value; }
        }

        [Serialize]
        public MacAlg MacAlg
        {
            get => _MacAlg;
            protected set { ValidationUtils.ObjectHasContent(value); _MacAlg = value; }
        }

        /// <summary>
        /// Optional: null skips compression and decompression, and the value need not be present
        /// when deserializing.
        /// </summary>
        [Serialize(MustBeDeserialized = false)]
        public CompressionAlg CompressionAlg
        {
            get => _CompressionAlg;
            protected set => _CompressionAlg = value;
        }

        [Serialize]
        public SymmAlg SymmAlg
        {
            get => _SymmAlg;
            protected set { ValidationUtils.ObjectHasContent(value); _SymmAlg = value; }
        }

        /// <summary>
        /// Stored with the envelope so that decryption unframes with the same size; any value of 4
        /// or less turns framing off.
        /// </summary>
        [Serialize]
        public int EncryptedDocumentBlockSize
        {
            get => _EncryptedDocumentBlockSize;
            set => _EncryptedDocumentBlockSize = value;
        }
        /// <summary>
        /// Size in bytes of the Int32 length trailer at the end of a framed buffer.
        /// </summary>
        public const int BlockSizeSize = 4;

        [Serialize]
        public byte[] EncryptedDocumentMacValue
        {
            get => _EncryptedDocumentMacValue;
            protected set { ValidationUtils.ArrayHasContent(value); _EncryptedDocumentMacValue = value; }
        }

        [Serialize]
        public byte[] EncryptedDocumentValue
        {
            get => _EncryptedDocumentValue;
            protected set { ValidationUtils.ArrayHasContent(value); _EncryptedDocumentValue = value; }
        }

        [Serialize(MustBeDeserialized = false)]
        public IUnencryptedDocument UnencryptedDocument
        {
            get => _UnencryptedDocument;
            set => _UnencryptedDocument = value;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Frames the data as data, random padding, then its original length as a 4-byte trailer,
        /// with the total a multiple of blockSize. The buffer comes back unchanged when blockSize
        /// is 4 or less.
        /// </summary>
        static byte[] AlignToBlockSize(byte[] buffer, int blockSize)
        {
            ValidationUtils.ObjectHasContent(buffer, nameof(buffer));
            if (blockSize <= BlockSizeSize)
                return buffer;

            // Example: 10 bytes at block size 16 gives AlignUp(14, 16) = 16, so 2 bytes of padding
            // and the trailer at offset 12; 12 bytes gives 16 with no padding.
            int alignedBufferSize = MathUtils.AlignUp((buffer.Length + BlockSizeSize), blockSize);
            byte[] alignedBuffer = new byte[alignedBufferSize];
            Buffer.BlockCopy(buffer, 0, alignedBuffer, 0, buffer.Length);
            int paddingSize = alignedBufferSize - BlockSizeSize - buffer.Length;
            if (paddingSize > 0)
            {
                // The gap between data and trailer is filled from the entropy pool rather than
                // left as zeros.
                byte[] padding = EntropyPool.GetBytes(paddingSize);
                Buffer.BlockCopy(padding, 0, alignedBuffer, buffer.Length, padding.Length);
            }
            // BitConverter uses machine byte order, so the trailer reads back correctly only on a
            // platform with the same endianness.
            byte[] blockSizeInBytes = BitConverter.GetBytes(buffer.Length);
            Buffer.BlockCopy(blockSizeInBytes, 0, alignedBuffer,
                (alignedBuffer.Length - BlockSizeSize), blockSizeInBytes.Length);
            return alignedBuffer;
        }

        /// <summary>
        /// Reverses AlignToBlockSize. It requires a length that is a multiple of blockSize, reads
        /// the original length from the last four bytes and copies that many leading bytes; 16
        /// bytes with a trailer of 10 yields the first 10.
        /// </summary>
        static byte[] UnpadBlockSizeData(byte[] alignedBuffer, int blockSize)
        {
            ValidationUtils.ObjectHasContent(alignedBuffer, nameof(alignedBuffer));
            if (blockSize <= BlockSizeSize)
                return alignedBuffer;

            if ((alignedBuffer.Length % blockSize) != 0)
                throw new AlignedToBlockSizeException($"The size of the data to unpad using a block size must be aligned to {blockSize}; {alignedBuffer.Length} is not aligned.");

            int actualBufferSize = BitConverter.ToInt32(alignedBuffer, (alignedBuffer.Length - BlockSizeSize));
            byte[] buffer = new byte[actualBufferSize];
            Buffer.BlockCopy(alignedBuffer, 0, buffer, 0, actualBufferSize);
            return buffer;
        }

        /// <summary>
        /// Runs before serialization and after deserialization. A salt given to
        /// EncryptEncryptableDocument with a length other than AlgSizeBytes is therefore rejected
        /// only when the envelope is saved.
        /// </summary>
        protected virtual void Validate()
        {
            if (Salt.Length != SymmAlg.AlgSizeBytes)
                throw new ValidationException($"The size of the salt is {Salt.Length} bytes instead of {SymmAlg.AlgSizeBytes} bytes.");
        }

        #endregion
        #region Methods (IKernelSerializable)

        protected virtual void Serializing() => Validate();

		protected virtual void Deserialized() => Validate();

        #endregion

        #region Methods (IEncryptableDocument)

        /// <summary>
        /// A null envelope (a failed load or a failed cast) yields a null deserializer and no
        /// decryption.
        /// </summary>
        public static void LoadFromEnvelope(EncryptedEnvelope envelope, object password, Type encryptableDocumentType,
            out IDeserializer deserializer)
        {
            if (envelope == null)
            {
                deserializer = null;
                return;
            }
            // Once decryption succeeds, the ciphertext is dropped from memory, because the
            // decrypted document now lives in EncryptableDocument.
            if (envelope.DecryptEncryptableDocument(encryptableDocumentType, password, out deserializer))
                envelope.ClearEncryptedDocumentValue();
        }

        public static EncryptedEnvelope LoadFromBuffer(byte[] buffer, object password, Type documentType,
            Type encryptableDocumentType, out IDeserializer deserializer)
        {
            // The cast yields null when the loaded object is not an envelope. The caller receives
            // the envelope's deserializer; the one for the inner document is not returned.
            EncryptedEnvelope envelope = SerializationUtils.LoadFromBuffer(buffer, documentType, out deserializer)
                as EncryptedEnvelope;
            LoadFromEnvelope(envelope, password, encryptableDocumentType, out var
                encryptableDocumentDeserializer);
            return envelope;
        }

        public static EncryptedEnvelope LoadFromFile(string fileName, object password, Type documentType,
            Type encryptableDocumentType, out IDeserializer deserializer)
        {
            EncryptedEnvelope envelope = SerializationUtils.LoadFromFile(fileName, documentType, out deserializer)
                as EncryptedEnvelope;
            LoadFromEnvelope(envelope, password, encryptableDocumentType, out var
                encryptableDocumentDeserializer);
            return envelope;
        }

        public void ClearEncryptedDocumentValue() => _EncryptedDocumentValue = null;

        /// <summary>
        /// Fills Salt, EncryptedDocumentValue, EncryptedDocumentMacValue and
        /// PriorEncryptedDocumentMacValue from EncryptableDocument. Each call uses a new session
        /// key and, unless a salt is given, a new salt.
        /// </summary>
        public virtual void EncryptEncryptableDocument(byte[] salt, object password, ISerializer serializer)
        {
            ValidateEncryptionPassword(password);
            ValidationUtils.ObjectHasContent(serializer, nameof(serializer));
            ValidationUtils.ObjectHasContent(EncryptableDocument, nameof(EncryptableDocument));
            var logManager = LogManager.DebugStartMethod(MethodBase.GetCurrentMethod());
            try
            {
                // The caller's salt is used when it is non-empty; otherwise a random salt of the
                // cipher's key size is drawn, the size Validate requires.
                Salt = BufferUtils.HasContent(salt) ? salt : EntropyPool.GetBytes(SymmAlg.AlgSizeBytes);
                GenerateSymmEncryptionSessionKey(password);
                byte[] symmEncryptionSessionKey = GetSymmEncryptionSessionKey();
                // The MAC key depends on both the salt and the session key, so it changes whenever
                // either does.
                byte[] macKey = MacAlg.HashAlg.Compute(null, true, Salt, symmEncryptionSessionKey);
                byte[] buffer = serializer.SaveToBuffer(EncryptableDocument);
                if (CompressionAlg != null)
                    buffer = CompressionAlg.Compress(buffer);
                // Framing follows compression, so the block size applies to the compressed length.
                buffer = AlignToBlockSize(buffer, EncryptedDocumentBlockSize);
				EncryptedDocumentValue = SymmAlg.Encrypt(buffer, Salt, symmEncryptionSessionKey);
                // The MAC covers the salt and the ciphertext, which lets decryption reject altered
                // data before decrypting it.
                EncryptedDocumentMacValue = MacAlg.Compute(macKey, null, true, Salt, EncryptedDocumentValue);
                PriorEncryptedDocumentMacValue = EncryptedDocumentMacValue;
                // The MAC key is aligned to the cipher's key size so that it can serve as the key
                // for encrypting the MAC.
                EncryptedDocumentMacValue = SymmAlg.Encrypt(EncryptedDocumentMacValue, Salt,
                    SymmAlg.AlignToAlgSize(macKey));
                // This step must stay last: the subclass may replace the session key with its
                // protected form, and every step above needs the raw key.
                EncryptSessionKey(password);
            }
            finally
            {
                LogManager.DebugEndMethod(logManager);
            }
        }

        /// <summary>
        /// Returns false only when the subclass cannot recover the session key. A MAC mismatch,
        /// empty results or a wrong inner document type throw instead.
        /// </summary>
        public virtual bool DecryptEncryptableDocument(Type encryptableDocumentType, object password,
            out IDeserializer deserializer)
        {
            ValidateDecryptionPassword(password);
            ValidationUtils.ArrayHasContent(EncryptedDocumentValue);
            var sessionKey = DecryptSessionKey(password);
            if (!sessionKey)
            {
                deserializer = null;
                return false;
            }
            var logManager = LogManager.DebugStartMethod(MethodBase.GetCurrentMethod());
            try
            {
                _PriorEncryptedDocumentMacValue = null;
                var symmDecryptionSessionKey = GetSymmDecryptionSessionKey(password);
                var macKey = MacAlg.HashAlg.Compute(null, true, Salt, symmDecryptionSessionKey);
                // Uses the same aligned MAC key as encryption; a wrong session key gives a wrong
                // MAC key here.
                EncryptedDocumentMacValue = SymmAlg.Decrypt(EncryptedDocumentMacValue, Salt,
                    SymmAlg.AlignToAlgSize(macKey));
                ValidationUtils.ArrayHasContent(EncryptedDocumentMacValue);
                // The MAC is recomputed over the stored ciphertext and compared before the
                // document itself is decrypted.
                if (!BufferUtils.Equals(MacAlg.Compute(macKey, null, true, Salt, EncryptedDocumentValue),
                    EncryptedDocumentMacValue))
                {
                    throw new ValidationException("The MAC of the document to decrypt is different than the stored MAC.");
                }
                var decryptedData = SymmAlg.Decrypt(EncryptedDocumentValue, Salt, symmDecryptionSessionKey);
                ValidationUtils.ArrayHasContent(decryptedData);
                // Steps run in the reverse order of encryption: unframe, then decompress.
                decryptedData = UnpadBlockSizeData(decryptedData, EncryptedDocumentBlockSize);
                if (CompressionAlg != null)
                    decryptedData = CompressionAlg.Decompress(decryptedData);
                // The as-cast gives null when the loaded type does not implement
                // IEncryptableDocument, and the next check then throws.
                var encryptableDocument = SerializationUtils.LoadFromBuffer(decryptedData, encryptableDocumentType,
                    out deserializer) as IEncryptableDocument;
                ValidationUtils.ObjectHasContent(encryptableDocument);
                EncryptableDocument = encryptableDocument;
                return true;
            }
            finally
            {
                LogManager.DebugEndMethod(logManager);
            }
        }

        /// <summary>
        /// Encrypts, serializes the whole envelope, then drops the ciphertext. The saved bytes
        /// therefore reflect a fresh encryption on every call.
        /// </summary>
        public virtual byte[] SaveToBuffer(byte[] salt, object password, ISerializer serializer)
        {
            EncryptEncryptableDocument(salt, password, serializer);
            var buffer = serializer.SaveToBuffer(this);
            ClearEncryptedDocumentValue();
            return buffer;
        }

        /// <summary>
        /// Same sequence as SaveToBuffer, but the serialized envelope is written to a file.
        /// </summary>
        public virtual void SaveToFile(string fileName, byte[] salt, object password, ISerializer serializer)
        {
            EncryptEncryptableDocument(salt, password, serializer);
            serializer.SaveToFile(this, null, fileName);
            ClearEncryptedDocumentValue();
        }

        #endregion
    }
}
