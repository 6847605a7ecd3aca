/*
 * Holds one recipient's entry in an asymmetric envelope: its solitary session key, a group key or
 * group share, and optional copies of other recipients' shares. AsymmEncryptedEnvelope overwrites
 * GroupSessionKey and each extra key in place with ciphertext under the solitary key, and reverses
 * this on decryption.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
	public class AsymmRecipientSessionKey: IDocument, IPortableType
	{
		// Public properties:
		[Serialize]
		public AsymmSessionKey SolitarySessionKey
		{
			get { return _SolitarySessionKey; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, "SolitarySessionKey");
				_SolitarySessionKey = value;
			}
		}

		[Serialize]
		public byte[] GroupSessionKey
		{
			get { return _GroupSessionKey; }
			set
			{
				ValidationUtils.ArrayHasContent(value, "GroupSessionKey");
				_GroupSessionKey = value;
			}
		}

		/// <summary>
		/// Set only in group mode when missing decryptors are allowed, so it may be null. It is not
		/// required on deserialization.
		/// </summary>
		[Serialize(ListItemName = "Key", MustBeDeserialized = false)]
		public AsymmSessionKeys ExtraSessionKeys
		{
			get { return _ExtraSessionKeys; }
			set { _ExtraSessionKeys = value; }
		}

		// Private, internal and protected fields:
		AsymmSessionKey _SolitarySessionKey;
		byte[] _GroupSessionKey;
		AsymmSessionKeys _ExtraSessionKeys;

		// Core logic:
		protected AsymmRecipientSessionKey()
		{
		}

		public AsymmRecipientSessionKey(AsymmSessionKey solitarySessionKey, byte[] groupSessionKey)
		{
			SolitarySessionKey = solitarySessionKey;
			GroupSessionKey = groupSessionKey;
		}
	}
}
