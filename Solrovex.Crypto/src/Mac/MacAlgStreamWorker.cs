/*
 * Base for streaming MACs: the constructor stores the algorithm and then calls the overridden
 * SetKey before any derived constructor body runs. Process feeds bytes, and ProcessFinal returns
 * the tag.
 */
using Solrovex.Crypto.Hash;
using Solrovex.Kernel;

namespace Solrovex.Crypto.Mac {
	public abstract class MacAlgStreamWorker {
		protected MacAlg MacAlg;
		protected byte[] Key;

		protected MacAlgStreamWorker (MacAlg macAlg, byte[] key) {
			ValidationUtils.ObjectHasContent (macAlg, "macAlg");
			this.MacAlg = macAlg;
			this.SetKey (key);
		}

		protected abstract void SetKey (byte[] key);

		public abstract void Process (byte[] buffer, int offset, int size);

		public void Process (byte[] buffer) {
			this.Process (buffer, 0, buffer.Length);
		}

		public abstract byte[] ProcessFinal ();

	}
}
