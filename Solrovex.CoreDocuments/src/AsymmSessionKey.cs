/*
 * Holds a raw session key tagged with the UPN fingerprint of the recipient it belongs to and,
 * optionally, that recipient's group UPN fingerprint. The same type holds a solitary key, a
 * decrypted group share or an extra copy of another recipient's share. The envelope rewrites
 * RawSessionKey in place between plaintext and ciphertext.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
	public class AsymmSessionKey: IDocument, IPortableType
	{
		// Public properties:
		[Serialize]
		public Locator UpnFingerprint
		{
			get { return _UpnFingerprint; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, "UpnFingerprint");
				_UpnFingerprint = value;
			}
		}

		/// <summary>
		/// May be null, and it is not required when deserializing.
		/// </summary>
		[Serialize(MustBeDeserialized = false)]
		public Locator GroupUpnFingerprint
		{
			get { return _GroupUpnFingerprint; }
			protected set { _GroupUpnFingerprint = value; }
		}

		[Serialize]
		public byte[] RawSessionKey
		{
			get { return _RawSessionKey; }
			set
			{
				ValidationUtils.ArrayHasContent(value, "RawSessionKey");
				_RawSessionKey = value;
			}
		}

		// Private, internal and protected fields:
		Locator _UpnFingerprint;
		Locator _GroupUpnFingerprint;
		byte[] _RawSessionKey;

		// Core logic:
		protected AsymmSessionKey()
		{
		}

		public AsymmSessionKey(Locator recipientUpnFingerprint, Locator recipientGroupUpnFingerprint, byte[] rawSessionKey)
		{
			UpnFingerprint = recipientUpnFingerprint;
			GroupUpnFingerprint = recipientGroupUpnFingerprint;
			RawSessionKey = rawSessionKey;
		}
	}
}
