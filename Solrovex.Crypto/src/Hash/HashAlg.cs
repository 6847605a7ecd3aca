/*
 * Abstract hash algorithm where subclasses supply the sizes and a stream worker factory. Each
 * Compute overload creates a fresh worker, feeds it the data, and finalizes, so no hashing state
 * is kept between calls. GetProgressionBytes stretches a seed into any number of bytes by hashing
 * successively incremented seeds.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Crypto.Hash
{
    public abstract class HashAlg :
        IImmutableAlgorithm,
        IProgressionAlgorithm,
        IDocument,
        IPortableType
    {
        #region IRegistrableAlgorithm

        public abstract DateTime ExpirationTime { get; }

        #endregion

        #region HashAlg

        public abstract int AlgSizeBits { get; }

        public int AlgSizeBytes
        {
            // For example, 512 bits gives 64 bytes.
            get { return AlgSizeBits / 8; }
        }

        public abstract int SuperBlockSizeBytes { get; }

        public abstract HashAlgStreamWorker CreateStreamWorker();

        public byte[] Compute(byte[] buffer, int offset, int size)
        {
            HashAlgStreamWorker hasher = CreateStreamWorker();
            hasher.Process(buffer, offset, size);
            return hasher.ProcessFinal();
        }

        public byte[] Compute(byte[] buffer)
        {
            return Compute(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Encodes each value with ScalarEncoder and hashes the results in order; a null or empty
        /// value array, or any null element, is rejected.
        /// </summary>
        public byte[] Compute(TextEncoding textEncoding, bool includeDataSize, params object[] datas)
        {
            ValidationUtils.ArrayHasContent(datas, "datas");

            // A null encoding falls back to KernelUtils.GetDeepTextEncoding, so the same values
            // hash the same way whether or not an encoding is passed.
            if (textEncoding == null)
                textEncoding = KernelUtils.GetDeepTextEncoding();

            HashAlgStreamWorker hasher = CreateStreamWorker();

            for (int i = 0; i < datas.Length; i++)
            {
                var data = datas[i];
                ValidationUtils.ObjectHasContent(data, $"datas[ {i} ]");
                var dataBuffer = ScalarEncoder.ValueToBuffer(data, textEncoding, true);

                if (includeDataSize)
                {
                    // An 8-byte length in BitConverter's platform byte order precedes each value.
                    // With the prefix, ("ab","c") and ("a","bc") hash differently.
                    byte[] dataBufferSize = BitConverter.GetBytes((long)dataBuffer.Length);
                    hasher.Process(dataBufferSize);
                }

                hasher.Process(dataBuffer);
            }

            return hasher.ProcessFinal();
        }

        #endregion

        #region IProgressionAlgorithm

        /// <summary>
        /// Fills the output with whole hashes of the seed, advancing the seed before each hash, and
        /// truncates the last block.
        /// </summary>
        public byte[] GetProgressionBytes(byte[] seed, int size)
        {
            ValidationUtils.ArrayHasContent(seed, "seed");
            ValidationUtils.Integer(size, 1, int.MaxValue, "size");

            byte[] progressionBytes = new byte[size];
            int filled = 0;

            while (filled < size)
            {
                // The seed array is incremented in place before hashing, so the caller's array
                // changes and the seed exactly as passed is never hashed.
                BufferUtils.Increment(seed, 0, seed.Length, true);
                HashAlgStreamWorker hasher = CreateStreamWorker();
                hasher.Process(seed);
                byte[] hash = hasher.ProcessFinal();
                // With a 64-byte hash and size 100, the first pass copies 64 bytes and the second
                // copies 36.
                int count = Math.Min(hash.Length, size - filled);
                Buffer.BlockCopy(hash, 0, progressionBytes, filled, count);
                filled += count;
            }

            return progressionBytes;
        }

        #endregion
    }
}
