/*
 * Encrypts or decrypts a seekable stream block by block with the symmetric algorithm and, in the
 * same pass, computes a MAC over the original size and the ciphertext. The serialized properties
 * carry the salt, key, block sizes and recipient fingerprint that Process needs. Validate checks
 * the processing block size against the algorithm before serializing, after deserializing and on
 * each Process call. Encryption sets OriginalDataSize and EncryptedDataSize and may append
 * padding; decryption relies on both sizes already held by the instance to know how much
 * ciphertext to read and where to cut the plaintext. The MAC is returned to the caller rather than
 * stored here.
 */
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Symmetric;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;
using System;
using System.IO;

namespace Solrovex.StarkDocuments
{
    /// <summary>
    ///     This is the base class for securing a document, which is the process of encrypting a document with a symmetric
    ///     algorithm and computing a MAC of the encrypted document.
    /// </summary>
    public class SecuringDocument : AttestingDocument
    {
        /// <summary>
        /// Default number of bytes read per loop pass in Process, 16 * 1024 = 16384; it still has
        /// to pass Validate, so with a 16-byte algorithm size it qualifies as at least 32 and a
        /// multiple of 16.
        /// </summary>
        public const int ProcessingBlockSizeDef = 16 * 1024;

        public const string RecipientUpnFingerprintFilterIdentifier = "SecuringDocument.RecipientUpnFingerprint#5";
        private Locator _RecipientUpnFingerprint;
        private SymmAlg _SymmAlg;
        private byte[] _Salt;
        private byte[] _SymmEncryptionKey;
        /// <summary>
        /// Target alignment for the written ciphertext; Process pads only when this is above 1, so
        /// 0 or 1 leaves the output unpadded.
        /// </summary>
        private int _SecuredDocumentBlockSize;
        private int _ProcessingBlockSize = ProcessingBlockSizeDef;
        /// <summary>
        /// Ciphertext length before any alignment padding; decryption reads exactly this many
        /// bytes, so trailing padding is never read back.
        /// </summary>
        private long _EncryptedDataSize;

        /********************************************************************/

        protected SecuringDocument() : base()
        {
        }

        /********************************************************************/

        public SecuringDocument(Locator instanceLocator, MacAlg macAlg,
                            IAsymmSigningPaddingAlg asymmSigningPaddingAlg,
                            IHashSerializer signatureHashSerializer, Locator initiatorUpnFingerprint,
                            Locator recipientUpnFingerprint,
                            SymmAlg symmAlg, byte[] salt, byte[] symmEncryptionKey, int securedDocumentBlockSize)
                            : base(instanceLocator, macAlg, asymmSigningPaddingAlg, signatureHashSerializer,
                                                                                    initiatorUpnFingerprint)
        {
            RecipientUpnFingerprint = recipientUpnFingerprint;
            SymmAlg = symmAlg;
            Salt = salt;
            SymmEncryptionKey = symmEncryptionKey;
            SecuredDocumentBlockSize = securedDocumentBlockSize;
        }

        /********************************************************************/

        public override DateTime ExpirationTime
        {
            get
            {
                // The document expires no later than its symmetric algorithm does: the earlier of
                // the base expiration and SymmAlg.ExpirationTime wins.
                return KernelUtils.MinTime(base.ExpirationTime, SymmAlg.ExpirationTime);
            }
        }

        /********************************************************************/

