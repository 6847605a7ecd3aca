using System;
using Solrovex.Crypto.Hash;
using Solrovex.Crypto.Symmetric;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Crypto
{
    /// <summary>
    /// An entropy algorithm derivative encapsulating a hash and a symmetric algorithm.
    /// </summary>
    public class Mash : EntropyAlg
    {
        /// <summary>
        /// The number of dynamic keys, should be a power of 2 for mathematical consistency.
        /// </summary>
        public const int DynamicStatesCount = 32;

        /// <summary>
        /// Allocates a blank instance to be passed to <see cref="DeserializeFromStream(System.IO.Stream)"/>.
        /// </summary>
        protected Mash() { }

        #region Interface

        #region Abstract Class IEntropyAlg

        /// <summary>
        /// The algorithm's state size after it has already been merged with other states and or the random seed state might have extra serialized information.
        ///
        /// Used by <see cref="Merge(EntropyAlg)"/> to request the required number of bytes from the source.
        /// </summary>
        public override int MergingStateSize
        {
            get { return PersistentState.Length; }
        }

        protected override void Validate()
        {
            var size = HashAlg.AlgSizeBytes;
            if (PersistentState.Length != size)
                throw new ValidationException($"The persistent state size is {PersistentState.Length} not {size}.");

            // Padding is forbidden because a padding algorithm could call back into the entropy
            // source while it is generating.
            if (SymmAlg.Padding != SymmPaddings.None)
                throw new ValidationException($"The padding of the symmetric encryption algorithm must be \"{SymmPaddings.None}\", else the algorithm might call back the entropy algorithm.");

            // The counter must fit in one cipher block, because it is aligned to the block size as
            // plain text.
            if (ProgressionCounter.Length > SymmAlg.AlgSizeBytes)
                throw new ValidationException($"The progression counter size is {ProgressionCounter.Length} bytes but the maximum allowed is {SymmAlg.AlgSizeBytes} bytes.");
        }

        #endregion Abstract Class IEntropyAlg
        #endregion Interface

        /// <summary>
        /// <inheritdoc cref="PersistentState"/>
        /// </summary>
        private byte[] _PersistentState;

        /// <summary>
        /// <inheritdoc cref="PersistentState"/>
        /// </summary>
        [Serialize]
        protected byte[] PersistentState
        {
            get { return _PersistentState; }
            set
            {
                ValidationUtils.ArrayHasContent(value, nameof(PersistentState));
                _PersistentState = value;
            }
        }

        /// <summary>
        /// Generates new encryption salts and keys after this number of counter updates.
        /// </summary>
        public const int AdvanceStateAfterBytes = 1048576/*0x100000*/;

        /// <summary>
        /// The number of encrypted blocks after which the state is advanced.
        /// </summary>
        private int AdvanceStateAfterBlocks;

        /// <summary>
        /// The current salt for encrypting the counter.
        /// </summary>
        private byte[] EncryptionSalt;

        /// <summary>
        /// The current encryption key.
        /// </summary>
        private byte[] EncryptionKey;

        /// <summary>
        /// Counts the state advances, each dynamic state is mixed into the salt and key at half the rate of the previous one.
        /// </summary>
        private int EncryptionSaltKeyUpdateCounter;

        /// <summary>
        /// The dynamic states mixed into the encryption salt and key.
        /// </summary>
        private byte[][] DynamicStates = new byte[DynamicStatesCount][];

        /// <summary>
        /// <inheritdoc cref="HashAlg"/>
        /// </summary>
        private HashAlg _HashAlg;

        /// <summary>
        /// The hash algorithm to digest the inputs.
        /// </summary>
        [Serialize]
        public HashAlg HashAlg
        {
            get { return _HashAlg; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(HashAlg));
                _HashAlg = value;
            }
        }

        /// <summary>
        /// <inheritdoc cref="SymmAlg"/>
        /// </summary>
        private SymmAlg _SymmAlg;

        /// <summary>
        /// The symmetric encryption algorithm that encrypts the progression counter, as the cipher text will be the generated entropy.
        /// No padding to avoid callbacks to this class.
        /// </summary>
        [Serialize]
        public SymmAlg SymmAlg
        {
            get { return _SymmAlg; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(SymmAlg));
                _SymmAlg = value;
            }
        }

        /// <summary>
        /// Initializes an instance.
        /// </summary>
        /// <param name="textEncoding"><inheritdoc cref="TextEncoding"/></param>
        /// <param name="hashAlg"></param>
        /// <param name="symmAlg"></param>
        public Mash(TextEncoding textEncoding, HashAlg hashAlg, SymmAlg symmAlg)
            : base(textEncoding)
        {
            HashAlg = hashAlg;
            SymmAlg = symmAlg;

            SetupState();
        }

        protected override void SetupState()
        {
            // Counts whole blocks; for example a 16 byte block gives 65536 blocks per state
            // advance.
            AdvanceStateAfterBlocks = AdvanceStateAfterBytes / SymmAlg.AlgSizeBytes;

            int generationCounter = 0;

            // A deserialized state keeps its persistent state; only a new instance is seeded from
            // slow system entropy.
            if (BufferUtils.NoContent(PersistentState))
            {
                // The counter is appended to every hash, so two hashes of the same inputs still
                // give different outputs.
                ++generationCounter;

                PersistentState = HashAlg.Compute(null, true, CryptoUtils.GetSystemEntropy(true), BitConverter.GetBytes(generationCounter));
            }

            for (int i = 0; i < DynamicStatesCount; ++i)
            {
                ++generationCounter;

                DynamicStates[i] = HashAlg.Compute(null, true, PersistentState, BitConverter.GetBytes(generationCounter));
            }

            ++generationCounter;

            EncryptionSalt = HashAlg.Compute(null, true, PersistentState, DynamicStates[0], BitConverter.GetBytes(generationCounter));

            ++generationCounter;

            EncryptionKey = HashAlg.Compute(null, true, PersistentState, DynamicStates[31], EncryptionSalt, BitConverter.GetBytes(generationCounter));

            // Hash outputs are brought to the cipher size before use.
            EncryptionSalt = SymmAlg.AlignToAlgSize(EncryptionSalt);
            EncryptionKey = SymmAlg.AlignToAlgSize(EncryptionKey);
        }

        /// <summary>
        /// <inheritdoc cref="Add(byte[])"/>
        /// </summary>
        /// <param name="buffer"></param>
        private void AdvanceState(byte[] buffer)
        {
            int inputConditionsCounter = 0;

            #region Timing and Concurrency Entropy.

            ++inputConditionsCounter;
            byte[] timingEntropy;

            // The caller's buffer is optional; null or empty input still mixes in fresh timing
            // entropy.
            if (BufferUtils.HasContent(buffer))
                timingEntropy = HashAlg.Compute(null, true, CryptoUtils.GetSystemEntropy(), buffer, BitConverter.GetBytes(inputConditionsCounter));
            else
                timingEntropy = HashAlg.Compute(null, true, CryptoUtils.GetSystemEntropy(), BitConverter.GetBytes(inputConditionsCounter));

            #endregion Timing and Concurrency Entropy.

            #region Persistent State

            ++inputConditionsCounter;
            PersistentState = HashAlg.Compute(null, true, PersistentState, timingEntropy, BitConverter.GetBytes(inputConditionsCounter));
            #endregion Persistent State

            #region Progression and lag.

            for (int i = 0; i < DynamicStatesCount; ++i)
            {
                ++inputConditionsCounter;
                DynamicStates[i] = HashAlg.Compute(null, true, PersistentState, DynamicStates[i], timingEntropy, BitConverter.GetBytes(inputConditionsCounter));
            }

            ++inputConditionsCounter;
            EncryptionSalt = HashAlg.Compute(null, true, PersistentState, EncryptionSalt, EncryptionKey, BitConverter.GetBytes(inputConditionsCounter));

            ++inputConditionsCounter;
            EncryptionKey = HashAlg.Compute(null, true, PersistentState, EncryptionKey, EncryptionSalt, BitConverter.GetBytes(inputConditionsCounter));

            for (int i = 0; i < DynamicStatesCount; ++i)
            {
                // Dynamic state i is mixed every 2^(i+1) advances; for example state 0 every
                // second advance and state 1 every fourth.
                if (EncryptionSaltKeyUpdateCounter % (1 << (i + 1)) == 0)//The lag means not all dynamic states are mixed at each advance.
                {
                    ++inputConditionsCounter;
                    EncryptionSalt = HashAlg.Compute(null, true, DynamicStates[i], EncryptionSalt, BitConverter.GetBytes(inputConditionsCounter));

                    ++inputConditionsCounter;
                    EncryptionKey = HashAlg.Compute(null, true, DynamicStates[i], EncryptionKey, BitConverter.GetBytes(inputConditionsCounter));
                }
            }
            
            ++EncryptionSaltKeyUpdateCounter;

            EncryptionSalt = SymmAlg.AlignToAlgSize(EncryptionSalt);
            EncryptionKey = SymmAlg.AlignToAlgSize(EncryptionKey);

            #endregion Progression and lag.
        }

        /// <summary>
        /// <inheritdoc cref="EntropyAlg.Add(byte[])"/>
        /// </summary>
        /// <param name="buffer"></param>

        public override void Add(byte[] buffer)
        {
            AdvanceState(buffer);
        }

        /// <summary>
        /// <inheritdoc cref="EntropyAlg.GetBytes(int)"/>
        /// </summary>
        /// <param name="size"></param>
        /// <returns></returns>
        public override byte[] GetBytes(int size)
        {
            ValidationUtils.Integer(size, 1, int.MaxValue, nameof(size));

            byte[] buffer = new byte[size];
            SymmAlgStreamWorker encryptionStreamWorker = null;

            int offset = 0;
            while (offset < size)
            {
                // The worker is null on the first loop, so each call advances the state and rekeys
                // before its first block.
                if (BufferUtils.FragmentModulo(ProgressionCounter, Convert.ToUInt64(AdvanceStateAfterBlocks)) == 0 || encryptionStreamWorker == null)//advance at first run
                {
                    AdvanceState(null);

                    encryptionStreamWorker = SymmAlg.CreateEncryptionStreamWorker(EncryptionSalt, EncryptionKey);//Reset.
                }

                // The counter is incremented before encryption, so no counter value is encrypted
                // twice under one key.
                BufferUtils.Increment(ProgressionCounter, true);//This increment is shared with other instances needing entropy.

                byte[] plainText = this.SymmAlg.AlignToAlgSize(ProgressionCounter);

                byte[] cipherText = encryptionStreamWorker.Process(plainText);

                // The last block is cut to the remaining size, and its unused cipher bytes are
                // dropped.
                int partSize = Math.Min(cipherText.Length, size - offset);
                Buffer.BlockCopy(cipherText, 0, buffer, offset, partSize);

                offset += partSize;
            }

            return buffer;
        }
    }
}
