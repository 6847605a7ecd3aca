/*
 * Incremental hasher for one computation, bound to the HashAlg that created it. Process may be
 * called repeatedly before ProcessFinal returns the digest.
 */
using Solrovex.Kernel;

namespace Solrovex.Crypto.Hash
{
    public abstract class HashAlgStreamWorker
    {
        protected HashAlg HashAlg;

        protected HashAlgStreamWorker(HashAlg hashAlg)
        {
            ValidationUtils.ObjectHasContent(hashAlg, nameof(hashAlg));
            this.HashAlg = hashAlg;
        }

        public void Process(byte[] buffer)
        {
            // Hashes the whole array.
            this.Process(buffer, 0, buffer.Length);
        }

        public abstract void Process(byte[] buffer, int offset, int size);

        public abstract byte[] ProcessFinal();
    }
}
