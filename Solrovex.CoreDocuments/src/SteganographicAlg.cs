using System;

using Solrovex.Crypto;
using Solrovex.Crypto.Symmetric;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;


namespace Solrovex.CoreDocuments;


/// <summary>A basis for algorithms that hide an encrypted payload behind a salt, a riddle and a random disalignment buffer, and recover it for the holder of the right key and fingerprint.</summary>
public abstract class SteganographicAlg:
	IImmutableAlgorithm,
	IRegistrableAlgorithm,
	IDocument,
	IPortableType,
	IExpirableAlgorithm
{
	private SymmAlg _SymmAlg;
	/// <summary>
	/// A zenith of zero or less disables the disalignment buffer, as both size methods then return
	/// 0.
	/// </summary>
	private int _DisalignmentSizeZenith = 1024;


	protected SteganographicAlg()
	{ }


	protected SteganographicAlg(SymmAlg symmAlg, int disalignmentSizeZenith)
	{
		SymmAlg = symmAlg;
		DisalignmentSizeZenith = disalignmentSizeZenith;
	}


	public virtual DateTime ExpirationTime => SymmAlg.ExpirationTime;


	/// <param name = "buffer">A buffer that was created by <see cref = "Obfuscate" /> and that wasn't altered by an attacker.</param>
	public abstract void ExtractSaltAndRiddle(byte[] buffer, out byte[] salt, out byte[] riddle);


	/// <summary>A riddle computation algorithm.</summary>
	public abstract byte[] GenerateRiddle(byte[] salt, byte[] headerEncryptionKey, byte[] fingerprint);


	/// <summary>Creates an array containing a salt, a riddle and the encrypted <paramref name = "buffer" />, all obfuscated via the algorithm represented by this object.</summary>
	/// <returns>To be defined by deriving classes.</returns>
	public abstract byte[] Obfuscate(byte[] buffer, byte[] headerEncryptionKey, byte[] fingerprint, int overridingDisalignmentSizeZenith = 0);


	/// <summary>Reduces the random number at the beginning of <paramref name = "disalignmentSizeBuffer" /> to a value below the zenith, writes it back into the buffer and returns it.</summary>
	protected static int SetDisalignmentSize(byte[] disalignmentSizeBuffer, int disalignmentSizeZenith, int overridingDisalignmentSizeZenith)
	{
		// A positive override takes precedence over the configured zenith.
		var modulo = (overridingDisalignmentSizeZenith > 0) ? overridingDisalignmentSizeZenith : disalignmentSizeZenith;
		if (modulo <= 0)
			return 0;
		// The buffer must hold at least four bytes; BitConverter uses the machine byte order, so
		// writer and reader must share it.
		var dirtyDisalignmentSize = BitConverter.ToUInt32(disalignmentSizeBuffer, 0);
		var cleanDisalignmentSize = dirtyDisalignmentSize % (uint)modulo;
		var cleanBuffer = BitConverter.GetBytes(cleanDisalignmentSize);
		Buffer.BlockCopy(cleanBuffer, 0, disalignmentSizeBuffer, 0, cleanBuffer.Length);
		return (int)cleanDisalignmentSize;
	}


	[Obsolete("The 'overridingDisalignmentSizeZenith' parameter (and this attribute) should be removed once all users switch to version 2. Before this version, the disalignment size was extracted from a random buffer as a remainder of a modulo, but now it's set in the buffer (by the 'SetDisalignmentSize' method) as an integer number, so that it can be read by the 'ExtractDisalignmentSize' method without knowing the used modulo / zenith).")]
	protected static int ExtractDisalignmentSize(byte[] disalignmentSizeBuffer, int disalignmentSizeZenith, int overridingDisalignmentSizeZenith)
	{
		var modulo = (overridingDisalignmentSizeZenith > 0) ? overridingDisalignmentSizeZenith : disalignmentSizeZenith;
		if (modulo <= 0)
			return 0;
		var cleanDisalignmentSize = BitConverter.ToUInt32(disalignmentSizeBuffer, 0);
		return (int)(cleanDisalignmentSize % modulo);
	}

 
	/// <summary>Recovers the payload from an obfuscated document, using the algorithm, the symmetric encryption key and the fingerprint of <paramref name = "recipientUpn" />.</summary>
	/// <param name = "obfuscatedDocument"><see cref = "Obfuscate" />'s output buffer.</param>
	/// <returns>This method returns the revealed payload, which might be followed by a filling, or <see langword = "null" /> if the riddle doesn't match.</returns>
	[Obsolete("The 'overridingDisalignmentSizeZenith' parameter (and this attribute) should be removed once all users switch to version 2. Before this version, the disalignment size was extracted from a random buffer as a remainder of a modulo, but now it's set in the buffer (by the 'SetDisalignmentSize' method) as an integer number, so that it can be read by the 'ExtractDisalignmentSize' method without knowing the used modulo / zenith).")]
	public static byte[] Reveal(byte[] obfuscatedDocument, Upn recipientUpn, int overridingDisalignmentSizeZenith)
	{
		ValidationUtils.ObjectHasContent(obfuscatedDocument, "obfuscatedDocument");
		ValidationUtils.ObjectHasContent(recipientUpn, "recipientUpn");


		// Set everything up
		var recipientAlg = recipientUpn.UpnAlg.SteganographicAlg;
		recipientAlg.ExtractSaltAndRiddle(obfuscatedDocument, out var salt, out var riddle);
		var generatedRiddle = recipientAlg.GenerateRiddle(salt, recipientUpn.SymmEncryptionKey, recipientUpn.Fingerprint.Value);


		// Check the riddles
		if (!BufferUtils.Equals(riddle, generatedRiddle))
			return null;


		// Decode, and return
		return recipientAlg.Reveal(obfuscatedDocument, recipientUpn.SymmEncryptionKey, recipientUpn.Fingerprint.Value, overridingDisalignmentSizeZenith);
	}


	/// <returns>This method returns the revealed payload, which might be followed by a filling.</returns>
	public static byte[] Reveal(byte[] obfuscatedDocument, Upn recipientUpn) =>
		Reveal(obfuscatedDocument, recipientUpn, 0);


	/// <summary>Recovers the payload from an obfuscated document.</summary>
	/// <returns>This method returns the revealed payload, which might be followed by a filling.</returns>
	public byte[] Reveal(byte[] buffer, byte[] headerEncryptionKey, byte[] fingerprint) =>
		Reveal(buffer, headerEncryptionKey, fingerprint, 0);


	[Obsolete("The 'overridingDisalignmentSizeZenith' parameter (and this attribute) should be removed once all users switch to version 2. Before this version, the disalignment size was extracted from a random buffer as a remainder of a modulo, but now it's set in the buffer (by the 'SetDisalignmentSize' method) as an integer number, so that it can be read by the 'ExtractDisalignmentSize' method without knowing the used modulo / zenith).")]
	public abstract byte[] Reveal(byte[] buffer, byte[] headerEncryptionKey, byte[] fingerprint, int overridingDisalignmentSizeZenith);


	[Serialize]
	public SymmAlg SymmAlg
	{
		get => _SymmAlg;
		protected set
		{
			ValidationUtils.ObjectHasContent(value, "SymmAlg");
			_SymmAlg = value;
		}
	}

	/// <summary>
	/// Zero or negative means no disalignment bytes are written or skipped.
	/// </summary>
	[Serialize]
	public int DisalignmentSizeZenith
	{
		get => _DisalignmentSizeZenith;
		protected set => _DisalignmentSizeZenith = value;
	}
}
