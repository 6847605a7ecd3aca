/*
 * Implements asymmetric key wrapping for an encrypted envelope. On encryption,
 * GenerateSymmEncryptionSessionKey gives each recipient a random solitary key and a group key or
 * group share. GetSymmEncryptionSessionKey then derives the document key, and EncryptSessionKey
 * wraps the group and extra keys under each solitary key and the solitary key under the
 * recipient's public key. On decryption, DecryptSessionKey unwraps one recipient's keys into an
 * AsymmDecryptionPassword, and GetSymmDecryptionSessionKey XORs every key gathered there. In group
 * mode the document key is the XOR of all recipients' shares, so enough passwords must be merged
 * to supply every share.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Crypto;
using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Symmetric;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.CoreDocuments
{
	public class AsymmEncryptedEnvelope: EncryptedEnvelope
	{
		// Public properties:
		public override DateTime ExpirationTime
		{
			// The envelope expires as soon as either the base envelope or the padding algorithm
			// expires.
			get { return KernelUtils.MinTime(base.ExpirationTime, AsymmEncryptionPaddingAlg.ExpirationTime); }
		}

		[Serialize]
		public IAsymmEncryptionPaddingAlg AsymmEncryptionPaddingAlg
		{
			get { return _AsymmEncryptionPaddingAlg; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, "AsymmEncryptionPaddingAlg");
				_AsymmEncryptionPaddingAlg = value;
			}
		}

		[Serialize(ListItemName = "Key")]
		public AsymmRecipientSessionKeys RecipientSessionKeys
		{
			get { return _RecipientSessionKeys; }
			set
			{
				ValidationUtils.ListHasContent(value, "RecipientSessionKeys");
				_RecipientSessionKeys = value;
			}
		}

		// Private, internal and protected fields:
		bool EncryptToGroup;
		/// <summary>
		/// Set only by GenerateSymmEncryptionSessionKey and read by GetSymmEncryptionSessionKey. It
		/// has no [Serialize] attribute, so a loaded envelope starts with the default, false.
		/// </summary>
		IAsymmEncryptionPaddingAlg _AsymmEncryptionPaddingAlg;
		AsymmRecipientSessionKeys _RecipientSessionKeys;

		// Private and protected methods:
		protected AsymmEncryptedEnvelope()
		{
		}

		public AsymmEncryptedEnvelope(Locator instanceLocator, MacAlg macAlg, CompressionAlg compressionAlg, SymmAlg symmAlg, IAsymmEncryptionPaddingAlg asymmEncryptionPaddingAlg): base(instanceLocator, macAlg, compressionAlg, symmAlg)
		{
			AsymmEncryptionPaddingAlg = asymmEncryptionPaddingAlg;
		}

		protected override void GenerateSymmEncryptionSessionKey(object recipientIdentities)
		{
			ValidateEncryptionPassword(recipientIdentities);

			// Basic validation:
			IIdentityPublisher identityPublisher = (IIdentityPublisher)recipientIdentities;
			int identityCount = identityPublisher.IdentityCount;
			EncryptToGroup = identityPublisher.EncryptToGroup;
			// Group mode needs at least two recipients. It allows at most n-2 missing decryptors,
			// so with 5 recipients up to 3 may be missing.
			if (identityPublisher.EncryptToGroup)
			{
				if (identityCount < 2)
					throw new ValidationException("When encrypting to a group, the number of solitary recipients must be at least 2.");
				if (identityPublisher.MissingGroupDecryptorCount > identityCount - 2)
					throw new ValidationException(string.Format("The number of solitary recipients which may miss when the document is decrypted must be maximum {0}.", identityCount - 2));
			}

			// Generate new recipient session keys and one group session key:
			AsymmRecipientSessionKeys recipientSessionKeys = new AsymmRecipientSessionKeys();
			byte[] groupSessionKey = null;
			// Without group mode one random key is drawn once and shared by every recipient. In
			// group mode it is redrawn per recipient below, so each recipient holds a distinct
			// share.
			if (!identityPublisher.EncryptToGroup)
				groupSessionKey = EntropyPool.GetBytes(SymmAlg.AlgSizeBytes, true);
			foreach (SolitaryIdentityPublisher solitaryIdentityPublisher in identityPublisher.Identities)
			{
				byte[] rawSolitarySessionKey = EntropyPool.GetBytes(SymmAlg.AlgSizeBytes, true);
				AsymmSessionKey solitarySessionKey = new AsymmSessionKey(solitaryIdentityPublisher.Upn.Fingerprint, solitaryIdentityPublisher.Identity.GroupUpnFingerprint, rawSolitarySessionKey);
				if (identityPublisher.EncryptToGroup) groupSessionKey = EntropyPool.GetBytes(SymmAlg.AlgSizeBytes, true);
				AsymmRecipientSessionKey recipientSessionKey = new AsymmRecipientSessionKey(solitarySessionKey, groupSessionKey);
				recipientSessionKeys.Add(recipientSessionKey);
			}
			int recipientSessionKeyCount = recipientSessionKeys.Count;
			// Guards that Identities yielded exactly IdentityCount keys. EncryptSessionKey repeats
			// this check against the publisher it receives.
			if (recipientSessionKeyCount != identityCount)
				throw new ValidationException(string.Format("The number of recipient session key list items ({0}) is not the same as the number of recipient identities ({1}).", recipientSessionKeyCount, identityCount));

			// Add the extra session keys (copies of the following recipients' group session keys):
			if (identityPublisher.EncryptToGroup && identityPublisher.MissingGroupDecryptorCount > 0)
			{
				AsymmRecipientSessionKey[] recipientSessionKeyItems = recipientSessionKeys.GetItems();
				for (int i = 0; i < recipientSessionKeyCount; i++)
				{
					AsymmRecipientSessionKey recipientSessionKey = recipientSessionKeyItems[i];
					recipientSessionKey.ExtraSessionKeys = new AsymmSessionKeys();
					for (int j = 1; j <= identityPublisher.MissingGroupDecryptorCount; j++)
					{
						int extraSessionKeyIndex = (i + j) % recipientSessionKeyCount;
						AsymmRecipientSessionKey extraRecipientSessionKey = recipientSessionKeyItems[extraSessionKeyIndex];
						// Each copy is tagged with its owner's fingerprints, so in the decryption
						// password it is keyed like the owner's own share.
						AsymmSessionKey extraSessionKey = new AsymmSessionKey(extraRecipientSessionKey.SolitarySessionKey.UpnFingerprint, extraRecipientSessionKey.SolitarySessionKey.GroupUpnFingerprint, extraRecipientSessionKey.GroupSessionKey);
						recipientSessionKey.ExtraSessionKeys.Add(extraSessionKey);
					}
				}
			}
			RecipientSessionKeys = recipientSessionKeys;
		}

		/// <summary>
		/// Reads GroupSessionKey as plaintext, so it yields the real document key only before
		/// EncryptSessionKey overwrites those values with ciphertext.
		/// </summary>
		protected override byte[] GetSymmEncryptionSessionKey()
		{
			ValidationUtils.ListHasContent(RecipientSessionKeys, "RecipientSessionKeys");
			// The zero-filled buffer is the starting value of the XOR, so in group mode the result
			// is the XOR of all shares alone.
			byte[] rawSessionKey = new byte[SymmAlg.AlgSizeBytes];
			if (EncryptToGroup)
				foreach (AsymmRecipientSessionKey recipientSessionKey in RecipientSessionKeys)
					rawSessionKey = BufferUtils.Xor(rawSessionKey, recipientSessionKey.GroupSessionKey);
			else
			{
				// Without group mode every entry must hold the same shared key, and that key
				// itself is the document key.
				rawSessionKey = RecipientSessionKeys.GetFirstItem().GroupSessionKey;
				foreach (AsymmRecipientSessionKey recipientSessionKey in RecipientSessionKeys)
				{
					if (!BufferUtils.Equals(rawSessionKey, recipientSessionKey.GroupSessionKey))
						throw new ValidationException("The recipient session keys are different even though the document is not encrypted to the group (of solitary recipients).");
				}
			}
			return rawSessionKey;
		}

		/// <summary>
		/// XORs every key in the password. Without group mode this is the single shared key XORed
		/// with zero bytes, which gives the key unchanged. In group mode every share must be
		/// present once for the XOR to match the encryption key.
		/// </summary>
		protected override byte[] GetSymmDecryptionSessionKey(object password)
		{
			ValidationUtils.ObjectType<AsymmDecryptionPassword>(password, "password");
			AsymmDecryptionPassword asymmDecryptionPassword = (AsymmDecryptionPassword)password;
			// Build session key:
			byte[] rawSessionKey = new byte[SymmAlg.AlgSizeBytes];
			foreach (AsymmSessionKey sessionKey in asymmDecryptionPassword.SessionKeys)
			{
				rawSessionKey = BufferUtils.Xor(rawSessionKey, sessionKey.RawSessionKey);
			}
			return rawSessionKey;
		}

		protected override void ValidateEncryptionPassword(object identityPublisher)
		{
			ValidationUtils.ObjectType<IIdentityPublisher>(identityPublisher, "identityPublisher");
		}

		protected override void ValidateDecryptionPassword(object password)
		{
			ValidationUtils.ObjectType<AsymmDecryptionPassword>(password, "password");
			AsymmDecryptionPassword asymmDecryptionPassword = (AsymmDecryptionPassword)password;
			// A merged password skips this check because it is not tied to one recipient.
			// Otherwise the recipient's fingerprint must appear in RecipientSessionKeys, which
			// DecryptSessionKey relies on when it calls Find.
			if (!asymmDecryptionPassword.IgnoreRecipientIdentity)
			{
				ValidationUtils.ObjectHasContent(asymmDecryptionPassword.RecipientIdentity, "password.RecipientIdentity");
				if (RecipientSessionKeys.Find(asymmDecryptionPassword.RecipientIdentity.Upn.Fingerprint) == null)
					throw new ValidationException(string.Format("The document was not encrypted for the current recipient UPN: \"{0}\".", asymmDecryptionPassword.RecipientIdentity.Upn));
			}
		}

		protected override void EncryptSessionKey(object identityPublisher)
		{
			ValidateEncryptionPassword(identityPublisher);

			// Begin method logging:
			LogManager log = LogManager.DebugStartMethod(System.Reflection.MethodBase.GetCurrentMethod(), null);
			try
			{
				// Encrypt session key:
				IIdentityPublisher publisher = (IIdentityPublisher)identityPublisher;

				// Each stored entry must match one identity in the given publisher, and entries
				// are matched by solitary UPN fingerprint.
				int recipientCount = publisher.IdentityCount;
				int sessionKeyCount = RecipientSessionKeys.Count;
				if (sessionKeyCount != recipientCount)
					throw new ValidationException(string.Format("The number of recipient session key list items is not the same as the number of recipient identities: {0} and {1}.", sessionKeyCount, recipientCount));

				foreach (AsymmRecipientSessionKey recipientSessionKey in RecipientSessionKeys)
				{
					// Find the entity:
					SolitaryIdentityPublisher entityPublisher = publisher.Find(recipientSessionKey.SolitarySessionKey.UpnFingerprint);
					if (entityPublisher == null)
						throw new ValidationException(string.Format("A recipient identity publisher for the entity with the UPN fingerprint \"{0}\" could not be found.", recipientSessionKey.SolitarySessionKey.UpnFingerprint));

					PublicIdentity identity = (PublicIdentity)entityPublisher.Identity;

					// Encrypt the group and extra session keys with the solitary session key:
					recipientSessionKey.GroupSessionKey = SymmAlg.Encrypt(recipientSessionKey.GroupSessionKey, SymmPaddings.PKCS7, SymmAlg.Chaining, Salt, recipientSessionKey.SolitarySessionKey.RawSessionKey);
					if (recipientSessionKey.ExtraSessionKeys != null)
					{
						foreach (AsymmSessionKey recipientExtraSessionKey in recipientSessionKey.ExtraSessionKeys)
						{
							recipientExtraSessionKey.RawSessionKey = SymmAlg.Encrypt(recipientExtraSessionKey.RawSessionKey, SymmPaddings.PKCS7, SymmAlg.Chaining, Salt, recipientSessionKey.SolitarySessionKey.RawSessionKey);
						}
					}

					// Encrypt the solitary session key with the recipient's public key:
					if (recipientSessionKey.SolitarySessionKey.RawSessionKey.Length != SymmAlg.AlgSizeBytes)
						throw new ValidationException(string.Format("The size of the raw session key to encrypt is {0} instead of {1}.", recipientSessionKey.SolitarySessionKey.RawSessionKey.Length, SymmAlg.AlgSizeBytes));
					recipientSessionKey.SolitarySessionKey.RawSessionKey = identity.EncryptData(recipientSessionKey.SolitarySessionKey.RawSessionKey, AsymmEncryptionPaddingAlg);
				}
			}
			finally
			{
				// End method logging:
				LogManager.DebugEndMethod(log, null);
			}
		}

		protected override bool DecryptSessionKey(object password)
		{
			ValidateDecryptionPassword(password);

			// Begin method logging:
			LogManager log = LogManager.DebugStartMethod(System.Reflection.MethodBase.GetCurrentMethod(), null);
			try
			{
				AsymmDecryptionPassword asymmDecryptionPassword = (AsymmDecryptionPassword)password;
				// A merged password already holds every key it needs, so it goes straight to
				// document decryption.
				if (asymmDecryptionPassword.IgnoreRecipientIdentity) return true;

				// Retrieve the recipient session key and decrypt the solitary session key with the recipient's private key:
				AsymmRecipientSessionKey recipientSessionKey = (AsymmRecipientSessionKey)RecipientSessionKeys.Find(asymmDecryptionPassword.RecipientIdentity.Upn.Fingerprint);
				// Reverses EncryptSessionKey step by step and rewrites the envelope's entry in
				// place. The private key recovers the solitary key, and the solitary key then
				// unwraps the group share and each extra copy.
				recipientSessionKey.SolitarySessionKey.RawSessionKey = asymmDecryptionPassword.RecipientIdentity.DecryptData(recipientSessionKey.SolitarySessionKey.RawSessionKey, AsymmEncryptionPaddingAlg);
				if (recipientSessionKey.SolitarySessionKey.RawSessionKey.Length != SymmAlg.AlgSizeBytes)
					throw new ValidationException(string.Format("The size of the decrypted raw session key is {0} instead of {1}.", recipientSessionKey.SolitarySessionKey.RawSessionKey.Length, SymmAlg.AlgSizeBytes));

				// Decrypt the group and extra session keys with the solitary session key:
				recipientSessionKey.GroupSessionKey = SymmAlg.Decrypt(recipientSessionKey.GroupSessionKey, SymmPaddings.PKCS7, SymmAlg.Chaining, Salt, recipientSessionKey.SolitarySessionKey.RawSessionKey);
				// The recipient's own share is added as a new key tagged with the recipient's
				// fingerprints. The extra copies below are added as the envelope's own key
				// objects.
				AsymmSessionKey sessionKey = new AsymmSessionKey(recipientSessionKey.SolitarySessionKey.UpnFingerprint, recipientSessionKey.SolitarySessionKey.GroupUpnFingerprint, recipientSessionKey.GroupSessionKey);
				asymmDecryptionPassword.SessionKeys.Add(sessionKey);
				if (recipientSessionKey.ExtraSessionKeys != null)
					foreach (AsymmSessionKey recipientExtraSessionKey in recipientSessionKey.ExtraSessionKeys)
					{
						recipientExtraSessionKey.RawSessionKey = SymmAlg.Decrypt(recipientExtraSessionKey.RawSessionKey, SymmPaddings.PKCS7, SymmAlg.Chaining, Salt, recipientSessionKey.SolitarySessionKey.RawSessionKey);
						asymmDecryptionPassword.SessionKeys.Add(recipientExtraSessionKey);
					}

				// False for passwords built by PrepareToCollect, which only gather keys for a
				// later merge.
				return asymmDecryptionPassword.IsDecryptDocument;
			}
			finally
			{
				// End method logging:
				LogManager.DebugEndMethod(log, null);
			}
		}

		// Public methods (of method type instanceCreation):
		public static new AsymmEncryptedEnvelope LoadFromBuffer(byte[] buffer, object privateIdentity, Type encryptableDocumentType, out IDeserializer deserializer)
		{
			// The base loader creates an AsymmEncryptedEnvelope. The 'as' cast returns null if the
			// result is of another type.
			EncryptedEnvelope encryptedEnvelope = EncryptedEnvelope.LoadFromBuffer(buffer, privateIdentity, typeof(AsymmEncryptedEnvelope), encryptableDocumentType, out deserializer);
			return encryptedEnvelope as AsymmEncryptedEnvelope;
		}

		public static new AsymmEncryptedEnvelope LoadFromFile(string fileName, object privateIdentity, Type encryptableDocumentType, out IDeserializer deserializer)
		{
			EncryptedEnvelope encryptedEnvelope = EncryptedEnvelope.LoadFromFile(fileName, privateIdentity, typeof(AsymmEncryptedEnvelope), encryptableDocumentType, out deserializer);
			return encryptedEnvelope as AsymmEncryptedEnvelope;
		}

		// Public methods:
		public Locators CollectEncryptingUpnFingerprints()
		{
			// Lists each recipient's UPN fingerprint and, where set, the group UPN fingerprint
			// stored on that recipient's solitary key.
			Locators upnFingerprints = new Locators();
			foreach (AsymmRecipientSessionKey recipientSessionKey in RecipientSessionKeys)
			{
				upnFingerprints.Add(recipientSessionKey.SolitarySessionKey.UpnFingerprint);
				if (recipientSessionKey.SolitarySessionKey.GroupUpnFingerprint != null)
					upnFingerprints.Add(recipientSessionKey.SolitarySessionKey.GroupUpnFingerprint, true);
			}
			return upnFingerprints;
		}
	}
}
