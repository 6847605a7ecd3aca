using System;
using Solrovex.Kernel;
using Solrovex.Crypto.Hash;

namespace Solrovex.Crypto.Asymmetric
{
    /// <summary>
    /// Base of the encryption padding <see cref="Vshe"/> and the signing padding <see cref="Vshs"/>.
    /// Both build a block of <see cref="AsymmAlg.MaxProcessableSizeBytes"/>, so its value is below the
    /// modulus, and undo or check it after the other key, refusing a block that was changed.
    /// </summary>
    public abstract class Vsh : AsymmPaddingAlg
    {
        #region IExpirableAlgorithm

        /// <summary>
        /// Expiry follows the hash.
        /// </summary>
        public override DateTime ExpirationTime
        {
            get { return this.HashAlg.ExpirationTime; }
        }

        #endregion

        #region Vsh

        #region MethodConstructor

        protected Vsh()
            : base()
        {

        }

        protected Vsh(TextEncoding textEncoding, HashAlg hashAlg)
            : base(textEncoding, hashAlg)
        {

        }

        #endregion

        #region MethodEncryption

        /// <summary>
        /// Randomized, in the manner of OAEP: the block is a random seed of the hash size, then the
        /// label hash, zeros, a 1 byte and the data. The part after the seed is masked with hash
        /// progression bytes of the seed, then the seed with those of the masked part.
        /// </summary>
        protected byte[] InternalEncryptData(byte[] buffer, AsymmAlg asymmAlg)
        {
            ValidationUtils.ObjectHasContent(asymmAlg, nameof(asymmAlg));
            int size = asymmAlg.MaxProcessableSizeBytes;
            int hashSize = this.HashAlg.AlgSizeBytes;
            ValidationUtils.Array(buffer, 1, size - 2 * hashSize - 1, nameof(buffer));

            byte[] block = new byte[size];
            Buffer.BlockCopy(EntropyPool.GetBytes(hashSize, true), 0, block, 0, hashSize);
            Buffer.BlockCopy(GetLabelHash(), 0, block, hashSize, hashSize);
            block[size - buffer.Length - 1] = 1;
            Buffer.BlockCopy(buffer, 0, block, size - buffer.Length, buffer.Length);

            XorWithProgression(block, 0, hashSize, hashSize, size - hashSize);
            XorWithProgression(block, hashSize, size - hashSize, 0, hashSize);

            return asymmAlg.ProcessWithPublicKey(block, true);
        }

        protected byte[] InternalDecryptData(byte[] buffer, AsymmAlg asymmAlg)
        {
            ValidationUtils.ArrayHasContent(buffer, nameof(buffer));
            ValidationUtils.ObjectHasContent(asymmAlg, nameof(asymmAlg));
            int size = asymmAlg.MaxProcessableSizeBytes;
            int hashSize = this.HashAlg.AlgSizeBytes;

            // The private key's result drops the leading zero bytes, which are put back.
            byte[] block = asymmAlg.ProcessWithPrivateKey(buffer, false);
            if (block.Length > size)
                throw new ValidationException("The decrypted data was changed or encrypted with another key.");
            block = BufferUtils.PadBeginningWithZeros(block, size);

            XorWithProgression(block, hashSize, size - hashSize, 0, hashSize);
            XorWithProgression(block, 0, hashSize, hashSize, size - hashSize);

            int start = 2 * hashSize;
            while (start < size - 1 && block[start] == 0)
                start++;
            if (!BufferUtils.Equals(block, hashSize, GetLabelHash(), 0, hashSize) || block[start] != 1 || start == size - 1)
                throw new ValidationException("The decrypted data was changed or encrypted with another key.");

            start++;
            byte[] data = new byte[size - start];
            Buffer.BlockCopy(block, start, data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// The hash of this padding's name, which an encrypted block carries.
        /// </summary>
        private byte[] GetLabelHash()
        {
            return this.HashAlg.Compute(this.TextEncoding, true, nameof(Vsh));
        }

        /// <summary>
        /// XORs a part of the block with the hash progression bytes of another part. The progression
        /// advances its seed, so it gets a copy.
        /// </summary>
        private void XorWithProgression(byte[] block, int seedOffset, int seedSize, int offset, int size)
        {
            byte[] seed = new byte[seedSize];
            Buffer.BlockCopy(block, seedOffset, seed, 0, seedSize);
            byte[] mask = this.HashAlg.GetProgressionBytes(seed, size);
            for (int i = 0; i < size; i++)
                block[offset + i] ^= mask[i];
        }

        #endregion

        #region MethodSigning

        /// <summary>
        /// Deterministic: the block is a 1 byte, 0xFF bytes, a zero byte and the hash of the data.
        /// </summary>
        protected byte[] InternalSignData(byte[] buffer, AsymmAlg asymmAlg)
        {
            ValidationUtils.ObjectHasContent(asymmAlg, nameof(asymmAlg));
            return asymmAlg.ProcessWithPrivateKey(GetSignatureBlock(buffer, asymmAlg), true);
        }

        /// <summary>
        /// Throws <see cref="InvalidSignatureException"/> when the public key does not turn the
        /// signature into the block of the data.
        /// </summary>
        protected void InternalVerifyDataSignature(byte[] buffer, byte[] signature, AsymmAlg asymmAlg)
        {
            ValidationUtils.ArrayHasContent(signature, nameof(signature));
            ValidationUtils.ObjectHasContent(asymmAlg, nameof(asymmAlg));
            // The block starts with a 1 byte, so the public key's result has its full length.
            if (!BufferUtils.Equals(asymmAlg.ProcessWithPublicKey(signature, false), GetSignatureBlock(buffer, asymmAlg)))
                throw new InvalidSignatureException("The signature does not match the data: one was changed, or it was signed with another key.");
        }

        private byte[] GetSignatureBlock(byte[] buffer, AsymmAlg asymmAlg)
        {
            ValidationUtils.ArrayHasContent(buffer, nameof(buffer));
            byte[] hash = this.HashAlg.Compute(buffer);
            byte[] block = BufferUtils.GetInitialized(asymmAlg.MaxProcessableSizeBytes, 0xFF);
            block[0] = 1;
            block[block.Length - hash.Length - 1] = 0;
            Buffer.BlockCopy(hash, 0, block, block.Length - hash.Length, hash.Length);
            return block;
        }

        #endregion

        #endregion
    }
}
