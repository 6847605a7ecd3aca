/*
 * SHA-512 parameters: 512-bit output (64 bytes), a 128-byte super block, and stream workers of
 * type Sha512StreamWorker bound to this instance.
 */
using System;

namespace Solrovex.Crypto.Hash
{
    public class Sha512 : HashAlg
    {
        public override int AlgSizeBits
        {
            get { return 512; }
        }

        public override int SuperBlockSizeBytes
        {
            get { return 128; }
        }

        public override DateTime ExpirationTime
        {
            get { return new DateTime(2040, 1, 1); }
        }

        public override HashAlgStreamWorker CreateStreamWorker()
        {
            return new Sha512StreamWorker(this);
        }
    }
}
