using System;
using System.IO;
using System.Linq;

namespace Solrovex.Kernel
{
    /// <summary>
    /// Represents a stream of nodes. Useful to read and write many nodes in a flat collection.
    /// </summary>
    public class BinaryNodeStream
    {
        /// <summary>
        /// Size prefixes are at most four bytes, the width of an Int32 from BitConverter.
        /// </summary>
        public const int ValueSizeBufferSizeMax = 4;

        private MemoryStream UnderlyingStream;

        private int _ValueSizeBufferSize;
        private TextEncoding _TextEncoding;

        public BinaryNodeStream(int valueSizeBufferSize, TextEncoding textEncoding)
        {
            // Zero or a negative width selects the four-byte maximum.
            this.ValueSizeBufferSize = valueSizeBufferSize > 0 ? valueSizeBufferSize : ValueSizeBufferSizeMax;
            this.TextEncoding = textEncoding;
            this.UnderlyingStream = new MemoryStream();
        }

        /// <summary>
        /// Writing mode with the default size prefix and the deep text encoding.
        /// </summary>
        public BinaryNodeStream() : this(0, KernelUtils.GetDeepTextEncoding())
        {
        }

        /// <summary>
        /// Reading mode: no text encoding is set, so writing strings or enums through this instance
        /// fails the encoding check.
        /// </summary>
        public BinaryNodeStream(int valueSizeBufferSize, byte[] buffer)
        {
            ValidationUtils.ArrayHasContent(buffer, "buffer");
            this.ValueSizeBufferSize = valueSizeBufferSize > 0 ? valueSizeBufferSize : ValueSizeBufferSizeMax;
            this.UnderlyingStream = new MemoryStream(buffer);
        }

        public int ValueSizeBufferSize
        {
            get => _ValueSizeBufferSize;
            protected set
            {
                // Only 1 to 4 bytes are allowed; a wider prefix would read past the four bytes
                // BitConverter gives for an Int32.
                ValidationUtils.Integer(value, 1, ValueSizeBufferSizeMax, "ValueSizeBufferSize");
                _ValueSizeBufferSize = value;
            }
        }

        /// <summary>
        ///     It is possible to specify a node value size max in excess of what is permitted by the value of <see cref="ValueSizeBufferSize"/>.
        ///     In this case, the value buffer size is simply clamped to the maximum permitted by the size of <see cref="ValueSizeBufferSize"/>.
        /// <para/>
        ///     NOTE Starting with <see cref="ValueSizeBufferSize"/>=4, "2 ^ (8 * 4)" equals to 4.294.967.296, which is larger than <see cref="Int32.MaxValue"/> 2.147.483.647 but less than <see cref="UInt32.MaxValue"/> 4.294.967.295.
        /// </summary>
        public int ValueSizeMax
        {
            get
            {
                if (this.ValueSizeBufferSize < ValueSizeBufferSizeMax)
                {
                    // With a two-byte prefix, 1 << 15 gives a limit of 32768 bytes per value.
                    return 1 << (this.ValueSizeBufferSize * 8 - 1); // Remove one bit for the signed part of the integer.
                }
                else
                {
                    return Int32.MaxValue;
                }
            }
        }

        public TextEncoding TextEncoding
        {
            get => _TextEncoding;
            protected set
            {
                _TextEncoding = value;
            }
        }

        public int Position => Convert.ToInt32(this.UnderlyingStream.Position);

        private byte[] ReadAttribute(int attributeSize)
        {
            // Bytes left between the current position and the end of the stream.
            int availableSize = Convert.ToInt32(UnderlyingStream.Length - UnderlyingStream.Position);

            // Asking for more bytes than remain fails before reading, so a truncated stream is
            // reported and not read short.
            ValidationUtils.Integer(attributeSize, 1, availableSize, "attributeSize");

            byte[] buffer = new byte[attributeSize];
            int attributeSizeActual = this.UnderlyingStream.Read(buffer, 0, attributeSize);

            if (attributeSizeActual != attributeSize)
            {
                throw new ValidationException(string.Format("Only {0} bytes were read instead of {1}.", attributeSizeActual, attributeSize));
            }

            return buffer;
        }

        /// <summary>
        /// Converts a list of scalars into a buffer.
        /// </summary>
        /// <param name="textEncoding"></param>
        /// <param name="datas"></param>
        /// <returns></returns>
        public static byte[] WriteValues(TextEncoding textEncoding, params object[] datas)
        {
            // Rejects a null or empty list; each item is also checked, since a null value cannot
            // be encoded.
            ValidationUtils.ArrayHasContent(datas, "datas");

            // Width zero selects four-byte size prefixes.
            BinaryNodeStream stream = new BinaryNodeStream(0, textEncoding);

            int datasLength = datas.Length;
            for (int i = 0; i < datasLength; i++)
            {
                object data = datas[i];
                ValidationUtils.ObjectHasContent(data, String.Format("datas[ {0} ]", i));

                stream.WriteValue(data);
            }

            byte[] buffer = stream.ToArray();
            return buffer;
        }
        /// <summary>
        ///     Groups many buffers into one buffer.
        /// </summary>
        public static byte[] WriteBinaryValues(params byte[][] buffers) => BinaryNodeStream.WriteValues(null, buffers);

        /// <summary>
        ///     Returns whether there are at least two more unread bytes in the underlying stream.
        ///     This ensures a node is not created with an empty content type, which would cause artifacts and serialization errors.
        ///     This also catches the end of the stream which can cause exceptions.
        /// </summary>
        /// <returns></returns>
        public bool HasNextNode()
        {
            // True only when at least two unread bytes remain; with one byte left it returns
            // false.
            return this.UnderlyingStream.Position < this.UnderlyingStream.Length - 1;
        }

