/*
 * Runs a block cipher over a stream, leaving the single-block transform (ProcessBlock) and the key
 * schedule (ExpandKey) to subclasses while handling CBC or unchained block order and the final
 * padding here. The salt seeds the CBC chaining value. Callers pass whole-block chunks to Process
 * and then call ProcessFinal once for the tail, which adds or removes padding and clears SymmAlg.
 * When decrypting with padding, each Process call withholds its last block in WorkBuffer so that
 * ProcessFinal can decrypt it last and read the padding length from it.
 */
using System;
using Solrovex.Kernel;

namespace Solrovex.Crypto.Symmetric {
	public abstract class SymmAlgStreamWorker {
		protected SymmAlg SymmAlg;
		protected SymmPaddings Padding;
		protected SymmChainings Chaining;

		protected bool IsEncrypt = true;

		/// <summary>
		/// Previous ciphertext block for CBC, started as a copy of the salt; because it is a
		/// separate array, the CBC XOR never writes into the Salt array.
		/// </summary>
		private byte[] ChainingBuffer;
		/// <summary>
		/// Staging copy of the block being transformed; while IsLastBlock is true it holds the
		/// withheld ciphertext block instead.
		/// </summary>
		private byte[] WorkBuffer;
		private byte[] WorkOut;
		/// <summary>
		/// True while WorkBuffer holds a withheld block that has not yet been decrypted and output.
		/// </summary>
		private bool IsLastBlock;

		private byte[] _Salt;
		private byte[] _Key;

		/// <summary>
		/// SymmAlg must be assigned first because the Salt and Key setters check lengths against
		/// its AlgSizeBytes. The Key setter then calls ExpandKey, which runs before any derived
		/// constructor body.
		/// </summary>
		protected SymmAlgStreamWorker (SymmAlg symmAlg, SymmPaddings padding, SymmChainings chaining, byte[] salt, byte[] key, bool isEncrypt) {
			ValidationUtils.ObjectHasContent (symmAlg, "symmAlg");
			SymmAlg = symmAlg;
			this.Padding = padding;
			this.Chaining = chaining;
			int size = SymmAlg.AlgSizeBytes;
			this.ChainingBuffer = new byte[ size ];
			this.WorkBuffer = new byte[ size ];
			this.WorkOut = new byte[ size ];
			this.IsEncrypt = isEncrypt;
			this.Salt = salt;
			this.Key = key;
			// CBC starts from the salt, so with 16-byte blocks the first plaintext block is XORed
			// with the 16 salt bytes.
			Buffer.BlockCopy (this.Salt, 0, this.ChainingBuffer, 0, size);
		}

		public byte[] Salt {
			get => this._Salt;
			protected set {
				ValidationUtils.ArrayHasContent (value, "Salt");
				if (value.Length != SymmAlg.AlgSizeBytes) {
					throw new ValidationException ($"The size of the salt is {value.Length} instead of {SymmAlg.AlgSizeBytes}.");
				}
				this._Salt = value;
			}
		}

		public byte[] Key {
			get => this._Key;
			protected set {
				ValidationUtils.ArrayHasContent (value, "Key");
				if (value.Length != SymmAlg.AlgSizeBytes) {
					throw new ValidationException ($"The size of the encryption key is {value.Length} instead of {SymmAlg.AlgSizeBytes}.");
				}
				this._Key = value;
				// Every key assignment reruns the subclass key schedule, so the expanded state
				// follows Key.
				this.ExpandKey ();
			}
		}

		/// <summary>
		/// Only padded decryption withholds a block, because the padding length sits in the last
		/// decrypted byte and it is not known which block is last until ProcessFinal.
		/// </summary>
		private bool KeepLastBlock => !this.IsEncrypt && this.Padding != SymmPaddings.None;

		protected abstract void ExpandKey ();

		/// <summary>
		/// An empty buffer allows only offset 0, and a count of 0 returns without drawing any
		/// entropy-pool bytes.
		/// </summary>
		private static void RandomFill (byte[] buffer, int offset, int count) {
			ValidationUtils.ObjectHasContent (buffer, "buffer");
			ValidationUtils.Integer (offset, 0, buffer.Length == 0 ? 0 : checked ( buffer.Length - 1 ), "offset");
			ValidationUtils.Integer (count, 0, checked ( buffer.Length - offset ), "count");
			if (count <= 0) {
				return;
			}
			Buffer.BlockCopy (EntropyPool.GetBytes (count, true), 0, buffer, offset, count);
		}

