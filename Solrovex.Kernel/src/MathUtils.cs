using System;

namespace Solrovex.Kernel
{
    /// <summary>
    /// Math algorithms.
    /// </summary>
    public static class MathUtils
    {
        /// <summary>
        /// Assumes valueMin is not above valueMax; otherwise values below the minimum return
        /// valueMin and all others valueMax.
        /// </summary>
        public static int Limit(int value, int valueMin, int valueMax)
        {
            if (value < valueMin)
            {
                return valueMin;
            }

            if (value > valueMax)
            {
                return valueMax;
            }

            return value;
        }

        /// <summary>
        /// Example: RoundUp(7, 3) = 3.
        /// </summary>
        public static int RoundUp(int dividend, int divisor)
        {
            // Rounds the quotient away from zero whenever there is a remainder. Examples: 7 / 3
            // gives 3, -7 / 3 gives -3. A zero divisor throws.
            var quotient  = dividend / divisor; // Nearest integer towards zero.
            var remainder = dividend % divisor; // Sign of the remainder is the same as the sign of the dividend.

            if (remainder > 0)
            {
                return quotient + 1;
            }

            if (remainder < 0)
            {
                return quotient - 1;
            }

            return quotient;
        }

        /// <summary>
        /// Example: RoundUp(7, 3) = 3.
        /// </summary>
        public static long RoundUp(long dividend, long divisor)
        {
            // Same away-from-zero rounding as the int form. Example: 10 / 4 gives 3.
            var quotient  = dividend / divisor; // Nearest integer towards zero.
            var remainder = dividend % divisor; // Sign of the remainder is the same as the sign of the dividend.

            if (remainder > 0L)
            {
                return quotient + 1L;
            }

            if (remainder < 0L)
            {
                return quotient - 1L;
            }

            return quotient;
        }

        /// <summary>
        /// Example: AlignUp(7, 3) = 9.
        /// </summary>
        public static int AlignUp(int value, int alignment)
        {
            // Example: 7 aligned to 3 is 3 * 3 = 9; a negative value moves away from zero, so -7
            // gives -9.
            return alignment * RoundUp(value, alignment);
        }

        /// <summary>
        /// Example: AlignUp(7, 3) = 9.
        /// </summary>
        public static long AlignUp(long value, long alignment)
        {
            return alignment * RoundUp(value, alignment);
        }

        /// <summary>
        /// Example: AlignUp(7.1, 4) = 8.
        /// </summary>
        public static double AlignUp(double value, double alignment)
        {
            // Rounds up towards positive infinity. Example: 7.1 / 4 = 1.775, ceiling 2, times 4
            // gives 8.
            return alignment * Math.Ceiling(value / alignment);
        }

        /// <summary>
        /// Determines whether the given value is prime, in the range of small PRIMEs (i.e. 32-bit signed integers).
        /// </summary>
        public static bool CheckSmallPrime(int value)
        {
            // Only positive values are accepted; 1, 2 and 3 are reported as prime.
            ValidationUtils.Integer(value, 1, int.MaxValue, nameof(value));

            if (value <= 3)
            {
                return true;
            }

            // Even numbers are rejected; the caller is expected to pass odd integers only.
            if ((value & 1) == 0)
            {
                throw new ValidationException(
                    string.Format("An even number can never be prime: {0}.", value));
            }

            // Only odd divisors up to the square root are tried. Example: for 25 the limit is 5
            // and 5 divides it.
            for (int limit = (int)Math.Sqrt(value), i = 3; i <= limit; i += 2)
            {
                if (value % i == 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Generates a small PRIME (i.e. a 32-bit signed integer) starting from the given value.
        /// </summary>
        public static int GenerateSmallPrime(int startValue)
        {
            ValidationUtils.Integer(startValue, 1, int.MaxValue, nameof(startValue));

            // An even start is moved to the next odd value, so the search only visits odd numbers.
            if ((startValue & 1) == 0)
            {
                startValue++;
            }

            // The upper bound stays below int.MaxValue so adding 2 cannot overflow.
            for (var i = startValue; i <= 2147483644; i += 2)
            {
                if (CheckSmallPrime(i))
                {
                    return i;
                }
            }

            throw new ValidationException(
                string.Format("Failed to generate a small prime starting from {0}.", startValue));
        }
    }
}
