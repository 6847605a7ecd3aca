using System;

using Solrovex.Crypto;
using Solrovex.Crypto.Hash;
using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Symmetric;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;


namespace Solrovex.CoreDocuments;


/// <summary>A MAC-authenticated interleaved steganography algorithm: the encrypted payload is authenticated by a MAC keyed with the hash of the salt and the document encryption key.</summary>
public class Mist:
	MacedSteganographicAlg
{
	protected Mist()
	{
	}


	public Mist(MacAlg macAlg, SymmAlg symmAlg, int disalignmentSizeZenith):
		base(macAlg, symmAlg, disalignmentSizeZenith)
	{
	}


	/// <summary>
	/// Same layout start as the hashed variant; the MAC follows the riddle and is read by Reveal,
	/// not here.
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


	public override byte[] GenerateRiddle(byte[] salt, byte[] headerEncryptionKey, byte[] fingerprint) =>
		HashAlg.Compute(null, true, salt, headerEncryptionKey, fingerprint);


	/// <summary>
	/// Unlike the hashed variant, a MAC of MacAlg.AlgSizeBytes bytes sits between the riddle and
	/// the encrypted key.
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
		var riddle = GenerateRiddle(iv, headerEncryptionKey, fingerprint);


		// Encrypt and write the encryption key
		var documentEncryptionKey = EntropyPool.GetBytes(symmKeyLength, true);
		var encryptedDocumentEncryptionKey = SymmAlg.Encrypt(documentEncryptionKey, SymmPaddings.ZeroVectorForFilling, SymmAlg.Chaining, iv, s_key);


		// Generate, encrypt and write the disalignment size
		var disalignmentSizeBuffer = EntropyPool.GetBytes(symmKeyLength, true);
		var disalignmentSize = SetDisalignmentSize(disalignmentSizeBuffer, DisalignmentSizeZenith, overridingDisalignmentSizeZenith);
		var encryptedDisalignmentSize = SymmAlg.Encrypt(disalignmentSizeBuffer, SymmPaddings.ZeroVectorForFilling, SymmAlg.Chaining, iv, s_key);


		// Generate the disalignment buffer
		var disalignmentBuffer = (disalignmentSize >= 1) ? EntropyPool.GetBytes(disalignmentSize, true) : new byte[0];


		// Encrypt the payload
		var obfuscatedDocument = SymmAlg.Encrypt(buffer, iv, documentEncryptionKey);


		// Compute the mac value
		var macKey = MacAlg.HashAlg.Compute(null, true, iv, documentEncryptionKey);
		// The MAC covers the salt and the encrypted payload, not the disalignment bytes, so those
		// may differ without detection.
		var macValue = MacAlg.Compute(macKey, null, true, iv, obfuscatedDocument);


		// Assemble, and return
		var outputBuffer = new byte[iv.Length + riddle.Length + macValue.Length + encryptedDocumentEncryptionKey.Length + encryptedDisalignmentSize.Length + disalignmentBuffer.Length + obfuscatedDocument.Length];
		var startOffset = 0;
		Buffer.BlockCopy(iv, 0, outputBuffer, startOffset, iv.Length);
		startOffset += iv.Length;
		Buffer.BlockCopy(riddle, 0, outputBuffer, startOffset, riddle.Length);
		startOffset += riddle.Length;
		Buffer.BlockCopy(macValue, 0, outputBuffer, startOffset, macValue.Length);
		startOffset += macValue.Length;
		Buffer.BlockCopy(encryptedDocumentEncryptionKey, 0, outputBuffer, startOffset, encryptedDocumentEncryptionKey.Length);
		startOffset += encryptedDocumentEncryptionKey.Length;
		Buffer.BlockCopy(encryptedDisalignmentSize, 0, outputBuffer, startOffset, encryptedDisalignmentSize.Length);
		startOffset += encryptedDisalignmentSize.Length;
		Buffer.BlockCopy(disalignmentBuffer, 0, outputBuffer, startOffset, disalignmentBuffer.Length);
		startOffset += disalignmentBuffer.Length;
		Buffer.BlockCopy(obfuscatedDocument, 0, outputBuffer, startOffset, obfuscatedDocument.Length);
		return outputBuffer;
	}


	/// <returns>The payload recovered from the obfuscated document, possibly followed by a filling.</returns>
	/// <exception cref = "ValidationException">If the generated riddle or body MAC is different from the original one; an attacker is likely involved, the fingerprint is wrong and / or the <paramref name = "headerEncryptionKey" /> is not the one that was used to encrypt the payload and its metadata.</exception>
	[Obsolete(@"The 'overridingDisalignmentSizeZenith' parameter (and this attribute) should be removed once all users switch to version 2. Before this version, the disalignment size was extracted from a random buffer as a remainder of a modulo, but now it's set in the buffer (by the 'SetDisalignmentSize' method) as an integer number, so that it can be read by the 'ExtractDisalignmentSize' method without knowing the used modulo / zenith).")]
	public override byte[] Reveal(byte[] buffer, byte[] headerEncryptionKey, byte[] fingerprint, int overridingDisalignmentSizeZenith)
	{
		byte[] s_key = SymmAlg.AlignToAlgSize(headerEncryptionKey);
		int symmKeyLength = SymmAlg.AlgSizeBytes;
		int startOffset = 0;


		// Extract the salt and the riddle from the buffer
		ExtractSaltAndRiddle(buffer, out var salt, out var riddle);
		startOffset += salt.Length + riddle.Length;


		// Extract the mac value from the buffer
		var encryptedBodyMacValue = new byte[MacAlg.AlgSizeBytes];
		Buffer.BlockCopy(buffer, startOffset, encryptedBodyMacValue, 0, encryptedBodyMacValue.Length);
		startOffset += encryptedBodyMacValue.Length;


		// Extract the encrypted encryption key from the "buffer" field
		var encryptedDocumentEncryptionKey = new byte[symmKeyLength];
		Buffer.BlockCopy(buffer, startOffset, encryptedDocumentEncryptionKey, 0, encryptedDocumentEncryptionKey.Length);
		startOffset += encryptedDocumentEncryptionKey.Length;


		// Decrypt the document encryption key with the header encryption key
		var documentEncryptionKey = SymmAlg.Decrypt(encryptedDocumentEncryptionKey, SymmPaddings.ZeroVectorForFilling, SymmAlg.Chaining, salt, s_key);


		// Extract the disalignment size from the "buffer" field
		var encryptedDisalignmentSize = new byte[symmKeyLength];
		Buffer.BlockCopy(buffer, startOffset, encryptedDisalignmentSize, 0, encryptedDisalignmentSize.Length);
		startOffset += encryptedDisalignmentSize.Length;


		// Decrypt the disalignment size with the header encryption key
		var decryptedDisalignmentSize = SymmAlg.Decrypt(encryptedDisalignmentSize, SymmPaddings.ZeroVectorForFilling, SymmAlg.Chaining, salt, s_key);
		var disalignmentSize = ExtractDisalignmentSize(decryptedDisalignmentSize, DisalignmentSizeZenith, overridingDisalignmentSizeZenith);
		startOffset += disalignmentSize;


		// Check the riddle
		var generatedRiddle = GenerateRiddle(salt, headerEncryptionKey, fingerprint);
		// The riddle is checked before the MAC, so a wrong key or fingerprint is reported as a
		// riddle mismatch.
		if (!BufferUtils.Equals(riddle, generatedRiddle))
			throw new ValidationException($"The generated riddle is \"{TextUtils.ArrayToMoteText16(generatedRiddle, 4)}\" instead of \"{TextUtils.ArrayToMoteText16(riddle, 4)}\".");


		// Recover the encrypted payload
		var obfuscatedDocument = new byte[buffer.Length - startOffset];
		Buffer.BlockCopy(buffer, startOffset, obfuscatedDocument, 0, buffer.Length - startOffset);


		// Check the mac value
		var macKey = MacAlg.HashAlg.Compute(null, true, salt, documentEncryptionKey);
		var generatedEncryptedBodyMacValue = MacAlg.Compute(macKey, null, true, salt, obfuscatedDocument);
		// The MAC is checked before decryption, so a tampered payload is never decrypted.
		if (!BufferUtils.Equals(encryptedBodyMacValue, generatedEncryptedBodyMacValue))
			throw new ValidationException($"The generated body MAC is \"{TextUtils.ArrayToMoteText16(generatedEncryptedBodyMacValue, 4)}\" instead of \"{TextUtils.ArrayToMoteText16(encryptedBodyMacValue, 4)}\".");


		// Decrypt and return
		return SymmAlg.Decrypt(obfuscatedDocument, salt, documentEncryptionKey);
	}
}
