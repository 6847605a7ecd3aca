/*
 * A hash-based MAC algorithm whose expiration time is its hash algorithm's and whose stream
 * workers are created per key.
 */
using System;
using Solrovex.Crypto.Hash;

namespace Solrovex.Crypto.Mac {
	public class Bck : MacAlg {
		protected Bck () : base () { }

		public Bck (HashAlg hashAlg) : base (hashAlg) { }

		public override DateTime ExpirationTime => this.HashAlg.ExpirationTime;

		public override MacAlgStreamWorker CreateStreamWorker (byte[] key) => new BckAlgStreamWorker (this, key);

	}
}
