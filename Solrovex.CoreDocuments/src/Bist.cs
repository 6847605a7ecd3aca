using System;

using Solrovex.Crypto;
using Solrovex.Crypto.Hash;
using Solrovex.Crypto.Symmetric;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;


namespace Solrovex.CoreDocuments;


/// <summary>A hash-authenticated interleaved steganography algorithm: the payload is hidden behind a salt, a riddle, an encrypted document encryption key, an encrypted disalignment size and a random disalignment buffer.</summary>
[Obsolete]
public class Bist:
	HashedSteganographicAlg
{
	protected Bist()
	{
	}


	public Bist(HashAlg hashAlg, SymmAlg symmAlg, int disalignmentSizeZenith):
		base(hashAlg, symmAlg, disalignmentSizeZenith)
	{
	}


	/// <summary>
	/// The salt fills the first SymmAlg.AlgSizeBytes bytes and the riddle the next
	/// HashAlg.AlgSizeBytes bytes; the buffer must hold at least both or BlockCopy throws.
	/// </summary>
	public override void ExtractSaltAndRiddle(byte[] buffer, out byte[] salt, out byte[] riddle)
	{
		var startOffset = 0;
		salt = new byte[SymmAlg.AlgSizeBytes];
		Buffer.BlockCopy(buffer, startOffset, salt, 0, salt.Length);
		startOffset += salt.Length;
		riddle = new byte[HashAlg.AlgSizeBytes];
		Buffer.BlockCopy(buffer, startOffset, riddle, 0, riddle.Length);
	}


	/// <returns>The payload recovered from the obfuscated document, possibly followed by a filling.</returns>
	/// <exception cref = "ValidationException">If the generated riddle is different from the original one; an attacker is likely involved, the fingerprint is wrong and / or the <paramref name = "headerEncryptionKey" /> is not the one that was used to encrypt the payload and its metadata.</exception>
	[Obsolete(@"The 'overridingDisalignmentSizeZenith' parameter (and this attribute) should be removed once all users switch to version 2. Before this version, the disalignment size was extracted from a random buffer as a remainder of a modulo, but now it's set in the buffer (by the 'SetDisalignmentSize' method) as an integer number, so that it can be read by the 'ExtractDisalignmentSize' method without knowing the used modulo / zenith).")]
	public override byte[] Reveal(byte[] buffer, byte[] headerEncryptionKey, byte[] fingerprint, int overridingDisalignmentSizeZenith)
	{
		byte[] s_key = SymmAlg.AlignToAlgSize(headerEncryptionKey);
		int symmKeyLength = SymmAlg.AlgSizeBytes;


		// Extract the salt and the riddle from the buffer
		int startOffset = 0;
		ExtractSaltAndRiddle(buffer, out var salt, out var riddle);
		startOffset += salt.Length + riddle.Length;


		// Extract the encrypted encryption key from the "buffer" field
		var encryptedDocumentEncryptionKey = new byte[symmKeyLength];
		Buffer.BlockCopy(buffer, startOffset, encryptedDocumentEncryptionKey, 0, encryptedDocumentEncryptionKey.Length);
		startOffset += encryptedDocumentEncryptionKey.Length;


		// Decrypt the encryption key with the header encryption key
		var documentEncryptionKey = SymmAlg.Decrypt(encryptedDocumentEncryptionKey, SymmPaddings.ZeroVectorForFilling, SymmAlg.Chaining, salt, s_key);


		// Extract the disalignment size from the "buffer" field
		var encryptedDisalignmentSize = new byte[symmKeyLength];
		Buffer.BlockCopy(buffer, startOffset, encryptedDisalignmentSize, 0, encryptedDisalignmentSize.Length);
		startOffset += encryptedDisalignmentSize.Length;


		// Decrypt the disalignment size with the header encryption key
		var decryptedDisalignmentSize = SymmAlg.Decrypt(encryptedDisalignmentSize, SymmPaddings.ZeroVectorForFilling, SymmAlg.Chaining, salt, s_key);
		// A nonzero override reduces the stored value modulo that zenith, so buffers written with
		// an older zenith can still be parsed.
		var disalignmentSize = ExtractDisalignmentSize(decryptedDisalignmentSize, DisalignmentSizeZenith, overridingDisalignmentSizeZenith);
		// The random disalignment bytes carry no data and are only skipped.
		startOffset += disalignmentSize;


		// Check the riddle
		var generatedRiddle = GenerateRiddle(salt, headerEncryptionKey, fingerprint);
		// The riddle is checked after parsing, so a corrupt size can throw from the buffer reads
		// before a ValidationException is raised.
		if (!BufferUtils.Equals(riddle, generatedRiddle))
			throw new ValidationException($"The generated riddle is \"{TextUtils.ArrayToMoteText16(generatedRiddle, 4)}\" instead of \"{TextUtils.ArrayToMoteText16(riddle, 4)}\".");


		// Decrypt and return
		return SymmAlg.Decrypt(buffer, startOffset, buffer.Length - startOffset, salt, documentEncryptionKey);
	}


	/// <summary>
	/// The layout here must stay in step with Reveal and ExtractSaltAndRiddle; reordering any field
	/// breaks existing buffers.
	/// </summary>
	public override byte[] Obfuscate(byte[] buffer, byte[] headerEncryptionKey, byte[] fingerprint, int overridingDisalignmentSizeZenith = 0)
	{
		// Check the input
		ValidationUtils.ArrayHasContent(buffer, "buffer");
		ValidationUtils.ArrayHasContent(headerEncryptionKey, "headerEncryptionKey");
		ValidationUtils.ArrayHasContent(fingerprint, "fingerprint");


		// Prepare the encryption key and initialization vector
		var symmKeyLength = SymmAlg.AlgSizeBytes;
		var s_key = SymmAlg.AlignToAlgSize(headerEncryptionKey);


		// Prepare the initialization vector and riddle
		var iv = EntropyPool.GetBytes(symmKeyLength, true);
		// The riddle binds the random salt to both the header key and the fingerprint, so a wrong
		// key or fingerprint gives a different riddle.
		var riddle = GenerateRiddle(iv, headerEncryptionKey, fingerprint);


		// Encrypt and write the encryption key
		var documentEncryptionKey = EntropyPool.GetBytes(symmKeyLength, true);
		var encryptedDocumentEncryptionKey = SymmAlg.Encrypt(documentEncryptionKey, SymmPaddings.ZeroVectorForFilling, SymmAlg.Chaining, iv, s_key);


		// Generate, encrypt and write the disalignment size
		var disalignmentSizeBuffer = EntropyPool.GetBytes(symmKeyLength, true);
		// This rewrites the start of the random block with the reduced size, leaving the rest
		// random before it is encrypted.
		var disalignmentSize = SetDisalignmentSize(disalignmentSizeBuffer, DisalignmentSizeZenith, overridingDisalignmentSizeZenith);
		var encryptedDisalignmentSize = SymmAlg.Encrypt(disalignmentSizeBuffer, SymmPaddings.ZeroVectorForFilling, SymmAlg.Chaining, iv, s_key);


		// Generate the disalignment buffer
		var disalignmentBuffer = (disalignmentSize >= 1) ? EntropyPool.GetBytes(disalignmentSize, true) : new byte[0];


		// Encrypt the payload
		var obfuscatedDocument = SymmAlg.Encrypt(buffer, iv, documentEncryptionKey);


		// Assemble, and return
		var outputBuffer = new byte[iv.Length + riddle.Length + encryptedDocumentEncryptionKey.Length + encryptedDisalignmentSize.Length + disalignmentBuffer.Length + obfuscatedDocument.Length];
		var startOffset = 0;
		Buffer.BlockCopy(iv, 0, outputBuffer, startOffset, iv.Length);
		startOffset += iv.Length;
		Buffer.BlockCopy(riddle, 0, outputBuffer, startOffset, riddle.Length);
		startOffset += riddle.Length;
		Buffer.BlockCopy(encryptedDocumentEncryptionKey, 0, outputBuffer, startOffset, encryptedDocumentEncryptionKey.Length);
		startOffset += encryptedDocumentEncryptionKey.Length;
		Buffer.BlockCopy(encryptedDisalignmentSize, 0, outputBuffer, startOffset, encryptedDisalignmentSize.Length);
		startOffset += encryptedDisalignmentSize.Length;
		Buffer.BlockCopy(disalignmentBuffer, 0, outputBuffer, startOffset, disalignmentBuffer.Length);
		startOffset += disalignmentBuffer.Length;
		Buffer.BlockCopy(obfuscatedDocument, 0, outputBuffer, startOffset, obfuscatedDocument.Length);
		return outputBuffer;
	}


	public override byte[] GenerateRiddle(byte[] salt, byte[] headerEncryptionKey, byte[] fingerprint) =>
		HashAlg.Compute(null, true, salt, headerEncryptionKey, fingerprint);
}
