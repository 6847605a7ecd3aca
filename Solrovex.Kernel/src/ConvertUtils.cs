/*
 * Converts between byte arrays and arrays of 32- or 64-bit unsigned integers in a chosen byte
 * order, and also assembles a little-endian int from bytes. Each method first checks the array,
 * the start offset and the count against the array length through ValidationUtils, then walks the
 * slice with a running index. In the byte-to-integer direction, size is counted in bytes and must
 * be a multiple of the word width. In the integer-to-byte direction, size is counted in words and
 * the result has size times the word width bytes.
 */
using System;

namespace Solrovex.Kernel
{
    public static class ConvertUtils
    {
        /// <summary>
        /// Assembles the bytes little-endian, so the byte at offset becomes the lowest eight bits.
        /// For bytes 0x34, 0x12 with size 2 the result is 0x1234, and size 0 returns 0.
        /// </summary>
        public static int ByteToInt(byte[] buffer, int offset, int size)
        {
            ValidationUtils.ArrayHasContent(buffer, "buffer");
            ValidationUtils.Integer(offset, 0, buffer.Length - 1, "offset");
            ValidationUtils.Integer(size, 0, buffer.Length - offset, "size");

            int result = 0;
            int exponent = 0;
            for (int iByte = offset; iByte < offset + size; iByte++)
            {
                result |= buffer[iByte] << exponent;
                exponent += 8;
            }
            return result;
        }

        public static uint[] ByteToUInt(byte[] array, int offset, int size, bool littleEndian)
        {
            ValidationUtils.ArrayHasContent(array, "array");
            ValidationUtils.Integer(offset, 0, array.Length - 1, "offset");
            ValidationUtils.Integer(size, 0, array.Length - offset, "size");
            // Partial trailing words are refused rather than padded; 6 bytes would throw here.
            if (size % 4 != 0)
            {
                throw new ValidationException(String.Format("The number of bytes ({0}) to convert must be a multiple of 4.", size));
            }

            uint[] result = new uint[size / 4];

            if (littleEndian)
            {
                // iArray advances four times per word, and C# evaluates the operands left to
                // right, so the four indexes are read in order. Bytes 0x78, 0x56, 0x34, 0x12 give
                // 0x12345678.
                for (int iResultArray = 0, iArray = offset; iResultArray < result.Length; iResultArray++)
                {
                    result[iResultArray] = ((uint)array[iArray++] & 0xFF) |
                                            (((uint)array[iArray++] & 0xFF) << 8) |
                                            (((uint)array[iArray++] & 0xFF) << 16) |
                                            (((uint)array[iArray++] & 0xFF) << 24);
                }
            }
            else
            {
                // Big-endian: the first byte of each group lands in the top eight bits, so bytes
                // 0x12, 0x34, 0x56, 0x78 give 0x12345678.
                for (int iResultArray = 0, iArray = offset; iResultArray < result.Length; iResultArray++)
                {
                    result[iResultArray] = (((uint)array[iArray++] & 0xFF) << 24) |
                                            (((uint)array[iArray++] & 0xFF) << 16) |
                                            (((uint)array[iArray++] & 0xFF) << 8) |
                                            ((uint)array[iArray++] & 0xFF);
                }
            }
            return result;
        }