        [Serialize]
        [SpeckleFilter(RecipientUpnFingerprintFilterIdentifier)]
        public Locator RecipientUpnFingerprint
        {
            get
            {
                return _RecipientUpnFingerprint;
            }

            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(RecipientUpnFingerprint));
                _RecipientUpnFingerprint = value;
            }
        }

        /********************************************************************/

        [Serialize]
        public SymmAlg SymmAlg
        {
            get
            {
                return _SymmAlg;
            }

            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(SymmAlg));
                _SymmAlg = value;
            }
        }

        /********************************************************************/

        [Serialize]
        public byte[] Salt
        {
            get
            {
                return _Salt;
            }

            protected set
            {
                ValidationUtils.ArrayHasContent(value, nameof(Salt));
                _Salt = value;
            }
        }

        /********************************************************************/

        [Serialize]
        public byte[] SymmEncryptionKey
        {
            get
            {
                return _SymmEncryptionKey;
            }

            protected set
            {
                ValidationUtils.ArrayHasContent(value, nameof(SymmEncryptionKey));
                _SymmEncryptionKey = value;
            }
        }

        /********************************************************************/

        [Serialize]
        public int SecuredDocumentBlockSize
        {
            get
            {
                return _SecuredDocumentBlockSize;
            }

            protected set
            {
                _SecuredDocumentBlockSize = value;
            }
        }

        /********************************************************************/

        [Serialize]
        public int ProcessingBlockSize
        {
            get
            {
                return _ProcessingBlockSize;
            }

            protected set
            {
                // Not checked here; Validate later rejects values that are too small or not a
                // multiple of SymmAlg.AlgSizeBytes.
                _ProcessingBlockSize = value;
            }
        }

        /********************************************************************/

        [Serialize]
        public long EncryptedDataSize
        {
            get
            {
                return _EncryptedDataSize;
            }

            protected set
            {
                // The lower bound of 0 keeps out a negative size, which would make the decryption
                // loop in Process end before reading any block.
                ValidationUtils.Integer(value, 0, long.MaxValue, nameof(EncryptedDataSize));
                _EncryptedDataSize = value;
            }
        }

        /********************************************************************/

        protected virtual void Validate()
        {
            // At least two cipher blocks per pass are required. Example: with AlgSizeBytes 16 the
            // floor is 32, so a ProcessingBlockSize of 16 is rejected.
            if(ProcessingBlockSize < (2 * SymmAlg.AlgSizeBytes))
            {
                throw new ValidationException($"The processing block size is {ProcessingBlockSize} bytes, but " +
                    $"the smallest allowed size is {checked(2 * SymmAlg.AlgSizeBytes)}.");
            }

            // Every full pass must end on a cipher block boundary; 16384 % 16 is 0 and passes,
            // while 1000 % 16 is 8 and throws.
            if(ProcessingBlockSize % SymmAlg.AlgSizeBytes != 0)
            {
                throw new ValidationException($"The processing block size ({ProcessingBlockSize} bytes) is " +
                    $"not aligned to the size ({SymmAlg.AlgSizeBytes} bytes) of the symmetric encryption algorithm.");
            }
        }

        /********************************************************************/

        protected virtual void Serializing()
        {
            // Checks before the state is written out, so a stored document carries a block size
            // that fits its algorithm.
            Validate();
        }

        /********************************************************************/

        protected virtual void Deserialized()
        {
            // Rejects a loaded instance whose ProcessingBlockSize does not fit the stored SymmAlg.
            Validate();
        }

        /********************************************************************/

        public override byte[] Process(Stream stream, LongOperationProgress lop)
        {
            // The single-stream form is refused because securing needs a destination for the
            // transformed data and a direction; callers use the four-argument overload.
            throw new ValidationException("Use the \"Process\" method specific for a securing document.");
        }

        /********************************************************************/

        public virtual byte[] Process(Stream sourceStream, Stream destinationStream,
                                            bool isEncrypt, LongOperationProgress lop)
        {
            ValidationUtils.ObjectHasContent(sourceStream, nameof(sourceStream));
            ValidationUtils.ObjectHasContent(destinationStream, nameof(destinationStream));
            
            // A non-seekable or empty source is refused; on encryption this also keeps
            // OriginalDataSize above 0 for the progress division below.
            if(!sourceStream.CanSeek || sourceStream.Length <= 0)
            {
                throw new ValidationException("The stream whose MAC to compute is empty or its size is unknown.");
            }
            
            if(lop != null)
            {
                lop.Progress(0, null, false);
            }

            if(isEncrypt)
            {
                // Only encryption takes the size from the stream; reading starts at the current
                // position, so the stream should sit at its start or the short-read check in the
                // loop throws.
                OriginalDataSize = sourceStream.Length;
            }
            
            // Validate runs after OriginalDataSize is set and before any buffer is sized from
            // ProcessingBlockSize.
            Validate();

            // Compute the key for the MAC which is based on the salt, the encryption key, this instance's locator,
            // and the initiator UPN fingerprint. The reason for including all these items is to make the MAC
            // critically dependent on all of them.
            byte[] macKey = MacAlg.HashAlg.Compute(null, true,
                                                   Salt, SymmEncryptionKey, InstanceLocator,
                                                   InitiatorUpnFingerprint.Value);

            // Create the objects that will process the MAC and data.
            MacAlgStreamWorker macAlgStreamWorker = MacAlg.CreateStreamWorker(macKey);
            // The same salt and key feed the cipher and, above, the MAC key, so a different key
            // changes both the output data and the MAC.
            SymmAlgStreamWorker symmAlgStreamWorker =
                (isEncrypt ? SymmAlg.CreateEncryptionStreamWorker(Salt, SymmEncryptionKey)
                           : SymmAlg.CreateDecryptionStreamWorker(Salt, SymmEncryptionKey));

            // Initialize the streaming.
            long destinationDataSize = 0;
            long originalDataSizeRead = 0;
            // The 8 bytes of the original size open the MAC input, so the length used to cut
            // decrypted output is covered by the MAC; BitConverter's byte order follows the
            // machine's.
            byte[] originalDataSizeBytes = BitConverter.GetBytes(OriginalDataSize);
            macAlgStreamWorker.Process(originalDataSizeBytes);

            // Process the data blocks
            byte[] inBuffer = new byte[ProcessingBlockSize];
            // Encryption reads plaintext up to OriginalDataSize; decryption reads ciphertext up to
            // EncryptedDataSize, leaving any alignment padding unread.
            long sourceDataSize = (isEncrypt ? OriginalDataSize : EncryptedDataSize);
            long sourceDataSizeProcessed = 0;
            while(sourceDataSizeProcessed < sourceDataSize)
            {
                // Example: 40000 source bytes with 16384 per pass give reads of 16384, 16384 and
                // 7232; the cast cannot overflow because the minimum never exceeds
                // ProcessingBlockSize.
                int blockSizePotential = (int)Math.Min(ProcessingBlockSize,
                                                       (sourceDataSize - sourceDataSizeProcessed));
                // A read that returns fewer bytes than asked is treated as a stream shorter than
                // the declared size, even if a later read could have supplied the rest.
                int blockSizeRead = sourceStream.Read(inBuffer, 0, blockSizePotential);
                if(blockSizeRead != blockSizePotential)
                {
                    throw new ValidationException($"The stream size must be {sourceDataSize} not " +
                                                  $"{(sourceDataSizeProcessed)}.");
                }

                sourceDataSizeProcessed = checked(sourceDataSizeProcessed + blockSizePotential);
                // Marks the pass that reaches the declared size so the cipher worker finishes with
                // ProcessFinal.
                bool isLast = (sourceDataSizeProcessed >= sourceDataSize);

                // If we are decrypting, then we need to update the MAC with the encrypted data.
                if(!isEncrypt)
                {
                    // Decryption feeds the MAC the ciphertext as read, the same bytes encryption
                    // fed it, so both directions give the same MAC for an intact document.
                    macAlgStreamWorker.Process(inBuffer, 0, blockSizePotential);
                }

                // The worker's output length need not equal the input length, which is why the
                // writes and counters below use outBuffer.Length.
                byte[] outBuffer = (isLast ? symmAlgStreamWorker.ProcessFinal(inBuffer, 0, blockSizeRead) :
                                             symmAlgStreamWorker.Process(inBuffer, 0, blockSizeRead));
                int outBufferLength = outBuffer.Length;

                // If we are encrypting, then we need to update the MAC with the encrypted data.
                if(isEncrypt)
                {
                    macAlgStreamWorker.Process(outBuffer);
                }

                // Update the destination data.
                if(isEncrypt)
                {
                    destinationStream.Write(outBuffer, 0, outBufferLength);
                    // destinationDataSize sums the ciphertext bytes written and becomes
                    // EncryptedDataSize after the loop; originalDataSizeRead sums plaintext
                    // consumed.
                    destinationDataSize = checked(destinationDataSize + outBufferLength);
                    originalDataSizeRead = checked(originalDataSizeRead + blockSizeRead);
                }
                else
                {
                    // A padding the cipher leaves on the last block (zeros) is cut at the original
                    // size.
                    outBufferLength = (int)Math.Min(outBufferLength, OriginalDataSize - originalDataSizeRead);
                    // Example: with OriginalDataSize 20 and a last decrypted block of 32 bytes,
                    // the minimum with 20 - 0 is 20, so 20 bytes are written and
                    // originalDataSizeRead reaches 20, passing the check after the loop.
                    destinationStream.Write(outBuffer, 0, outBufferLength);
                    destinationDataSize = checked(destinationDataSize + blockSizeRead);
                    originalDataSizeRead = checked(originalDataSizeRead + outBufferLength);
                }

                if(lop != null)
                {
                    // Progress is the share of plaintext handled, in both directions.
                    lop.Progress(((double)originalDataSizeRead / OriginalDataSize), null, false);
                }
            }

            // Validate the sizes and update EncryptedDataSize.
            if(OriginalDataSize != originalDataSizeRead)
            {
                // Thrown when the plaintext count differs from OriginalDataSize, for example when
                // decryption yields fewer bytes than the stored size.
                throw new ValidationException($"The size of the unencrypted data must be {OriginalDataSize} not " +
                                              $"{originalDataSizeRead}.");
            }

            if(isEncrypt)
            {
                // The unpadded ciphertext length is recorded before padding is written, so the
                // padding stays out of both the MAC and later decryption reads.
                EncryptedDataSize = destinationDataSize;

                if(SecuredDocumentBlockSize > 1)
                {
                    // Security. Add enough padding to align the encrypted data to a fixed block size.
                    int paddingSize = checked((int)(MathUtils.AlignUp(EncryptedDataSize,
                                                                      SecuredDocumentBlockSize) - EncryptedDataSize));
                    // Example: 1000 ciphertext bytes with a SecuredDocumentBlockSize of 4096 give
                    // 3096 padding bytes when AlignUp rounds 1000 up to 4096; an already aligned
                    // size gives 0 and nothing is written.
                    if(paddingSize > 0)
                    {
                        // The padding bytes come from EntropyPool and follow the ciphertext
                        // outside the data covered by the MAC.
                        byte[] paddingBytes = EntropyPool.GetBytes(paddingSize, true);
                        destinationStream.Write(paddingBytes, 0, paddingBytes.Length);
                    }
                }
            }

            // The MAC is finalized only after every block and is not written to destinationStream;
            // the caller receives it as the return value.
            byte[] macValue = macAlgStreamWorker.ProcessFinal();

            if(lop != null)
            {
                lop.Progress(1, null, false);
            }

            return macValue;
        }

        /********************************************************************/
    }
}