        public void WriteValue(object buffer)
        {
            ValidationUtils.ObjectHasContent(buffer, "buffer");

            // The preamble is written with strings and enums, so the stored text carries its
            // encoding marker.
            byte[] bufferSerialized  = ScalarEncoder.ValueToBuffer(buffer, this.TextEncoding, true);
            int bufferSerializedSize = bufferSerialized.Length;

            // Empty values are written as a zero size with no payload; ReadValue decodes them from
            // an empty buffer.
            if (bufferSerializedSize <= 0)
            {
                byte[] bufferSerializedSizeTemp = BitConverter.GetBytes(0);
                this.UnderlyingStream.Write(bufferSerializedSizeTemp, 0, this.ValueSizeBufferSize);
            }
            else
            {
                // Checked before writing so a value too large for the prefix never leaves a
                // partial node behind.
                if (bufferSerializedSize > this.ValueSizeMax)
                {
                    throw new ValidationException(String.Format("The size {0} of the data exceeds the maximum size allowed {1}.", bufferSerializedSize, this.ValueSizeMax));
                }

                // BitConverter writes low byte first here, so keeping only the first
                // ValueSizeBufferSize bytes keeps the low-order part of the size.
                byte[] sizeBuffer = BitConverter.GetBytes(bufferSerializedSize);
                // NOTE: We use the first bytes to tell the size of the value buffer from the node header buffer.
                this.UnderlyingStream.Write(sizeBuffer, 0, this.ValueSizeBufferSize);
                this.UnderlyingStream.Write(bufferSerialized, 0, bufferSerializedSize);
            }
        }

        /// <summary>
        /// Peeks at the first size prefix without moving the stream, to tell whether the buffer
        /// looks like a node stream.
        /// </summary>
        public bool CanReadFirstNode(int nodeValueSizeMax)
        {
            // Valid only at the very start of a stream that is long enough to hold one prefix.
            if ((this.UnderlyingStream.Position != 0) || (this.UnderlyingStream.Length < this.ValueSizeBufferSize))
            {
                throw new ValidationException("Failed to check if the first node can be read because the current position in the underlying stream is not 0, or the stream is too short.");
            }

            byte[] attribute = new byte[this.ValueSizeBufferSize];
            long position = this.UnderlyingStream.Position;

            int bytesRead = this.UnderlyingStream.Read(attribute, 0, (int) this.ValueSizeBufferSize);

            this.UnderlyingStream.Position = position; // Rewind to be able to read the values in NextNode().

            if (bytesRead != this.ValueSizeBufferSize)
            {
                return false; // Most of the time we read a NULL buffer here, bail out quickly.
            }

            // The peeked prefix turned back into the value size.
            int valueSize = ConvertUtils.ByteToInt(attribute, 0, attribute.Length);

            // Bytes remaining after the prefix; the position was rewound, so this is length minus
            // prefix width.
            int valueSizeMaxActual = (int)(this.UnderlyingStream.Length - this.UnderlyingStream.Position) - this.ValueSizeBufferSize;

            // Truncate the value size when specified.
            if (nodeValueSizeMax > 0)
            {
                valueSizeMaxActual = Math.Min(valueSizeMaxActual, nodeValueSizeMax);
            }

            // A negative or oversized length means the buffer is not in this format.
            return (valueSize >= 0 && !(valueSize > valueSizeMaxActual));
        }

        /// <summary>
        /// Extracts one scalar object from the stream of bytes, starting where the current position is. The value is converted in its original type. The stream position is moved to the buffer after the read buffer.
        /// </summary>
        /// <returns></returns>
        public object ReadValue(Type contentType, Type declaredType, object enumFallbackValue)
        {
            // Reads the size prefix first; the payload is read only after its length is known.
            byte[] valueSizeBuffer = ReadAttribute(this.ValueSizeBufferSize);
            int contentSize = ConvertUtils.ByteToInt(valueSizeBuffer, 0, valueSizeBuffer.Length);

            int availableSize = Convert.ToInt32(UnderlyingStream.Length - UnderlyingStream.Position);
            // A size larger than what remains fails here instead of reading past the end.
            ValidationUtils.Integer(contentSize, 0, availableSize, "valueBufferSize");

            if (contentSize <= 0)
            {
                // A zero-length value is decoded from an empty array, so the decoder, not the
                // stream, decides what an empty value means.
                return ScalarEncoder.ValueFromBuffer(new byte[0], contentType, declaredType, enumFallbackValue);
            }
            else
            {
                return ScalarEncoder.ValueFromBuffer(ReadAttribute(contentSize), contentType, declaredType, enumFallbackValue);
            }
        }

        /// <summary>
        /// Extracts one scalar object from the stream of bytes, starting where the current position is. The value is converted in its original type. The stream position is moved to the buffer after the read buffer.
        /// </summary>
        /// <returns></returns>
        public object ReadValue(Type contentType)
        {
            return ReadValue(contentType, contentType, null);
        }

        /// <summary>
        /// Extracts one scalar object from the stream of bytes, starting where the current position is. The value is converted into a <see cref="byte"/> buffer. The stream position is moved to the buffer after the read buffer.
        /// </summary>
        /// <returns></returns>
        public byte[] ReadBuffer()
        {
            // The cast holds because content type and declared type are both byte arrays, so the
            // buffer comes back unchanged.
            return (byte[])ReadValue(typeof(byte[]), typeof(byte[]), null);
        }

        /// <summary>
        /// Extracts all the bytes from the underlying stream.
        /// </summary>
        /// <returns></returns>
        public byte[] ToArray()
        {
            return UnderlyingStream.ToArray();
        }
    }
}
