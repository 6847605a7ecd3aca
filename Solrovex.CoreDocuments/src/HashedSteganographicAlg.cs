/*
 * Extends the steganographic base with a hash algorithm that is serialized next to the symmetric
 * one and must be present whenever it is set.
 */
using System;

using Solrovex.Crypto.Hash;
using Solrovex.Crypto.Symmetric;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;


namespace Solrovex.CoreDocuments;


/// <summary>A basis for hash-authenticated steganography manipulators.</summary>
public abstract class HashedSteganographicAlg:
	SteganographicAlg
{
	private HashAlg _HashAlg;


	protected HashedSteganographicAlg()
	{
	}


	protected HashedSteganographicAlg(HashAlg hashAlg, SymmAlg symmAlg, int disalignmentSizeZenith):
		base(symmAlg, disalignmentSizeZenith)
	{
		HashAlg = hashAlg;
	}


	[Serialize]
	public HashAlg HashAlg
	{
		get => _HashAlg;
		protected set
		{
			ValidationUtils.ObjectHasContent(value, "HashAlg");
			_HashAlg = value;
		}
	}


	/// <summary>
	/// The algorithm is only usable while both of its parts are, so it reports whichever of the
	/// symmetric and hash expiration times comes first.
	/// </summary>
	public override DateTime ExpirationTime =>
		KernelUtils.MinTime(base.ExpirationTime, HashAlg.ExpirationTime);
}