		/// <summary>
		/// While withholding, a call's output is one block shorter than its input unless a block is
		/// already held; that block is released and the new last one kept, so the sizes match. With
		/// 16-byte blocks, 48 input bytes give 32 on the first call and 48 on later ones.
		/// </summary>
		private int GetTransformOutputSize (int intputSize) {
			if (this.KeepLastBlock) {
				return checked ( intputSize + ( this.IsLastBlock ? 0 : checked ( 0 - this.SymmAlg.AlgSizeBytes ) ) );
			}
			return intputSize;
		}

		/// <summary>
		/// Returns the bytes written; inputCount must be at least one block and a multiple of the
		/// block size.
		/// </summary>
		private int TransformBlocks (byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
			ValidationUtils.ArrayHasContent (inputBuffer, "inputBuffer");
			ValidationUtils.Integer (inputOffset, 0, checked ( inputBuffer.Length - 1 ), "inputOffset");
			ValidationUtils.Integer (inputCount, 1, checked ( inputBuffer.Length - inputOffset ), "inputCount");
			ValidationUtils.ObjectHasContent (outputBuffer, "outputBuffer");
			int algSize = SymmAlg.AlgSizeBytes;
			int outputSize = this.GetTransformOutputSize (inputCount);
			ValidationUtils.Integer (outputOffset, 0, checked ( outputBuffer.Length - outputSize ), "outputOffset");
			if (this.Salt.NoContent () || this.Key.NoContent ()) {
				throw new ValidationException ($"The state of the symmetric cryptographic algorithm was not set.");
			}
			if (inputCount % algSize != 0) {
				throw new ValidationException ($"Input buffer is not aligned to the algorithm size.");
			}
			int currentOffset = inputOffset;
			// With withholding, a single 16-byte block gives zero blocks to transform and is only
			// stored.
			int inputBlocks = inputCount == algSize ? 1 : inputCount / algSize;
			if (this.KeepLastBlock) {
				inputBlocks -= 1;
			}
			int outputCount = 0;
			// A block held from the previous call is decrypted first, so the output keeps the
			// input order and the CBC chain stays in sequence.
			if (this.IsLastBlock) {
				this.TransformBlockWithChaining (this.WorkBuffer, this.WorkOut);
				Buffer.BlockCopy (this.WorkOut, 0, outputBuffer, outputOffset, algSize);
				outputOffset += algSize;
				outputCount += algSize;
				this.IsLastBlock = false;
			}
			for (int b = 0; b < inputBlocks; b++) {
				Buffer.BlockCopy (inputBuffer, currentOffset, this.WorkBuffer, 0, algSize);
				this.TransformBlockWithChaining (this.WorkBuffer, this.WorkOut);
				Buffer.BlockCopy (this.WorkOut, 0, outputBuffer, outputOffset, algSize);
				currentOffset += algSize;
				outputOffset += algSize;
				outputCount += algSize;
			}
			// The untransformed last block waits in WorkBuffer for the next call or for
			// ProcessFinal.
			if (this.KeepLastBlock) {
				Buffer.BlockCopy (inputBuffer, currentOffset, this.WorkBuffer, 0, algSize);
				this.IsLastBlock = true;
			}
			return outputCount;
		}