        /// <summary>
        /// Size is a count of uints starting at offset, so the output has size * 4 bytes, and the
        /// result index is rebased to start at 0.
        /// </summary>
        public static byte[] UIntToByte(uint[] array, int offset, int size, bool littleEndian)
        {
            ValidationUtils.ArrayHasContent(array, "array");
            ValidationUtils.Integer(offset, 0, array.Length - 1, "offset");
            ValidationUtils.Integer(size, 0, array.Length - offset, "size");

            byte[] result = new byte[size * 4];

            if (littleEndian)
            {
                for (int iArray = offset; iArray < offset + size; iArray++)
                {
                    for (int iByte = 0; iByte < 4; iByte++)
                    {
                        // Shifting by 0, 8, 16 and 24 and casting to byte keeps one byte each,
                        // lowest first, so 0x12345678 becomes 78 56 34 12.
                        result[(iArray - offset) * 4 + iByte] = (byte)(array[iArray] >> iByte * 8);
                    }
                }
            }
            else
            {
                for (int iArray = offset; iArray < offset + size; iArray++)
                {
                    for (int iByte = 0; iByte < 4; iByte++)
                    {
                        // The same bytes go into the slots in reverse order (3 - iByte), so
                        // 0x12345678 becomes 12 34 56 78.
                        result[(iArray - offset) * 4 + (3 - iByte)] = (byte)(array[iArray] >> iByte * 8);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 64-bit counterpart of ByteToUInt: size is in bytes and must be a multiple of 8, and each
        /// group of eight bytes forms one ulong.
        /// </summary>
        public static ulong[] ByteToUInt64(byte[] array, int offset, int size, bool littleEndian)
        {
            ValidationUtils.ArrayHasContent(array, "array");
            ValidationUtils.Integer(offset, 0, array.Length - 1, "offset");
            ValidationUtils.Integer(size, 0, array.Length - offset, "size");
            if (size % 8 != 0)
            {
                throw new ValidationException(String.Format("The number of bytes ({0}) to convert must be a multiple of 8.", size));
            }

            ulong[] result = new ulong[size / 8];

            if (littleEndian)
            {
                // Casting to ulong before shifting lets shifts of 32 to 56 bits keep their bits; a
                // uint shift count is masked to five bits, so a shift of 32 would not move
                // anything.
                for (int iResultArray = 0, iArray = offset; iResultArray < result.Length; iResultArray++)
                {
                    result[iResultArray] = ((ulong)array[iArray++] & 0xFF) |
                                            (((ulong)array[iArray++] & 0xFF) << 8) |
                                            (((ulong)array[iArray++] & 0xFF) << 16) |
                                            (((ulong)array[iArray++] & 0xFF) << 24) |
                                            (((ulong)array[iArray++] & 0xFF) << 32) |
                                            (((ulong)array[iArray++] & 0xFF) << 40) |
                                            (((ulong)array[iArray++] & 0xFF) << 48) |
                                            (((ulong)array[iArray++] & 0xFF) << 56);
                }
            }
            else
            {
                for (int iResultArray = 0, iArray = offset; iResultArray < result.Length; iResultArray++)
                {
                    result[iResultArray] = (((ulong)array[iArray++] & 0xFF) << 56) |
                                            (((ulong)array[iArray++] & 0xFF) << 48) |
                                            (((ulong)array[iArray++] & 0xFF) << 40) |
                                            (((ulong)array[iArray++] & 0xFF) << 32) |
                                            (((ulong)array[iArray++] & 0xFF) << 24) |
                                            (((ulong)array[iArray++] & 0xFF) << 16) |
                                            (((ulong)array[iArray++] & 0xFF) << 8) |
                                            ((ulong)array[iArray++] & 0xFF);
                }
            }
            return result;
        }

        /// <summary>
        /// Size counts ulongs, giving size * 8 bytes; iByte * 8 runs from 0 to 56, and for
        /// big-endian the reversed slot (7 - iByte) puts the most significant byte first.
        /// </summary>
        public static byte[] UInt64ToByte(ulong[] array, int offset, int size, bool littleEndian)
        {
            ValidationUtils.ArrayHasContent(array, "array");
            ValidationUtils.Integer(offset, 0, array.Length - 1, "offset");
            ValidationUtils.Integer(size, 0, array.Length - offset, "size");

            byte[] result = new byte[size * 8];

            if (littleEndian)
            {
                for (int iArray = offset; iArray < offset + size; iArray++)
                {
                    for (int iByte = 0; iByte < 8; iByte++)
                    {
                        result[(iArray - offset) * 8 + iByte] = (byte)(array[iArray] >> iByte * 8);
                    }
                }
            }
            else
            {
                for (int iArray = offset; iArray < offset + size; iArray++)
                {
                    for (int iByte = 0; iByte < 8; iByte++)
                    {
                        result[(iArray - offset) * 8 + (7 - iByte)] = (byte)(array[iArray] >> iByte * 8);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Single-value form: wraps the value in a one-element array, so the result is always eight
        /// bytes.
        /// </summary>
        public static byte[] UInt64ToByte(ulong data, bool littleEndian)
        {
            return UInt64ToByte(new ulong[] { data }, 0, 1, littleEndian);
        }
    }
}
