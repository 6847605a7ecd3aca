/*
 * Byte-array helpers: null-aware content comparison, an in-place counter increment, repeat-fill
 * and cyclic XOR, reversal, zero padding, bit counting and 32- or 16-bit checksums. Methods that
 * produce a result allocate a new array, except that Increment changes the caller's buffer and the
 * padding methods return the input when no padding is needed. Equals and Compare treat two nulls
 * as equal and order null first. Most other methods check their arguments through ValidationUtils
 * before doing any work.
 */
using System;
using System.Collections;

namespace Solrovex.Kernel
{
    public static class BufferUtils
    {
        public static bool HasContent(this Byte[] buffer)
        {
            return buffer != null && buffer.Length > 0;
        }

        public static bool NoContent(this Byte[] buffer)
        {
            return buffer == null || buffer.Length == 0;
        }

        public static Byte[] GetInitialized(Int32 size, Byte value)
        {
            var buffer = new Byte[size];
            for (var i = 0; i < size; i++)
            {
                buffer[i] = value;
            }

            return buffer;
        }

        /// <summary>
        /// Two nulls are equal and one null never equals a non-null. Arrays of different length are
        /// unequal before any byte is read.
        /// </summary>
        public static bool Equals(byte[] buffer1, Byte[] buffer2)
        {
            if (buffer1 == null && buffer2 == null)
            {
                return true;
            }

            if (buffer1 == null && buffer2 != null)
            {
                return false;
            }
            if (buffer1 != null && buffer2 == null)
            {
                return false;
            }

            if (buffer1.Length != buffer2.Length)
            {
                return false;
            }

            for (var i = 0; i < buffer1.Length; i++)
            {
                if (buffer1[i] != buffer2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compares size bytes starting at pos1 and pos2. A range that runs past either array's end
        /// gives false rather than an exception; for example, 2 bytes at pos1 3 of a 4-byte array
        /// returns false.
        /// </summary>
        public static bool Equals(byte[] buffer1, Int32 pos1, byte[] buffer2, Int32 pos2, Int32 size)
        {
            if (buffer1 == null && buffer2 == null)
            {
                return true;
            }

            if (buffer1 == null && buffer2 != null)
            {
                return false;
            }
            if (buffer1 != null && buffer2 == null)
            {
                return false;
            }

            if ((pos1 + size) > buffer1.Length)
            {
                return false;
            }
            if ((pos2 + size) > buffer2.Length)
            {
                return false;
            }

            for (var i = 0; i < size; i++)
            {
                if (buffer1[i + pos1] != buffer2[i + pos2])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Orders arrays lexicographically and returns the first nonzero byte difference, so only
        /// the sign carries meaning. Example: {1,5} against {1,2} returns 3. {1} against {1,2}
        /// shares its whole prefix and returns the length difference, -1.
        /// </summary>
        public static int Compare(byte[] buffer1, byte[] buffer2)
        {
            if (buffer1 == null && buffer2 == null)
            {
                return 0;
            }

            if (buffer1 == null && buffer2 != null)
            {
                return -1;
            }
            if (buffer1 != null && buffer2 == null)
            {
                return 1;
            }

            var size = Math.Min(buffer1.Length, buffer2.Length);
            for (var i = 0; i < size; i++)
            {
                var diff = buffer1[i] - buffer2[i];
                if (diff != 0)
                {
                    return diff;
                }
            }

            return (buffer1.Length - buffer2.Length);
        }

        /// <summary>
        /// Treats the range as a little-endian counter: the byte at offset is the lowest digit, and
        /// a byte at 255 becomes 0 and carries into the next. Example: {255, 0} becomes {0, 1}. A
        /// carry out of the last byte throws ValidationException, unless allowOverflow is set, in
        /// which case the carry restarts at offset.
        /// </summary>
        public static void Increment(Byte[] buffer, Int32 offset, Int32 size, Boolean allowOverflow = false)
        {
            ValidationUtils.ObjectHasContent(buffer, nameof(buffer));
            // offset must lie inside the buffer, and size must be at least 1 and must not run past
            // the end.
            ValidationUtils.Integer(offset, 0, (buffer.Length - 1), nameof(offset));
            ValidationUtils.Integer(size, 1, (buffer.Length - offset), nameof(size));

            var i = offset;
            while (i < (offset + size))
            {
                if (buffer[i] < Byte.MaxValue)
                {
                    buffer[i] += 1;
                    break;
                }

                buffer[i] = 0;
                if (i < (offset + size - 1))
                {
                    i++;
                }
                else if (allowOverflow)
                {
                    i = offset;
                }
                else
                {
                    throw new ValidationException($"Buffer incrementation has overflown.");
                }
            }
        }

        public static void Increment(Byte[] buffer, Boolean allowOverflow)
        {
            ValidationUtils.ObjectHasContent(buffer, nameof(buffer));

            Increment(buffer, 0, buffer.Length, allowOverflow);
        }

        public static UInt64 FragmentModulo(Byte[] buffer, UInt64 modulo)
        {
            ValidationUtils.ObjectHasContent(buffer, nameof(buffer));

            // BitConverter.ToUInt64 reads the first eight bytes in the machine's byte order. The
            // buffer therefore needs at least eight bytes, and any later bytes are ignored. A
            // modulo of zero throws DivideByZeroException.
            var value = BitConverter.ToUInt64(buffer, 0);
            var valueModulo = (value % modulo);

            return valueModulo;
        }

        /// <summary>
        /// Fills dest by repeating source from its start. Example: source {1,2,3} into an 8-byte
        /// dest gives fullCount 2 and remainingCount 2, so dest holds 1,2,3,1,2,3,1,2. When source
        /// is at least as long as dest, only its first dest.Length bytes are copied.
        /// </summary>
        public static void ContiguousCopy(Byte[] source, Byte[] dest)
        {
            ValidationUtils.ObjectHasContent(source, nameof(source));
            ValidationUtils.ObjectHasContent(dest, nameof(dest));

            var size = source.Length;
            var length = dest.Length;
            if (size >= length)
            {
                Buffer.BlockCopy(source, 0, dest, 0, length);
                return;
            }

            var fullCount = (length / size);
            var remainingCount = (length - size * fullCount);

            var destPos = 0;
            for (var i = 0; i < fullCount; i++)
            {
                Buffer.BlockCopy(source, 0, dest, destPos, size);
                destPos += size;
            }

            Buffer.BlockCopy(source, 0, dest, destPos, remainingCount);
        }

        public static Byte[] Xor(Byte[] buffer1, Byte[] buffer2)
        {
            ValidationUtils.ObjectHasContent(buffer1, nameof(buffer1));
            ValidationUtils.ObjectHasContent(buffer2, nameof(buffer2));

            if (buffer1.Length != buffer2.Length)
            {
                throw new ValidationException($"The size of the two arrays to XOR is different: {buffer1.Length} and {buffer2.Length}.");
            }

            var size = buffer1.Length;
            var buffer = new byte[size];
            for (var i = 0; i < size; i++)
            {
                buffer[i] = (Byte)(buffer1[i] ^ buffer2[i]);
            }

            return buffer;
        }

        /// <summary>
        /// XORs the buffers byte by byte, and each index wraps to 0 at the end of its own array. It
        /// produces size bytes, or the longer length when size is 0 or less. Example: lengths 2 and
        /// 3 give b1[0]^b2[0], b1[1]^b2[1], b1[0]^b2[2].
        /// </summary>
        public static Byte[] ContiguousXor(Byte[] buffer1, Byte[] buffer2, Int32 size = 0)
        {
            ValidationUtils.ObjectHasContent(buffer1, nameof(buffer1));
            ValidationUtils.ObjectHasContent(buffer2, nameof(buffer2));

            var size1 = buffer1.Length;
            var size2 = buffer2.Length;
            var max = (size > 0) ? size : Math.Max(size1, size2);

            var buffer = new byte[max];
            var index1 = 0;
            var index2 = 0;
            for (var i = 0; i < max; i++)
            {
                buffer[i] = (Byte)(buffer1[index1] ^ buffer2[index2]);
                if (++index1 >= size1)
                {
                    index1 = 0;
                }
                if (++index2 >= size2)
                {
                    index2 = 0;
                }
            }

            return buffer;
        }

        /// <summary>
        /// Runs two passes of a running sum over a copy of the input. Each pass first adds the last
        /// byte into the first, so later bytes feed back into earlier ones. Example: {1,2,3}
        /// becomes {4,6,9} after one pass and {13,19,28} after two. Sums wrap modulo 256 inside
        /// unchecked.
        /// </summary>
        public static Byte[] ChainAdd(Byte[] buffer)
        {
            ValidationUtils.ObjectHasContent(buffer, nameof(buffer));

            var size = buffer.Length;
            var result = new byte[size];
            Buffer.BlockCopy(buffer, 0, result, 0, size);

            unchecked
            {
                for (var step = 0; step < 2; step++)
                {
                    result[0] += result[size - 1];
                    for (var i = 1; i < size; i++)
                    {
                        result[i] += result[i - 1];
                    }
                }
            }

            return result;
        }

        public static Byte[] Flip(Byte[] buffer)
        {
            ValidationUtils.ArrayHasContent(buffer, nameof(buffer));

            var size = buffer.Length;
            var flipped = new Byte[size];
            for (var i = 0; i < size; i++)
            {
                flipped[size - i - 1] = buffer[i];
            }

            return flipped;
        }

        public static Byte[] PadBeginningWithZeros(Byte[] buffer, Int32 padToSize)
        {
            ValidationUtils.ArrayHasContent(buffer, nameof(buffer));

            var size = buffer.Length;
            // A padToSize below the current length fails validation. An equal length returns the
            // caller's array itself, not a copy. Otherwise the bytes are right-aligned in a new
            // array; for example, {7,8} padded to 4 gives {0,0,7,8}.
            ValidationUtils.Integer(padToSize, size, Int32.MaxValue, nameof(padToSize));

            if (padToSize <= size)
            {
                return buffer;
            }

            var padded = new Byte[padToSize];
            Buffer.BlockCopy(buffer, 0, padded, padToSize - size, size);
            return padded;
        }

        public static Byte[] PadEndWithZeros(Byte[] buffer, Int32 padToSize)
        {
            ValidationUtils.ArrayHasContent(buffer, nameof(buffer));

            var size = buffer.Length;
            // Same rules as PadBeginningWithZeros, but the bytes are left-aligned, so {7,8} padded
            // to 4 gives {7,8,0,0}.
            ValidationUtils.Integer(padToSize, size, Int32.MaxValue, nameof(padToSize));

            if (padToSize <= size)
            {
                return buffer;
            }

            var padded = new Byte[padToSize];
            Buffer.BlockCopy(buffer, 0, padded, 0, size);
            return padded;
        }

        /// <summary>
        /// Linear search by content using the byte-array Equals above. Each item is cast to byte[],
        /// so an item of any other type throws InvalidCastException.
        /// </summary>
        public static bool Find(ArrayList arrayList, byte[] buffer)
        {
            ValidationUtils.ObjectHasContent(arrayList, nameof(arrayList));
            ValidationUtils.ObjectHasContent(buffer, nameof(buffer));

            foreach (var item in arrayList)
            {
                if (Equals((byte[])item, buffer))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts zero bits starting at the least significant bit of byte 0. It moves to the next
        /// byte only when a whole byte is zero and stops at the first set bit. Example: {0x00,
        /// 0x04} gives 8 + 2 = 10, and an all-zero buffer of n bytes gives 8n.
        /// </summary>
        public static Int32 CountLs0Bits(Byte[] buffer)
        {
            ValidationUtils.ObjectHasContent(buffer, nameof(buffer));

            var count = 0;
            var size = buffer.Length;
            for (var index = 0; index < size; index++)
            {
                var tempByte = buffer[index];
                if (tempByte == Byte.MinValue)
                {
                    count += 8;
                }
                else
                {
                    for (int bit = 0; (bit < 8); bit++)
                    {
                        if ((tempByte & (1 << bit)) == 0)
                        {
                            count++;
                        }
                        else
                        {
                            return count;
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Hashes the first size bytes, or the whole buffer when size is 0 or less. Each byte is
        /// XORed into the state, which is then multiplied by a constant; five shift-and-mix steps
        /// then spread the bits before the unsigned result is cast to Int32. unchecked lets the
        /// multiplications wrap.
        /// </summary>
        public static Int32 ComputeChecksum32(Byte[] buffer, Int32 size = 0)
        {
            ValidationUtils.ObjectHasContent(buffer, nameof(buffer));

            var count = (size > 0) ? size : buffer.Length;

            unchecked
            {
                var checksum = (UInt32)2166136261;
                for (var i = 0; i < count; i++)
                {
                    checksum = (checksum ^ buffer[i]) * 16777619;
                }
                checksum += checksum << 13;
                checksum ^= checksum >> 7;
                checksum += checksum << 3;
                checksum ^= checksum >> 17;
                checksum += checksum << 5;
                return (Int32)checksum;
            }
        }

        /// <summary>
        /// Uses the same steps as ComputeChecksum32, except that each step XORs a whole 32-bit word
        /// into the state rather than one byte.
        /// </summary>
        public static Int32 ComputeBlockChecksum32(UInt32[] buffer, Int32 size = 0)
        {
            ValidationUtils.ObjectHasContent(buffer, nameof(buffer));

            var count = (size > 0) ? size : buffer.Length;

            unchecked
            {
                var checksum = (UInt32)2166136261;
                for (var i = 0; i < count; i++)
                {
                    checksum = (checksum ^ buffer[i]) * 16777619;
                }
                checksum += checksum << 13;
                checksum ^= checksum >> 7;
                checksum += checksum << 3;
                checksum ^= checksum >> 17;
                checksum += checksum << 5;
                return (Int32)checksum;
            }
        }

        public static UInt16 ComputeChecksum16(Byte[] buffer, Int32 size = 0)
        {
            var checksum32 = ComputeChecksum32(buffer, size);
            // Folds the 32-bit checksum into 16 bits by XORing its low and high halves. The
            // sign-extending shift does not matter, because the cast keeps only the low 16 bits.
            return unchecked((UInt16)((checksum32 & 0xffff) ^ (checksum32 >> 16)));
        }
    }
}