		/// <summary>
		/// Example with 16-byte blocks and PKCS7: 37 input bytes give 32 whole-block bytes and 5
		/// left over, a 48-byte output and a padding of 11. Bytes 37 to 47 are set to 11, and the 5
		/// tail bytes go to offset 32 before that block is encrypted.
		/// </summary>
		private byte[] TransformFinalEncrypt (byte[] inputBuffer, int inputOffset, int inputCount) {
			ValidationUtils.ObjectHasContent (inputBuffer, "inputBuffer");
			ValidationUtils.Integer (inputOffset, 0, inputBuffer.Length == 0 ? 0 : checked ( inputBuffer.Length - 1 ), "inputOffset");
			ValidationUtils.Integer (inputCount, 0, checked ( inputBuffer.Length - inputOffset ), "inputCount");
			int algSize = this.SymmAlg.AlgSizeBytes;
			int inputBlockCount = checked ( inputCount / algSize * algSize );
			int inputRemainingCount = checked ( inputCount - inputBlockCount );
			int outputBlockCount = inputBlockCount;
			switch (this.Padding) {
				case SymmPaddings.None:
					if (inputCount == 0) {
						return new byte[ 0 ];
					}
					if (inputRemainingCount != 0) {
						throw new ValidationException ($"If no symmetric padding is done, the data must be aligned at algorithm size.");
					}
					break;
				case SymmPaddings.Iso10126:
				case SymmPaddings.PKCS7:
					// ISO 10126 and PKCS7 always add one more block, even for aligned input, so the
					// last byte can always be read back as the padding length.
					outputBlockCount += algSize;
					break;
				case SymmPaddings.ZeroVectorForFilling:
					// Zero filling adds a block only for a partial tail, where the new array's
					// zeros fill the gap.
					if (inputRemainingCount != 0) {
						outputBlockCount += algSize;
					}
					break;
				default:
					throw ValidationUtils.Unhandled (this.Padding, "Padding");
			}
			byte[] outputBuffer = new byte[ outputBlockCount ];
			int currentOffset = 0;
			int outputCount = 0;
			if (inputBlockCount > 0) {
				outputCount = this.TransformBlocks (inputBuffer, inputOffset, inputBlockCount, outputBuffer, currentOffset);
			}
			if (outputCount != inputBlockCount) {
				throw new ValidationException ($"The symmetric encryption algorithm has processed {outputCount} bytes instead of {inputBlockCount} bytes.");
			}
			inputOffset += inputBlockCount;
			currentOffset += inputBlockCount;
			// From here, outputBlockCount is the size of the tail block only: either the block
			// size or 0.
			outputBlockCount -= inputBlockCount;
			// Aligned input gives a padding of a full block, for example 16 with 16-byte blocks,
			// written as a block of its own.
			byte padding = (byte)checked ( algSize - inputRemainingCount );
			switch (this.Padding) {
				case SymmPaddings.None:
				case SymmPaddings.ZeroVectorForFilling:
					break;
				case SymmPaddings.Iso10126:
					// Padding 11 gives 10 random bytes followed by the length byte 11.
					RandomFill (outputBuffer, checked ( outputBuffer.Length - padding ), checked ( padding - 1 ));
					outputBuffer[ checked ( outputBuffer.Length - 1 ) ] = padding;
					break;
				case SymmPaddings.PKCS7:
					for (int p = outputBuffer.Length - padding; p < outputBuffer.Length; p++) {
						outputBuffer[ p ] = padding;
					}
					break;
				default:
					throw ValidationUtils.Unhandled (this.Padding, "Padding");
			}
			// The tail of the plaintext is written in front of the padding (or the zeros) and the
			// assembled block is encrypted in place.
			if (outputBlockCount > 0) {
				Buffer.BlockCopy (inputBuffer, inputOffset, outputBuffer, currentOffset, inputRemainingCount);
				// Encrypting in place works because TransformBlocks copies each block into
				// WorkBuffer before transforming it.
				this.TransformBlocks (outputBuffer, currentOffset, algSize, outputBuffer, currentOffset);
			}
			return outputBuffer;
		}

		/// <summary>
		/// Output space grows by one block when a block is held, since TransformBlocks releases it
		/// ahead of the new input.
		/// </summary>
		private byte[] TransformFinalDecrypt (byte[] inputBuffer, int inputOffset, int inputCount) {
			ValidationUtils.ObjectHasContent (inputBuffer, "inputBuffer");
			ValidationUtils.Integer (inputOffset, 0, inputBuffer.Length == 0 ? 0 : checked ( inputBuffer.Length - 1 ), "inputOffset");
			ValidationUtils.Integer (inputCount, 0, checked ( inputBuffer.Length - inputOffset ), "inputCount");
			int algSize = this.SymmAlg.AlgSizeBytes;
			if (inputCount % algSize != 0) {
				throw new ValidationException ($"Input buffer is not aligned to the algorithm size.");
			}
			int outputBlockCount = inputCount;
			if (this.IsLastBlock) {
				outputBlockCount += algSize;
			}
			byte[] outputBuffer = new byte[ outputBlockCount ];
			int currentOffset = 0;
			int inputBlockCount = checked ( inputCount / algSize * algSize );
			int outputCount = inputBlockCount > 0 ? this.TransformBlocks (inputBuffer, inputOffset, inputBlockCount, outputBuffer, currentOffset) : 0;
			// With withholding, TransformBlocks writes either all input bytes, when a held block
			// came out first, or one block fewer, when it only stored the new last block.
			if (outputCount != inputBlockCount && outputCount != checked ( inputBlockCount - algSize )) {
				throw new ValidationException ($"The symmetric encryption algorithm has processed {outputCount} bytes instead of {inputBlockCount} bytes.");
			}
			inputOffset += outputCount;
			// Moving past what TransformBlocks wrote puts the withheld block into the last block
			// of outputBuffer.
			currentOffset += outputCount;
			inputCount -= outputCount;
			if (this.IsLastBlock) {
				this.TransformBlockWithChaining (this.WorkBuffer, this.WorkOut);
				Buffer.BlockCopy (this.WorkOut, 0, outputBuffer, currentOffset, algSize);
				this.IsLastBlock = false;
			}
			// An empty output gives 0, which the padded cases reject with their range check of 1
			// to the block size.
			byte padding = outputBlockCount > 0 ? outputBuffer[ checked ( outputBlockCount - 1 ) ] : (byte)0;
			// ZeroVectorForFilling has no case here, so the filled zeros stay in the returned
			// data.
			switch (this.Padding) {
				case SymmPaddings.None:
					break;
				case SymmPaddings.Iso10126:
				case SymmPaddings.PKCS7:
					// With 16-byte blocks, a last byte of 11 removes 11 bytes; for ISO 10126 only
					// that length byte is read.
					ValidationUtils.Integer (padding, 1, algSize, "padding");
					outputBlockCount -= padding;
					// PKCS7 padding bytes all hold the padding length, so a changed one is refused.
					for (int p = outputBlockCount; this.Padding == SymmPaddings.PKCS7 && p < outputBuffer.Length; p++) {
						if (outputBuffer[ p ] != padding) {
							throw new ValidationException ($"The PKCS7 padding of the decrypted data is invalid.");
						}
					}
					break;
			}
			if (outputBlockCount > 0) {
				byte[] finalOutputBuffer = new byte[ outputBlockCount ];
				Buffer.BlockCopy (outputBuffer, 0, finalOutputBuffer, 0, outputBlockCount);
				return finalOutputBuffer;
			}
			return new byte[ 0 ];
		}

