/*
 * Bit helpers for 32- and 64-bit integers: finding the highest set bit, counting set bits, and
 * rotating a value left or right by a shift count.
 */
using System;

namespace Solrovex.Kernel
{
    public static class BitUtils
    {
        /// <summary>
        /// Scans from bit 31 downward and returns the first set index. Zero returns -1, and any
        /// negative value returns 31 because its sign bit is set. Example: 20 (binary 10100)
        /// returns 4.
        /// </summary>
        public static int HighestBit1(Int32 value)
        {
            if (value == 0)
            {
                return -1;
            }

            var size = 32;
            for (var bit = (size - 1); bit >= 0; bit--)
            {
                if ((value & (1 << bit)) != 0)
                {
                    return bit;
                }
            }

            throw new ValidationException("The value has no bit set to 1.");
        }

        public static int Bit1Count(Int32 value)
        {
            // Cast to unsigned so the right shift brings in zeros. For example, -1 counts 32.
            var bits = (UInt32)value;
            var count = 0;

            const Int32 size = 32;
            for (var i = 0; i < size; i++)
            {
                if ((bits & 0x1) == 0x1)
                {
                    count++;
                }
                bits >>= 1;
            }

            return count;
        }

        public static UInt32 RotateLeft(UInt32 value, Int32 shift)
        {
            // C# masks shift counts to the operand width, so with a shift of 0 the term value >>
            // 32 acts as value >> 0 and the result is value unchanged. The other rotations behave
            // the same way at 0.
            return (value << shift) | (value >> (32 - shift));
        }

        public static UInt64 RotateLeft(UInt64 value, Int32 shift)
        {
            return (value << shift) | (value >> (64 - shift));
        }

        public static UInt32 RotateRight(UInt32 value, Int32 shift)
        {
            return (value >> shift) | (value << (32 - shift));
        }

        public static UInt64 RotateRight(UInt64 value, Int32 shift)
        {
            return (value >> shift) | (value << (64 - shift));
        }
    }
}
