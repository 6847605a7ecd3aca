using System.Linq;
using Solrovex.Kernel;
using NumericsInteger = System.Numerics.BigInteger;

namespace Solrovex.Crypto.Asymmetric.Math
{
    /// <summary>
    /// The non-negative integer of the RSA algorithms. Its bytes are unsigned and big-endian (most
    /// significant byte first), as the key parameters are stored; the arithmetic is done by
    /// <see cref="System.Numerics.BigInteger"/>. Only <see cref="SetBit"/> changes an instance.
    /// </summary>
    public class BigInteger
    {
        #region BigInteger

        /// <summary>
        /// Miller-Rabin rounds with random bases; a composite passes one round with a probability
        /// of at most 1/4.
        /// </summary>
        private const int PrimeTestRounds = 32;

        /// <summary>
        /// The odd primes below 256, which discard most composite candidates before the
        /// Miller-Rabin rounds.
        /// </summary>
        private static readonly int[] SmallPrimes = Enumerable.Range(3, 253).Where(n => Enumerable.Range(2, n - 2).All(d => n % d != 0)).ToArray();

        private NumericsInteger Value;

        #region MethodConstructor

        private BigInteger(NumericsInteger value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Reads unsigned big-endian bytes, the form that <see cref="GetBytes"/> returns.
        /// </summary>
        public BigInteger(byte[] buffer)
        {
            ValidationUtils.ArrayHasContent(buffer, nameof(buffer));

            // System.Numerics reads little-endian two's complement, so the bytes are reversed and
            // a last zero byte keeps the value positive.
            byte[] littleEndian = new byte[buffer.Length + 1];
            for (int i = 0; i < buffer.Length; i++)
                littleEndian[i] = buffer[buffer.Length - 1 - i];

            this.Value = new NumericsInteger(littleEndian);
        }

        #endregion

        /// <summary>
        /// The shortest unsigned big-endian bytes of the value; zero gives one zero byte.
        /// </summary>
        public byte[] GetBytes()
        {
            byte[] littleEndian = this.Value.ToByteArray();
            int size = littleEndian.Length;
            // A value whose top bit is set gets a sign byte of zero, which is dropped.
            if (size > 1 && littleEndian[size - 1] == 0)
                size--;

            byte[] buffer = new byte[size];
            for (int i = 0; i < size; i++)
                buffer[i] = littleEndian[size - 1 - i];

            return buffer;
        }

        /// <summary>
        /// The number of significant bits; for example 0x1FF has 9.
        /// </summary>
        public int GetBitCount()
        {
            byte[] buffer = GetBytes();
            int bits = (buffer.Length - 1) * 8;
            for (int top = buffer[0]; top > 0; top >>= 1)
                bits++;

            return bits;
        }

        public void SetBit(int bitIndex, bool value)
        {
            ValidationUtils.Integer(bitIndex, 0, int.MaxValue, nameof(bitIndex));
            NumericsInteger bit = NumericsInteger.One << bitIndex;
            this.Value = value ? this.Value | bit : this.Value & ~bit;
        }

        public BigInteger ModPow(BigInteger exponent, BigInteger modulus)
        {
            return new BigInteger(NumericsInteger.ModPow(this.Value, exponent.Value, modulus.Value));
        }

        /// <summary>
        /// The x in [0, modulus) with this * x = 1 (mod modulus), by the extended Euclidean
        /// algorithm; throws when this and modulus share a factor.
        /// </summary>
        public BigInteger ModInverse(BigInteger modulus)
        {
            // Each remainder r keeps a factor s with r = s * this (mod modulus).
            NumericsInteger r0 = modulus.Value, r1 = this.Value % modulus.Value;
            NumericsInteger s0 = NumericsInteger.Zero, s1 = NumericsInteger.One;
            while (!r1.IsZero)
            {
                NumericsInteger quotient = r0 / r1;
                (r0, r1) = (r1, r0 - quotient * r1);
                (s0, s1) = (s1, s0 - quotient * s1);
            }

            if (!r0.IsOne)
                throw new ValidationException("The number has no inverse, because it shares a factor with the modulus.");

            return new BigInteger(s0.Sign < 0 ? s0 + modulus.Value : s0);
        }

        public BigInteger Gcd(BigInteger other)
        {
            return new BigInteger(NumericsInteger.GreatestCommonDivisor(this.Value, other.Value));
        }

        /// <summary>
        /// A random number of at most the given bits, from <see cref="EntropyPool"/>.
        /// </summary>
        public static BigInteger GenerateRandom(int bits)
        {
            ValidationUtils.Integer(bits, 1, int.MaxValue, nameof(bits));

            byte[] buffer = EntropyPool.GetBytes((bits + 7) / 8, true);
            // The bits above the requested count are cleared in the most significant byte.
            buffer[0] &= (byte)(0xFF >> (buffer.Length * 8 - bits));

            return new BigInteger(buffer);
        }

        /// <summary>
        /// A probable prime of exactly the given bits. Its two top bits are set, so the product of
        /// two such primes has exactly twice as many bits. Each candidate is reported to the
        /// progress, which is also where an abort takes effect.
        /// </summary>
        public static BigInteger GeneratePrime(int bits, LongOperationProgress progress)
        {
            ValidationUtils.Integer(bits, 16, int.MaxValue, nameof(bits));

            for (int candidates = 1; ; candidates++)
            {
                progress?.Progress(progress.LastProgress, $"Searching for a prime number of {bits} bits ({candidates} candidates)...");

                BigInteger candidate = GenerateRandom(bits);
                candidate.SetBit(bits - 1, true);
                candidate.SetBit(bits - 2, true);
                candidate.SetBit(0, true);
                if (candidate.IsProbablePrime())
                    return candidate;
            }
        }

        /// <summary>
        /// Trial division by <see cref="SmallPrimes"/>, then Miller-Rabin rounds; for an odd
        /// number above 3.
        /// </summary>
        private bool IsProbablePrime()
        {
            foreach (int prime in SmallPrimes)
            {
                if ((this.Value % prime).IsZero)
                    return this.Value == prime;
            }

            // this - 1 = d * 2^s with d odd.
            NumericsInteger minusOne = this.Value - 1;
            NumericsInteger d = minusOne;
            int s = 0;
            for (; d.IsEven; s++)
                d >>= 1;

            // A base a in [2, this - 2] passes when a^d is 1, or when a^d squared fewer than s
            // times reaches -1.
            int bits = GetBitCount();
            for (int round = 0; round < PrimeTestRounds; round++)
            {
                NumericsInteger x = NumericsInteger.ModPow(GenerateRandom(bits).Value % (this.Value - 3) + 2, d, this.Value);
                for (int i = 0; i < s - 1 && !x.IsOne && x != minusOne; i++)
                {
                    x = x * x % this.Value;
                    // 1 reached without -1 before it is a nontrivial square root of 1.
                    if (x.IsOne)
                        return false;
                }

                if (x != minusOne && !x.IsOne)
                    return false;
            }

            return true;
        }

        #endregion

        #region Operators

        public static implicit operator BigInteger(long value)
        {
            return new BigInteger(new NumericsInteger(value));
        }

        public static BigInteger operator +(BigInteger a, BigInteger b) => new BigInteger(a.Value + b.Value);

        public static BigInteger operator -(BigInteger a, BigInteger b) => new BigInteger(a.Value - b.Value);

        public static BigInteger operator *(BigInteger a, BigInteger b) => new BigInteger(a.Value * b.Value);

        /// <summary>
        /// The remainder takes the sign of the dividend, so it is negative for a negative a.
        /// </summary>
        public static BigInteger operator %(BigInteger a, BigInteger b) => new BigInteger(a.Value % b.Value);

        public static bool operator <(BigInteger a, BigInteger b) => a.Value < b.Value;

        public static bool operator >(BigInteger a, BigInteger b) => a.Value > b.Value;

        public static bool operator <=(BigInteger a, BigInteger b) => a.Value <= b.Value;

        public static bool operator >=(BigInteger a, BigInteger b) => a.Value >= b.Value;

        /// <summary>
        /// Compares values; a null operand equals only null.
        /// </summary>
        public static bool operator ==(BigInteger a, BigInteger b) => a is null ? b is null : !(b is null) && a.Value == b.Value;

        public static bool operator !=(BigInteger a, BigInteger b) => !(a == b);

        public override bool Equals(object obj) => obj is BigInteger other && this == other;

        public override int GetHashCode() => this.Value.GetHashCode();

        #endregion
    }
}
