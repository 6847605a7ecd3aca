/*
 * Abstract base for password blending: it holds the text encoding, MAC algorithm and strength, and
 * validates each on assignment. Subclasses decide how strength maps to an amount of work and how
 * the blended bytes are produced. Expiration follows the MAC algorithm.
 */
using System;

using Solrovex.Crypto.Mac;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
	public abstract class PasswordBlenderAlg: IImmutableAlgorithm, IDocument
	{
		public const int StrengthMin = 10;
		public const int StrengthMax = 20;

		#region Fields

		private TextEncoding _TextEncoding;
		private MacAlg _MacAlg;
		private int _Strength;

		#endregion

		#region Construction

		protected PasswordBlenderAlg()
		{
		}

		public PasswordBlenderAlg(TextEncoding textEncoding, MacAlg macAlg, int strength)
		{
			TextEncoding = textEncoding;
			MacAlg = macAlg;
			Strength = strength;
		}

		#endregion

		#region Properties

		public virtual DateTime ExpirationTime
		{
			get { return MacAlg.ExpirationTime; }
		}

		[Serialize]
		public TextEncoding TextEncoding
		{
			get { return _TextEncoding; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, nameof(TextEncoding));

				_TextEncoding = value;
			}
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

		[Serialize]
		public int Strength
		{
			get { return _Strength; }
			protected set
			{
				ValidateStrength(value);

				_Strength = value;
			}
		}

		#endregion

		#region Methods

		public static void ValidateStrength(int strength)
		{
			// A strength of zero or less means no extra work and is accepted; any positive value
			// must lie from StrengthMin to StrengthMax, so 5 is rejected.
			if (strength <= 0)
				return;

			ValidationUtils.Integer(strength, StrengthMin, StrengthMax, nameof(strength));
		}

		protected abstract long GetRealStrength(int strength);

		public abstract byte[] GenerateBlendedPassword(byte[] salt, object password, bool useStrength = true);

		#endregion
	}
}
