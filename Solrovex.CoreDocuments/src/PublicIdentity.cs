/*
 * Holds an identity's public material: a UPN algorithm, a processing port, one asymmetric
 * algorithm for encryption and one for signing, a creation time and an optional group fingerprint.
 * The UPN is built on first access from UpnAlg and this identity, and is cached until the UpnAlg
 * or either key algorithm is replaced. EncryptData and VerifyDataSignature delegate to the
 * encryption and signing algorithms. GetPublicIdentity copies the identity with only the public
 * halves of both algorithms.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Serialization;

namespace Solrovex.CoreDocuments
{
	public class PublicIdentity: IUpnBodySource, IExpirableAlgorithm, IDocument, IPortableType
	{
		// Public properties:
		public bool HasPublicKeys
		{
			// Public keys need both algorithms, while a private key in either one counts. An
			// identity is therefore public-only when neither algorithm holds a private key.
			get { return EncryptionAca.HasPublicKey && SigningAca.HasPublicKey; }
		}

		public bool HasPrivateKey
		{
			get { return EncryptionAca.HasPrivateKey || SigningAca.HasPrivateKey; }
		}

		public Upn Upn
		{
			get
			{
				// The cached value is cleared by the UpnAlg, EncryptionAca and SigningAca setters
				// and regenerated on the next read.
				if (_Upn == null) _Upn = GenerateUpn();
				return _Upn;
			}
		}

		public virtual DateTime ExpirationTime
		{
			// The identity expires at the earliest of its UPN, encryption and signing algorithm
			// expirations.
			get { return KernelUtils.MinTime(UpnAlg.ExpirationTime, EncryptionAca.ExpirationTime, SigningAca.ExpirationTime); }
		}

		[Serialize(MustBeDeserialized = false)]
		public Locator GroupUpnFingerprint
		{
			get { return _GroupUpnFingerprint; }
			set { _GroupUpnFingerprint = value; }
		}

		[Serialize]
		public UpnAlg UpnAlg
		{
			get { return _UpnAlg; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, "UpnAlg");
				_UpnAlg = value;
				_Upn = null;
			}
		}

		[Serialize]
		public ushort ProcessingPort
		{
			get { return _ProcessingPort; }
			protected set
			{
				// Zero is rejected, so valid ports run from 1 to 65535.
				ValidationUtils.Integer(value, 1, 65535, "ProcessingPort");
				_ProcessingPort = value;
			}
		}

		[Serialize]
		public AsymmAlg EncryptionAca
		{
			get
			{
				// An unset algorithm throws instead of returning null, so HasPublicKeys,
				// HasPrivateKey and ExpirationTime also throw on an instance that is not fully
				// set.
				if (_EncryptionAca == null) ValidationUtils.ThrowObjectNotInitialized("EncryptionAca");
				return _EncryptionAca;
			}
			protected set
			{
				ValidationUtils.ObjectHasContent(value, "EncryptionAca");
				_EncryptionAca = value;
				_Upn = null;
			}
		}

		[Serialize]
		public AsymmAlg SigningAca
		{
			get
			{
				if (_SigningAca == null) ValidationUtils.ThrowObjectNotInitialized("SigningAca");
				return _SigningAca;
			}
			protected set
			{
				ValidationUtils.ObjectHasContent(value, "SigningAca");
				_SigningAca = value;
				_Upn = null;
			}
		}

		[Serialize]
		public DateTime CreationTime
		{
			get { return _CreationTime; }
			protected set { _CreationTime = value; }
		}

		// Private, internal and protected fields:
		Upn _Upn;
		Locator _GroupUpnFingerprint;
		UpnAlg _UpnAlg;
		ushort _ProcessingPort;
		protected AsymmAlg _EncryptionAca;
		protected AsymmAlg _SigningAca;
		/// <summary>
		/// Defaults to the UTC time of construction. GetPublicIdentity copies it through the setter
		/// so the copy keeps the original time.
		/// </summary>
		DateTime _CreationTime = DateTime.UtcNow;

		// Core logic:
		protected PublicIdentity()
		{
		}

		public PublicIdentity(UpnAlg upnAlg, ushort processingPort, AsymmAlg encryptionAca, AsymmAlg signingAca)
		{
			UpnAlg = upnAlg;
			ProcessingPort = processingPort;
			EncryptionAca = encryptionAca;
			SigningAca = signingAca;
		}

		public PublicIdentity GetPublicIdentity()
		{
			PublicIdentity publicIdentity = new PublicIdentity() {
				GroupUpnFingerprint = GroupUpnFingerprint,
				UpnAlg = UpnAlg,
				ProcessingPort = ProcessingPort,
				EncryptionAca = EncryptionAca.GetPublicAlg(),
				SigningAca = SigningAca.GetPublicAlg(),
				CreationTime = CreationTime
			};
			// Fails if either GetPublicAlg result still reports a private key, so a private half
			// never leaves through this copy.
			if (publicIdentity.HasPrivateKey)
				throw new ValidationException(string.Format("The identity with the UPN \"{0}\" has the private part, although only the public part was requested.", Upn));
			return publicIdentity;
		}

		public byte[] GetUpnBodySource()
		{
			// The encryption algorithm is written before the signing algorithm, and this order
			// fixes the byte layout returned.
			BinaryNodeStream binaryNodeStream = new BinaryNodeStream(0, KernelUtils.GetDeepTextEncoding());
			EncryptionAca.WriteUpnBodySource(binaryNodeStream);
			SigningAca.WriteUpnBodySource(binaryNodeStream);
			return binaryNodeStream.ToArray();
		}

		public Upn GenerateUpn()
		{
			byte[] body = UpnAlg.GenerateBody(this);
			return new Upn(UpnAlg, ProcessingPort, body);
		}

		public byte[] EncryptData(byte[] buffer, IAsymmEncryptionPaddingAlg asymmEncryptionPaddingAlg)
		{
			return EncryptionAca.EncryptData(buffer, asymmEncryptionPaddingAlg);
		}

		public void VerifyDataSignature(byte[] buffer, byte[] signature, IAsymmSigningPaddingAlg asymmSigningPaddingAlg)
		{
			SigningAca.VerifyDataSignature(buffer, signature, asymmSigningPaddingAlg);
		}
	}
}
