/*
 * Derives a blended password from a salt and a password. A MAC of the two is always computed. When
 * strength is in use, that MAC becomes the salt for an optional memory-heavy pass, followed by a
 * chain of MAC rounds whose count grows exponentially with strength. Buffer size and cycle count
 * are serialized with the inherited settings.
 */
using System;
using System.Reflection;

using Solrovex.Crypto.Mac;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
	public class Hpb: PasswordBlenderAlg
	{
		/// <summary>
		/// The 32-bit FNV prime and offset basis, used here only as multipliers in the memory
		/// mixing step.
		/// </summary>
		private const uint FnvPrime = 16777619u;
		private const uint FnvOffsetBasis = 2166136261u;

		#region Fields

		private int _MemoryEffortBufferSize;
		private int _MemoryEffortCycles;

		#endregion

		#region Construction

		protected Hpb()
		{
		}

		public Hpb(TextEncoding textEncoding, MacAlg macAlg, int strength, int memoryEffortBufferSize, int memoryEffortCycles)
			: base(textEncoding, macAlg, strength)
		{
			MemoryEffortBufferSize = memoryEffortBufferSize;
			MemoryEffortCycles = memoryEffortCycles;
		}

		#endregion

		#region Properties

		[Serialize]
		public int MemoryEffortBufferSize
		{
			get { return _MemoryEffortBufferSize; }
			protected set { _MemoryEffortBufferSize = value; }
		}

		[Serialize]
		public int MemoryEffortCycles
		{
			get { return _MemoryEffortCycles; }
			protected set
			{
				ValidationUtils.Integer(value, 1, int.MaxValue, nameof(MemoryEffortCycles));

				_MemoryEffortCycles = value;
			}
		}

		#endregion

		#region Methods

		protected override long GetRealStrength(int strength)
		{
			ValidateStrength(strength);

			// Zero or negative disables the extra work; otherwise rounds double per step, so
			// strength 10 gives 1024 rounds and 20 gives 1048576.
			return strength > 0 ? 1 << strength : 0;
		}

		private byte[] ExpendMemoryEffort(byte[] salt, byte[] password)
		{
			ValidationUtils.ObjectHasContent(salt, nameof(salt));
			ValidationUtils.ObjectHasContent(password, nameof(password));
			ValidationUtils.Integer(MemoryEffortBufferSize, 1, int.MaxValue, nameof(MemoryEffortBufferSize));

			int passwordLength = password.Length;
			byte[] seed = MacAlg.Compute(password, null, true, salt);
			byte[] buffer = new byte[MemoryEffortBufferSize];

			BufferUtils.ContiguousCopy(seed, buffer);

			// The starting state comes from the first four seed bytes, so the MAC output must be
			// at least four bytes long.
			uint state = BitConverter.ToUInt32(seed, 0);

			for (int cycle = 0; cycle < MemoryEffortCycles; cycle++)
			{
				for (int index = 0; index < MemoryEffortBufferSize; index++)
				{
					unchecked
					{
						uint current = buffer[index];
						// Each step reads two bytes at positions chosen by the running state, so
						// the memory access pattern depends on the data; the long cast keeps the
						// modulo result non-negative.
						uint left = buffer[(long)state % MemoryEffortBufferSize] * FnvPrime;
						uint right = buffer[(long)left % MemoryEffortBufferSize] * FnvPrime;
						byte passwordByte = password[index % passwordLength];

						state = (state + left) * FnvPrime + (current + right + passwordByte) * FnvOffsetBasis;
						buffer[index] = (byte)state;
					}
				}
			}

			return MacAlg.Compute(password, null, true, salt, buffer);
		}

		private byte[] ExpendProcessingEffort(byte[] salt, byte[] password, long strength)
		{
			ValidationUtils.ObjectHasContent(salt, nameof(salt));
			ValidationUtils.ObjectHasContent(password, nameof(password));
			ValidationUtils.Integer(strength, 1L, int.MaxValue, nameof(strength));

			byte[] round = salt;
			byte[] result = salt;

			for (long index = 0; index < strength; index++)
			{
				// Each round re-MACs the previous round with a counter that counts down from
				// strength to 1; the salt XORed with every round is returned.
				round = MacAlg.Compute(password, null, true, round, strength - index);
				result = BufferUtils.Xor(result, round);
			}

			return result;
		}

		public override byte[] GenerateBlendedPassword(byte[] salt, object password, bool useStrength)
		{
			ValidationUtils.ObjectHasContent(salt, nameof(salt));
			ValidationUtils.Password(password, nameof(password));

			long realStrength = useStrength ? GetRealStrength(Strength) : 0;
			LogManager lm = realStrength > 0 ? LogManager.DebugStartMethod(MethodBase.GetCurrentMethod()) : null;

			byte[] passwordBytes = password is string ? TextEncoding.TextToArray((string)password, false) : (byte[])password;
			byte[] result = MacAlg.Compute(passwordBytes, null, true, salt);

			if (realStrength > 0)
			{
				// A buffer size of zero or less skips the memory pass, and the first MAC goes
				// straight into the processing rounds.
				byte[] memoryResult = MemoryEffortBufferSize > 0 ? ExpendMemoryEffort(result, passwordBytes) : result;

				result = ExpendProcessingEffort(memoryResult, passwordBytes, realStrength);
			}

			LogManager.DebugEndMethod(lm);

			return result;
		}

		#endregion
	}
}
