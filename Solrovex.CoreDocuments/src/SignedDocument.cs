using System;
using System.Collections.Generic;
using System.Reflection;

using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.CoreDocuments
{
	/// <summary>
	/// Document whose serialized content can carry one signature per signing identity.
	/// </summary>
	public abstract class SignedDocument: Sheaf
	{
		#region Fields

		private MacAlg _MacAlg;
		private IAsymmSigningPaddingAlg _AsymmSigningPaddingAlg;
		private IHashSerializer _SignatureHashSerializer;
		private Signatures _Signatures = new Signatures();

		#endregion

		#region Construction

		protected SignedDocument()
		{
		}

		public SignedDocument(Locator instanceLocator, MacAlg macAlg, IAsymmSigningPaddingAlg asymmSigningPaddingAlg, IHashSerializer signatureHashSerializer)
			: base(instanceLocator)
		{
			MacAlg = macAlg;
			AsymmSigningPaddingAlg = asymmSigningPaddingAlg;
			SignatureHashSerializer = signatureHashSerializer;
		}

		public SignedDocument(Locator instanceLocator, SignedDocument signedDocument)
			: this(instanceLocator, signedDocument.MacAlg, signedDocument.AsymmSigningPaddingAlg, signedDocument.SignatureHashSerializer)
		{
		}

		#endregion

		#region Properties

		public override DateTime ExpirationTime
		{
			get
			{
				// A document with no signatures gets no limit from this loop, since it starts at
				// DateTime.MaxValue.
				DateTime signaturesExpirationTime = DateTime.MaxValue;

				foreach (Signature signature in Signatures)
				{
					if (signature.ExpirationTime < signaturesExpirationTime)
						signaturesExpirationTime = signature.ExpirationTime;
				}

				// The document expires at the earliest of its signatures, its base expiry and its
				// own MAC and padding algorithms.
				return KernelUtils.MinTime(signaturesExpirationTime, base.ExpirationTime, MacAlg.ExpirationTime, AsymmSigningPaddingAlg.ExpirationTime);
			}
		}

		/// <summary>
		/// The algorithms with which to sign this document.
		/// 
		/// CAUTION: The secret signing key is carefully generated
		/// from the UPNs of the signing identities.
		/// </summary>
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
		/// How to conduct this very document into a byte array for each Signature
		/// to hash over before encapsulating them into each Signature.
		/// </summary>
		[Serialize]
		public IHashSerializer SignatureHashSerializer
		{
			get { return _SignatureHashSerializer; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, nameof(SignatureHashSerializer));

				_SignatureHashSerializer = value;
			}
		}

		/// <summary>
		/// Get the locators of the identities that applied signatures.
		/// </summary>
		/// <remarks>
		/// Only identities that can verify this signature.
		/// 
		/// Serialization annotations are required so that the serializer can
		/// serialize the protected signatures property.
		/// </remarks>
		[Serialize(
			ListItemName = "Signature",
			HashSerialization = HashSerializations.Hash
		)]
		public Signatures Signatures
		{
			get { return _Signatures; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, nameof(Signatures));

				_Signatures = value;
			}
		}

		#endregion

		#region Methods

		private static void VerifySignatureCore(byte[] serializedContent, Locator instanceLocator, PublicIdentity identity, Signature signature, IHashSerializer hashSerializer)
		{
			ValidationUtils.ArrayHasContent(serializedContent, nameof(serializedContent));
			ValidationUtils.ObjectHasContent(instanceLocator, nameof(instanceLocator));
			ValidationUtils.ObjectHasContent(identity, nameof(identity));
			ValidationUtils.ObjectHasContent(signature, nameof(signature));
			ValidationUtils.ObjectHasContent(hashSerializer, nameof(hashSerializer));

			// A signature made under another fingerprint is refused before any cryptographic work.
			if (!identity.Upn.Fingerprint.Equals(signature.UpnFingerprint))
				throw new MissingSignatureException("The UPN fingerprint \"{0}\" of the verifying identity is different than the UPN fingerprint \"{1}\" of the verified signature.".FormatText(identity.Upn.Fingerprint, signature.UpnFingerprint));

			// The metadata is serialized again here, so it must give the same bytes as when it was
			// signed.
			byte[] serializedSigAuthInfo = hashSerializer.SaveToBuffer(signature.AuthenticatedInfo);

			// Must match the signer id built in Sign, or verification fails even for valid
			// signatures.
			byte[] signerId = signature.MacAlg.HashAlg.Compute(null, true, instanceLocator.Value, signature.UpnFingerprint.Value);
			byte[] signingFingerprint = signature.MacAlg.Compute(signerId, null, true, serializedContent, serializedSigAuthInfo);

			// Throws when the signature does not match; the caller decides whether that is fatal.
			identity.VerifyDataSignature(signingFingerprint, signature.Value, signature.AsymmSigningPaddingAlg);
		}

		public Locators CollectSigningUpnFingerprints()
		{
			var result = new Locators();

			foreach (Signature signature in Signatures)
			{
				result.Add(signature.UpnFingerprint);

				if (signature.GroupUpnFingerprint != null)
					result.Add(signature.GroupUpnFingerprint, true);
			}

			return result;
		}

		/// <summary>
		/// Append a digital signature from the given identity on top of the serialized document.
		/// </summary>
		/// <param name="privateIdentity">
		/// The private identity.
		/// 
		/// Range: any.
		/// Allows null.
		/// </param>
		public virtual void Sign(PrivateIdentity privateIdentity, SignatureAuthenticatedInfo sigAuthInfo = null)
		{
			ValidationUtils.ObjectHasContent(privateIdentity, nameof(privateIdentity));

			LogManager lm = LogManager.DebugStartMethod(MethodBase.GetCurrentMethod());

			try
			{
				Signature signature = Signatures.Find(privateIdentity.Upn.Fingerprint);
				// The document is serialized with the hash serializer, which does not put the
				// signature values into the signed bytes.
				byte[] serializedContent = SignatureHashSerializer.SaveToBuffer(this);

				if (signature == null)
				{
					if (sigAuthInfo == null)
						sigAuthInfo = new SignatureAuthenticatedInfo();
				}
				else
				{
					ValidationUtils.ObjectHasContent(signature.AuthenticatedInfo, "signature.AuthenticatedInfo");

					// Re-signing without new metadata keeps the earlier metadata and its creation
					// time.
					if (sigAuthInfo == null)
						sigAuthInfo = signature.AuthenticatedInfo;
				}

				byte[] serializedSigAuthInfo = SignatureHashSerializer.SaveToBuffer(sigAuthInfo);

				#region Hash

				// The signer id combines the document locator and the signer fingerprint, so a
				// signature cannot be moved to another document or signer.
				byte[] signerId = MacAlg.HashAlg.Compute(null, true, InstanceLocator.Value, privateIdentity.Upn.Fingerprint.Value);
				byte[] valuelessSignature = MacAlg.Compute(signerId, null, true, serializedContent, serializedSigAuthInfo);

				#endregion

				#region Encrypt

				byte[] value = privateIdentity.SignData(valuelessSignature, AsymmSigningPaddingAlg);

				#endregion

				// IMPORTANT: The signature may be already set if the caller decided to extend a signature and not override it
				signature = new Signature(privateIdentity.Upn.Fingerprint, privateIdentity.GroupUpnFingerprint, MacAlg, AsymmSigningPaddingAlg, sigAuthInfo, value);
				// Replaces any earlier signature by this identity, since the list keeps one per
				// fingerprint.
				Signatures.Add(signature, true);
			}
			finally
			{
				LogManager.DebugEndMethod(lm);
			}
		}

		public virtual DateTime VerifySignature(IIdentityPublisher identityPublisher)
		{
			ValidationUtils.ObjectHasContent(identityPublisher, nameof(identityPublisher));

			byte[] serializedContent = SignatureHashSerializer.SaveToBuffer(this);
			int expectedSignatureCount = 0;
			DateTime signaturesTime = DateTime.MinValue;

			// Each failed verification is logged and skipped; only abort exceptions stop the loop.
			foreach (SolitaryIdentityPublisher publisher in identityPublisher.Identities)
			{
				Signature signature = Signatures.Find(publisher.Upn.Fingerprint);

				if (signature != null)
				{
					try
					{
						VerifySignatureCore(serializedContent, InstanceLocator, publisher.Identity, signature, SignatureHashSerializer);

						// Returns the newest creation time among the valid signatures, or
						// DateTime.MinValue when none verify.
						if (signaturesTime < signature.AuthenticatedInfo.CreationTime)
							signaturesTime = signature.AuthenticatedInfo.CreationTime;

						expectedSignatureCount++;
					}
					catch (Exception ex)
					{
						if (ex.IsAbort())
							throw ex.PreserveStackTrace();

						LogManager.Add(ex);
					}
				}
			}

			// Signers counted as missing from their group are not required, so the document passes
			// once every other identity has a valid signature.
			if (expectedSignatureCount < identityPublisher.IdentityCount - identityPublisher.MissingGroupSignerCount)
				throw new InvalidSignatureException("The signed document whose signatures are being verified with the identity publisher with the UPN \"{0}\" doesn't contain enough valid signatures. Make sure that you and your contacts are using the newest version of the application.".FormatText(identityPublisher.Upn));

			return signaturesTime;
		}

		public virtual DateTime VerifySignature(PublicIdentity identity)
		{
			ValidationUtils.ObjectHasContent(identity, nameof(identity));

			// Signatures starts as an empty list and its setter refuses null, so an unsigned
			// document usually fails below when no signature is found.
			if (Signatures == null)
				throw new MissingSignatureException("The signed document whose signatures are being verified with the identity with the UPN \"{0}\" doesn't contain any signature.".FormatText(identity.Upn));

			byte[] serializedContent = SignatureHashSerializer.SaveToBuffer(this);

			Signature signature = Signatures.Find(identity.Upn.Fingerprint);

			if (signature == null)
				throw new MissingSignatureException("The document was not signed with the identity with the UPN \"{0}\".".FormatText(identity.Upn));

			VerifySignatureCore(serializedContent, InstanceLocator, identity, signature, SignatureHashSerializer);

			return signature.AuthenticatedInfo.CreationTime;
		}

		/// <summary>
		/// Performs a 'shallow' signing verification, which is useful when the required identities are
		/// not yet available.
		/// </summary>
		/// <param name="identityPublishers">
		/// The identity publishers.
		/// 
		/// Range: any.
		/// Allows null.
		/// </param>
		public void CollectValidSignatures(Dictionary<Locator, IIdentityPublisher> identityPublishers, LocatorTimes signingLocatorTimes)
		{
			foreach (KeyValuePair<Locator, IIdentityPublisher> invitePair in identityPublishers)
			{
				try
				{
					DateTime signingTimestamp = VerifySignature(invitePair.Value);

					var lt = new LocatorTime(invitePair.Key, signingTimestamp);

					// Keyed by the dictionary key, not the signer fingerprint; Add with true lets
					// an existing entry for that key be replaced.
					signingLocatorTimes.Add(lt, true);
				}
				catch (Exception ex)
				{
					if (ex.IsAbort())
						throw ex.PreserveStackTrace();

					LogManager.Add(ex);
				}
			}
		}

		/// <summary>
		/// Performs a 'shallow' signing verification, which is useful when the required identities are
		/// not yet available.
		/// </summary>
		/// <param name="identities">
		/// The identities.
		/// 
		/// Range: any.
		/// Allows null.
		/// </param>
		public void CollectValidSignatures(Dictionary<Locator, PublicIdentity> identities, LocatorTimes signingLocatorTimes)
		{
			foreach (KeyValuePair<Locator, PublicIdentity> invitePair in identities)
			{
				try
				{
					DateTime signingTimestamp = VerifySignature(invitePair.Value);

					var lt = new LocatorTime(invitePair.Key, signingTimestamp);

					signingLocatorTimes.Add(lt, true);
				}
				catch (Exception ex)
				{
					if (ex.IsAbort())
						throw ex.PreserveStackTrace();

					LogManager.Add(ex);
				}
			}
		}

		#endregion
	}
}
