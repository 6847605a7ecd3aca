/*
 * Carries what a recipient needs to open an asymmetrically encrypted envelope: an optional private
 * identity, a flag for whether that identity is checked, a flag for whether the document body is
 * decrypted, and a growing set of session keys. AsymmEncryptedEnvelope.DecryptSessionKey adds the
 * keys it decrypts into SessionKeys. MergeSessionKeys pools keys from several passwords so that
 * the envelope can XOR them back into the group key.
 */
using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
	public class AsymmDecryptionPassword
	{
		// Public properties:
		public bool IsDecryptDocument
		{
			get { return _IsDecryptDocument; }
			protected set { _IsDecryptDocument = value; }
		}

		public bool IgnoreRecipientIdentity
		{
			get { return _IgnoreRecipientIdentity; }
			protected set { _IgnoreRecipientIdentity = value; }
		}

		public PrivateIdentity RecipientIdentity
		{
			get { return _RecipientIdentity; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, "RecipientIdentity");
				_RecipientIdentity = value;
			}
		}

		public AsymmSessionKeys SessionKeys
		{
			get { return _SessionKeys; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, "SessionKeys");
				_SessionKeys = value;
			}
		}

		// Private, internal and protected fields:
		bool _IgnoreRecipientIdentity = default;
		PrivateIdentity _RecipientIdentity = default;
		bool _IsDecryptDocument = true;
		/// <summary>
		/// Starts non-null so that keys can be added or merged into a fresh instance without
		/// further setup.
		/// </summary>
		AsymmSessionKeys _SessionKeys = new AsymmSessionKeys();

		// Core logic:
		protected AsymmDecryptionPassword()
		{
			IsDecryptDocument = true;
			IgnoreRecipientIdentity = true;
		}

		public AsymmDecryptionPassword(PrivateIdentity recipientIdentity)
		{
			IsDecryptDocument = true;
			IgnoreRecipientIdentity = false;
			RecipientIdentity = recipientIdentity;
		}

		/// <summary>
		/// Combined password that skips the recipient check, because its keys come from the given
		/// passwords rather than from one identity.
		/// </summary>
		public AsymmDecryptionPassword(params AsymmDecryptionPassword[] passwords)
		{
			IsDecryptDocument = true;
			IgnoreRecipientIdentity = true;
			MergeSessionKeys(passwords);
		}

		/// <summary>
		/// Decrypts the given identity's session keys but makes DecryptSessionKey return false, so
		/// keys can be collected from several recipients before the document is decrypted.
		/// </summary>
		public static AsymmDecryptionPassword PrepareToCollect(PrivateIdentity recipientIdentity)
		{
			return new AsymmDecryptionPassword() {
				IsDecryptDocument = false,
				IgnoreRecipientIdentity = false,
				RecipientIdentity = recipientIdentity
			};
		}

		public void MergeSessionKeys(params AsymmDecryptionPassword[] passwords)
		{
			// Every entry is checked for null before any merge starts, so a null entry throws
			// before SessionKeys is touched.
			ValidationUtils.ArrayHasContent(passwords as System.Array, "passwords");
			foreach (AsymmDecryptionPassword givenPassword in passwords)
				ValidationUtils.ObjectHasContent(givenPassword, "password");
			foreach (AsymmDecryptionPassword givenPassword in passwords)
			   SessionKeys.Merge(givenPassword.SessionKeys);
		}
	}
}
