using System;

using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
	/// <summary>
	/// One identity's signature: the signer fingerprint, the algorithms used, the signed metadata
	/// and the asymmetric signature value.
	/// </summary>
	public class Signature: IExpirableAlgorithm
	{
		/// <summary>
		/// Calculates the authentication code to place in the subsequent <c>Value</c> property.
		/// 
		/// See http://crypto.stackexchange.com/a/36090/1467
		/// See http://crypto.stackexchange.com/a/25385/1467
		/// See http://crypto.stackexchange.com/a/9488/1467
		/// See http://crypto.stackexchange.com/a/24028/1467
		/// </summary>
		/// <param name="serializedContent">
		/// Range: any.
		/// Allows null.
		/// </param>
		/// <param name="serializedSigAuthInfo">
		/// Range: any.
		/// Allows null.
		/// </param>
		public static byte[] SignatureValueHash(Locator instanceLocator, byte[] serializedContent, byte[] serializedSigAuthInfo, MacAlg macAlg)
		{
			// The signer id here is hashed from the instance locator alone, while SignedDocument
			// also hashes in the UPN fingerprint, so the two give different MAC keys for the same
			// document.
			byte[] signerId = macAlg.HashAlg.Compute(null, true, instanceLocator.Value);
			// The MAC is keyed with the signer id and covers both the content and the metadata, so
			// a change to either makes the value invalid.
			byte[] signingFingerprint = macAlg.Compute(signerId, null, true, serializedContent, serializedSigAuthInfo);

			return signingFingerprint;
		}

		#region Fields

		private Locator _UpnFingerprint;
		private Locator _GroupUpnFingerprint;
		private MacAlg _MacAlg;
		private IAsymmSigningPaddingAlg _AsymmSigningPaddingAlg;
		private SignatureAuthenticatedInfo _AuthenticatedInfo;
		private byte[] _Value;

		#endregion

		#region Construction

		protected Signature()
		{
		}
		
		public Signature(Locator upnFingerprint, Locator groupUpnFingerprint, MacAlg macAlg, IAsymmSigningPaddingAlg signaturePaddingAlg, SignatureAuthenticatedInfo authenticatedInfo, byte[] signatureValue)
		{
			// All required parts are checked for content by their setters; only
			// GroupUpnFingerprint may be null.
			Create(upnFingerprint, groupUpnFingerprint, macAlg, signaturePaddingAlg, authenticatedInfo, signatureValue);
		}

		private void Create(Locator upnFingerprint, Locator groupUpnFingerprint, MacAlg macAlg, IAsymmSigningPaddingAlg signaturePaddingAlg, SignatureAuthenticatedInfo authenticatedInfo, byte[] value)
		{
			UpnFingerprint = upnFingerprint;
			GroupUpnFingerprint = groupUpnFingerprint;
			MacAlg = macAlg;
			AsymmSigningPaddingAlg = signaturePaddingAlg;
			AuthenticatedInfo = authenticatedInfo;
			Value = value;
		}

		#endregion

		#region Properties

		public virtual DateTime ExpirationTime
		{
			// A signature expires as soon as the first of its metadata, MAC algorithm or padding
			// algorithm expires.
			get { return KernelUtils.MinTime(AuthenticatedInfo.ExpirationTime, MacAlg.ExpirationTime, AsymmSigningPaddingAlg.ExpirationTime); }
		}

		/// <summary>
		/// Get the unique property-value fingerprint of the signing user.
		/// </summary>
		/// <remarks>
		/// Unambiguously identifies the signing UPN.
		/// <para>
		/// CAUTION: Because of cryptographic and privacy concerns,
		/// the signing locator must never be the full 32-byte locator of the
		/// signing UPN.
		/// </para>
		/// </remarks>
		[Serialize]
		public Locator UpnFingerprint
		{
			get { return _UpnFingerprint; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, nameof(UpnFingerprint));

				_UpnFingerprint = value;
			}
		}

		[Serialize(MustBeDeserialized = false)]
		public Locator GroupUpnFingerprint
		{
			get { return _GroupUpnFingerprint; }
			// Optional: a null value means the signer has no group fingerprint, and
			// CollectSigningUpnFingerprints then skips it.
			protected set { _GroupUpnFingerprint = value; }
		}

		[Serialize]
		public MacAlg MacAlg
		{
			get { return _MacAlg; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, nameof(MacAlg));

				_MacAlg = value;
			}
		}

		/// <summary>
		/// How to pad the signing data before applying the asymmetric encryption.
		/// </summary>
		[Serialize]
		public IAsymmSigningPaddingAlg AsymmSigningPaddingAlg
		{
			get { return _AsymmSigningPaddingAlg; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, nameof(AsymmSigningPaddingAlg));

				_AsymmSigningPaddingAlg = value;
			}
		}

		/// <summary>
		/// Get the signing identity authenticated info.
		/// </summary>
		[Serialize]
		public SignatureAuthenticatedInfo AuthenticatedInfo
		{
			get { return _AuthenticatedInfo; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, nameof(AuthenticatedInfo));

				_AuthenticatedInfo = value;
			}
		}

		/// <summary>
		/// Get the signing identity signature.
		/// </summary>
		/// <remarks>
		/// The binary contents of <c>Signature</c> combines the signing identity fingerprint together
		/// with the asymmetric keys and encryption paddings to sign the document contents.
		/// 
		/// CAUTION: The <c>Signature</c> deliberately doesn't provide the means to serialize the public
		/// keys with which to verify the signature because both the asymmetric keys, the asymmetric
		/// encryption paddings and the <c>IdentityFingerprint</c> are serialized
		/// inside the temporary <c>ValuelessSignature</c> object. <c>Signature</c> does so because it isn't
		/// supposed to be serialized but to be used as the resulting object to
		/// save the generated <c>Value</c> into before it is sent to the remote
		/// signature verifier.
		/// </remarks>
		[Serialize]
		public byte[] Value
		{
			get { return _Value; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, nameof(Value));

				_Value = value;
			}
		}

		#endregion
	}
}
