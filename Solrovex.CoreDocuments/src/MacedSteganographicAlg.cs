/*
 * Extends the steganographic base with a MAC algorithm that is serialized, checked for presence on
 * set, and the source of the hash algorithm this class exposes.
 */
using System;

using Solrovex.Crypto.Hash;
using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Symmetric;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;


namespace Solrovex.CoreDocuments;


/// <summary>A basis for MAC-authenticated steganography manipulators.</summary>
public abstract class MacedSteganographicAlg:
	SteganographicAlg
{
	private MacAlg _MacAlg;


	protected MacedSteganographicAlg()
	{
	}


	protected MacedSteganographicAlg(MacAlg macAlg, SymmAlg symmAlg, int disalignmentSizeZenith):
		base(symmAlg, disalignmentSizeZenith)
	{
		MacAlg = macAlg;
	}


	/// <summary>
	/// Read through MacAlg on every call, with no field or Serialize attribute of its own, so it
	/// always matches the current MAC algorithm.
	/// </summary>
	public HashAlg HashAlg => MacAlg.HashAlg;


	[Serialize]
	public MacAlg MacAlg
	{
		get => _MacAlg;
		protected set
		{
			ValidationUtils.ObjectHasContent(value, "MacAlg");
			_MacAlg = value;
		}
	}


	/// <summary>
	/// Reports the earlier of the symmetric and MAC algorithms' expiration times.
	/// </summary>
	public override DateTime ExpirationTime =>
		KernelUtils.MinTime(base.ExpirationTime, MacAlg.ExpirationTime);
}
