/*
 * Holds a cipher's default padding and chaining and turns each one-shot Encrypt or Decrypt call
 * into a fresh stream worker that is finished by a single ProcessFinal. Subclasses supply the
 * block size in bits and the workers, and every byte size here is derived from AlgSizeBits.
 * Overloads that leave out padding and chaining use the stored properties. Overloads that leave
 * out offset and count cover the whole buffer.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Crypto.Symmetric {
	public abstract class SymmAlg: IImmutableAlgorithm, IDocument, IPortableType {
		private SymmPaddings _Padding;
		private SymmChainings _Chaining;

		public abstract int AlgSizeBits { get; }

		public abstract DateTime ExpirationTime { get; }

		/// <summary>
		/// Leaves Padding and Chaining at their enum defaults, for subclasses that set them later
		/// through the protected setters.
		/// </summary>
		protected SymmAlg () {
		}

		public SymmAlg (SymmPaddings padding, SymmChainings chaining) {
			this.Padding = padding;
			this.Chaining = chaining;
		}

		/// <summary>
		/// Bits to bytes, so 256 bits give 32 bytes.
		/// </summary>
		public int AlgSizeBytes => this.AlgSizeBits >> 3;

		[Serialize]
		public SymmPaddings Padding {
			get => this._Padding;
			protected set => this._Padding = value;
		}
		[Serialize]
		public SymmChainings Chaining {
			get => this._Chaining;
			protected set => this._Chaining = value;
		}

		/// <summary>
		/// Accepts only whole blocks: with 32-byte blocks, 96 bytes give 3 blocks and 70 bytes
		/// throw.
		/// </summary>
		public int GetBlockCount (byte[] buffer) {
			if (buffer.Length % this.AlgSizeBytes != 0) {
				throw new ValidationException ($"The specified buffer is not aligned at algorithm size.");
			}
			return buffer.Length / this.AlgSizeBytes;
		}

		/// <summary>
		/// Shorter buffers are copied into a zero-filled block of the algorithm size.
		/// </summary>
		public byte[] AlignToAlgSize (byte[] buffer) {
			ValidationUtils.ArrayHasContent (buffer, "buffer");
			// A buffer that is already one block long is returned as the same array, so changes
			// made through the result reach the caller's array.
			if (buffer.Length == this.AlgSizeBytes) {
				return buffer;
			}
			byte[] alignedBuffer = new byte[ this.AlgSizeBytes ];
			BufferUtils.ContiguousCopy (buffer, alignedBuffer);
			return alignedBuffer;
		}

		public abstract SymmAlgStreamWorker CreateEncryptionStreamWorker (SymmPaddings padding, SymmChainings chaining, byte[] salt, byte[] key);

		public abstract SymmAlgStreamWorker CreateDecryptionStreamWorker (SymmPaddings padding, SymmChainings chaining, byte[] salt, byte[] key);

		/// <summary>
		/// Uses the stored Padding and Chaining, so the worker matches the algorithm's own
		/// configuration.
		/// </summary>
		public SymmAlgStreamWorker CreateEncryptionStreamWorker (byte[] salt, byte[] key) => this.CreateEncryptionStreamWorker (this.Padding, this.Chaining, salt, key);

		public SymmAlgStreamWorker CreateDecryptionStreamWorker (byte[] salt, byte[] key) => this.CreateDecryptionStreamWorker (this.Padding, this.Chaining, salt, key);

		/// <summary>
		/// Builds one worker and finishes it with a single ProcessFinal call, so chaining starts
		/// from the salt each time and no state carries over between calls.
		/// </summary>
		public byte[] Encrypt (byte[] buffer, int offset, int count, SymmPaddings padding, SymmChainings chaining, byte[] salt, byte[] key) {
			byte[] encryptedBuffer =
				this
				.CreateEncryptionStreamWorker (padding, chaining, salt, key)
				.ProcessFinal (buffer, offset, count);
			// Padding can add at most one block, so the ciphertext must be aligned and no more
			// than one block longer than the input.
			if (encryptedBuffer.Length % this.AlgSizeBytes != 0 || encryptedBuffer.Length < buffer.Length - offset && encryptedBuffer.Length > buffer.Length - offset + this.AlgSizeBytes) {
				throw new ValidationException ($"The size of the encrypted data must be multiple of {this.AlgSizeBytes} bytes and between [{buffer.Length - offset}...{buffer.Length - offset + this.AlgSizeBytes}], not {encryptedBuffer.Length}.");
			}
			return encryptedBuffer;
		}

		public byte[] Encrypt (byte[] buffer, int offset, int count, byte[] salt, byte[] key) => this.Encrypt (buffer, offset, count, this.Padding, this.Chaining, salt, key);

		public byte[] Encrypt (byte[] buffer, SymmPaddings padding, SymmChainings chaining, byte[] salt, byte[] key) => this.Encrypt (buffer, 0, buffer.Length, padding, chaining, salt, key);

		public byte[] Encrypt (byte[] buffer, byte[] salt, byte[] key) => this.Encrypt (buffer, 0, buffer.Length, this.Padding, this.Chaining, salt, key);

		/// <summary>
		/// The size check is bounded by count, the length of the decrypted slice: with 32-byte
		/// blocks, 64 bytes of ciphertext must give between 32 and 64 bytes of plaintext.
		/// </summary>
		public byte[] Decrypt (byte[] buffer, int offset, int count, SymmPaddings padding, SymmChainings chaining, byte[] salt, byte[] key) {
			byte[] decryptedBuffer =
				this
				.CreateDecryptionStreamWorker (padding, chaining, salt, key)
				.ProcessFinal (buffer, offset, count);
			// Removing the padding shortens the data by at most one block.
			if (decryptedBuffer.Length < count - this.AlgSizeBytes || decryptedBuffer.Length > count) {
				throw new ValidationException ($"The size of the decrypted data must be between [{count - this.AlgSizeBytes}...{count}] bytes, not {decryptedBuffer.Length}.");
			}
			return decryptedBuffer;
		}

		public byte[] Decrypt (byte[] buffer, int offset, int count, byte[] salt, byte[] key) => this.Decrypt (buffer, offset, count, this.Padding, this.Chaining, salt, key);

		public byte[] Decrypt (byte[] buffer, SymmPaddings padding, SymmChainings chaining, byte[] salt, byte[] key) => this.Decrypt (buffer, 0, buffer.Length, padding, chaining, salt, key);

		/// <summary>
		/// The salt must be the one used to encrypt, because it seeds the chaining value that the
		/// first block is combined with.
		/// </summary>
		public byte[] Decrypt (byte[] buffer, byte[] salt, byte[] key) => this.Decrypt (buffer, 0, buffer.Length, this.Padding, this.Chaining, salt, key);

	}
}
