/*
 * Computes a keyed hash in two passes in the HMAC pattern. SetKey, run from the base constructor,
 * fits the key to the hash's super-block size and starts an inner hash over the key XORed with
 * 0x36 bytes. Process streams data into that hash, and ProcessFinal hashes the key XORed with 0x5c
 * bytes followed by the inner digest.
 */
using Solrovex.Crypto.Hash;
using Solrovex.Kernel;

namespace Solrovex.Crypto.Mac {
	public class BckAlgStreamWorker: Crypto.Mac.MacAlgStreamWorker {
		private const byte padding36 = 0x36;
		private const byte padding5c = 0x5c;

		private HashAlgStreamWorker HashStreamWorker;

		public BckAlgStreamWorker (MacAlg macAlg, byte[] key) : base (macAlg, key) { }

		protected override void SetKey (byte[] key) {
			ValidationUtils.ArrayHasContent (key, "key");
			HashAlg hashAlg = this.MacAlg.HashAlg;
			// A key of the block size is kept, a longer one is replaced by its digest, and a
			// shorter one is padded to the block size with PadEndWithZeros; for example, a 20-byte
			// key with a 64-byte block gains 44 bytes.
			if (key.Length == hashAlg.SuperBlockSizeBytes) {
				this.Key = key;
			}
			if (key.Length > hashAlg.SuperBlockSizeBytes) {
				this.Key = hashAlg.Compute (key);
			}
			if (key.Length < hashAlg.SuperBlockSizeBytes) {
				this.Key = BufferUtils.PadEndWithZeros (key, hashAlg.SuperBlockSizeBytes);
			}
			this.HashStreamWorker = hashAlg.CreateStreamWorker ();
			byte[] outerXorPad = BufferUtils.ContiguousXor (BufferUtils.GetInitialized (hashAlg.SuperBlockSizeBytes, BckAlgStreamWorker.padding36), this.Key, 0);
			this.HashStreamWorker.Process (outerXorPad);
		}

		public override void Process (byte[] buffer, int offset, int size) {
			this.HashStreamWorker.Process (buffer, offset, size);
		}

		public override byte[] ProcessFinal () {
			byte[] message = this.HashStreamWorker.ProcessFinal ();
			HashAlg hashAlg = this.MacAlg.HashAlg;
			this.HashStreamWorker = hashAlg.CreateStreamWorker ();
			byte[] innerXorPad = BufferUtils.ContiguousXor (BufferUtils.GetInitialized (hashAlg.SuperBlockSizeBytes, BckAlgStreamWorker.padding5c), this.Key, 0);
			this.HashStreamWorker.Process (innerXorPad);
			this.HashStreamWorker.Process (message);
			message = this.HashStreamWorker.ProcessFinal ();
			// With MacAlg cleared, a second ProcessFinal cannot reach the hash algorithm.
			this.MacAlg = null;
			return message;
		}

	}
}