		/// <summary>
		/// Encryption XORs the plaintext into the chaining value, encrypts it and keeps the
		/// ciphertext as the next chaining value. Decryption decrypts, XORs with the previous
		/// ciphertext and then saves this input block, so input is read after output is written and
		/// the two must be separate arrays, as WorkBuffer and WorkOut are.
		/// </summary>
		private void CbcChaining (byte[] input, byte[] output) {
			int algSize = this.SymmAlg.AlgSizeBytes;
			if (this.IsEncrypt) {
				for (int b = 0; b < algSize; b++) {
					this.ChainingBuffer[ b ] ^= input[ b ];
				}
				this.ProcessBlock (this.ChainingBuffer, output);
				Buffer.BlockCopy (output, 0, this.ChainingBuffer, 0, algSize);
			} else {
				this.ProcessBlock (input, output);
				for (int b = 0; b < algSize; b++) {
					output[ b ] ^= this.ChainingBuffer[ b ];
				}
				Buffer.BlockCopy (input, 0, this.ChainingBuffer, 0, algSize);
			}
		}

		/// <summary>
		/// SerialNoFeedback transforms each block alone, so the salt has no effect there; any other
		/// chaining value throws.
		/// </summary>
		protected void TransformBlockWithChaining (byte[] input, byte[] output) {
			switch (this.Chaining) {
				case SymmChainings.CBC:
					this.CbcChaining (input, output);
					break;
				case SymmChainings.SerialNoFeedback:
					this.ProcessBlock (input, output);
					break;
				default:
					throw ValidationUtils.Unhandled (this.Chaining, "Chaining");
			}
		}

		protected abstract void ProcessBlock (byte[] input, byte[] output);

		/// <summary>
		/// With 16-byte blocks and padded decryption, a first call with 32 bytes returns 16; size
		/// must be a positive multiple of the block size.
		/// </summary>
		public byte[] Process (byte[] buffer, int offset, int size) {
			byte[] output = new byte[ this.GetTransformOutputSize (size) ];
			int outputCount = this.TransformBlocks (buffer, offset, size, output, 0);
			if (outputCount != output.Length) {
				throw new ValidationException ($"The symmetric cryptographic algorithm has outputted {outputCount} bytes instead of the expected {output.Length} bytes.");
			}
			return output;
		}

		public byte[] Process (byte[] inputBuffer) => this.Process (inputBuffer, 0, inputBuffer.Length);

		/// <summary>
		/// When encrypting, the final bytes need not be aligned. Afterwards SymmAlg is null, so
		/// members that read its block size can no longer run.
		/// </summary>
		public byte[] ProcessFinal (byte[] inputBuffer, int inputOffset, int inputCount) {
			byte[] buffer;
			if (this.IsEncrypt) {
				buffer = this.TransformFinalEncrypt (inputBuffer, inputOffset, inputCount);
			} else {
				buffer = this.TransformFinalDecrypt (inputBuffer, inputOffset, inputCount);
			}
			this.SymmAlg = null;
			return buffer;
		}

		public byte[] ProcessFinal (byte[] inputBuffer) {
			byte[] buffer = this.ProcessFinal (inputBuffer, 0, inputBuffer.Length);
			this.SymmAlg = null;
			return buffer;
		}

	}
}
