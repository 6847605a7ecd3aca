using System.Security.Cryptography;

namespace Solrovex.Crypto.Hash
{
    /// <summary>
    /// One SHA-512 computation, done by the framework's <see cref="SHA512"/>.
    /// </summary>
    public class Sha512StreamWorker : HashAlgStreamWorker
    {
        private SHA512 Hasher = SHA512.Create();

        public Sha512StreamWorker(HashAlg hashAlg)
            : base(hashAlg)
        {

        }

        public override void Process(byte[] buffer, int offset, int size)
        {
            this.Hasher.TransformBlock(buffer, offset, size, null, 0);
        }

        /// <summary>
        /// Returns the 64-byte digest; the worker cannot be used afterwards.
        /// </summary>
        public override byte[] ProcessFinal()
        {
            this.Hasher.TransformFinalBlock(new byte[0], 0, 0);
            byte[] hash = this.Hasher.Hash;
            this.Hasher.Dispose();
            return hash;
        }
    }
}
