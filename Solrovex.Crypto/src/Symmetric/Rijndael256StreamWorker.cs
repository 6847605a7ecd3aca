using System.Security.Cryptography;

namespace Solrovex.Crypto.Symmetric {
	/// <summary>
	/// Rijndael with a 256-bit block and key. The framework's RijndaelManaged does the block step
	/// (ECB, no padding, one block at a time); chaining and padding are done by the base.
	/// </summary>
	public class Rijndael256StreamWorker: SymmAlgStreamWorker {
		private ICryptoTransform Transform;

		public Rijndael256StreamWorker (SymmAlg symmAlg, SymmPaddings padding, SymmChainings chaining, byte[] salt, byte[] key, bool isEncrypt): base (symmAlg, padding, chaining, salt, key, isEncrypt) { }

		/// <summary>
		/// Runs from the base constructor when the key is set, after IsEncrypt.
		/// </summary>
		protected override void ExpandKey () {
			using (RijndaelManaged rijndael = new RijndaelManaged { BlockSize = 256, KeySize = 256, Mode = CipherMode.ECB, Padding = PaddingMode.None }) {
				rijndael.Key = this.Key;
				this.Transform = this.IsEncrypt ? rijndael.CreateEncryptor () : rijndael.CreateDecryptor ();
			}
		}

		protected override void ProcessBlock (byte[] input, byte[] output) {
			this.Transform.TransformBlock (input, 0, this.SymmAlg.AlgSizeBytes, output, 0);
		}

	}
}
