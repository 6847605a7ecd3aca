/*
 * Gives the shared symmetric machinery a 256-bit block, so SymmAlg works out 32-byte blocks, keys
 * and salts from AlgSizeBits. Each Create method passes the chosen padding, chaining, salt and key
 * to a new Rijndael256StreamWorker, whose last argument picks encryption or decryption.
 */
using System;

namespace Solrovex.Crypto.Symmetric {
	public class Rijndael256 : SymmAlg {
		protected Rijndael256 (): base () { }

		public Rijndael256 (SymmPaddings padding, SymmChainings chaining): base (padding, chaining) { }

		public Rijndael256 (SymmPaddings padding): base (padding, SymmChainings.Cbc) { }

		public override int AlgSizeBits => 256;

		/// <summary>
		/// Fixed date after which the algorithm is treated as expired.
		/// </summary>
		public override DateTime ExpirationTime => new DateTime (2040, 1, 1);

		public override SymmAlgStreamWorker CreateEncryptionStreamWorker (SymmPaddings padding, SymmChainings chaining, byte[] salt, byte[] key) => new Rijndael256StreamWorker (this, padding, chaining, salt, key, true);

		public override SymmAlgStreamWorker CreateDecryptionStreamWorker (SymmPaddings padding, SymmChainings chaining, byte[] salt, byte[] key) => new Rijndael256StreamWorker (this, padding, chaining, salt, key, false);

	}
}
