using System;
using System.Text;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Kernel
{
    /// <summary>Provides support for individual text encodings.</summary>
    public abstract class TextEncoding : IImmutableAlgorithm, IDocument, IPortableType
    {
        private Encoding _Ute;
        private Encoding _UteNoInvalidException;

        /// <summary>Default constructor.</summary>
        protected TextEncoding() 
        { }

        /// <summary>Encoding to use to convert between strings and byte arrays. This encoding throws exceptions when invalid values or data is encountered.</summary>
        public Encoding Ute
        {
            get { return _Ute; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, "Ute");
                _Ute = value;
            }
        } // Ute

        /// <summary>Encoding to use to convert between strings and byte arrays. This encoding avoids throwing exceptions when for invalid values or data is encountered.</summary>
        public Encoding UteNoInvalidException
        {
            get { return _UteNoInvalidException; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, "UteNoInvalidException");
                _UteNoInvalidException = value;
            }
        } // UteNoInvalidException

        #region Text Encoding Handling

        /// <summary>
        /// Verifies whether the indicated array buffer starts with the preamble of the given text encoding type.
        /// </summary>
        /// <param name="buffer">Array of octets.</param>
        /// <param name="lookTextEncoding">Test text encoding.</param>
        /// <param name="lastMatchPreambleSize">The preamble size of the last test based encoding found. This value is updated by this method.</param>
        /// <param name="preambleSize">The preamble size of a found match, if any.</param>
        /// <returns>True if the preamble of the text encoding is found at the beginning of the text; otherwise, False.</returns>
        private static bool VerifyTextEncoding(byte[] buffer, TextEncoding lookTextEncoding, ref int lastMatchPreambleSize, out int preambleSize)
        {
            ValidationUtils.ArrayHasContent(buffer, "buffer");
            ValidationUtils.ObjectHasContent(lookTextEncoding, "lookTextEncoding");

            preambleSize = 0;

            // Ute must already be set, otherwise GetPreamble is called on null.
            var preamble = lookTextEncoding.Ute.GetPreamble();
            var currentPreambleSize = preamble.Length;
            // Only a strictly longer preamble can replace an earlier match, so the longest
            // matching byte-order mark wins. An encoding with no preamble never matches.
            if (currentPreambleSize <= lastMatchPreambleSize)
                return false;

            if (buffer.Length < currentPreambleSize)
                return false;

            for (var index = 0; index < currentPreambleSize; index++)
            {
                if (preamble[index] != buffer[index])
                    return false;
            }

            preambleSize = currentPreambleSize;
            lastMatchPreambleSize = preambleSize;
            return true;
        } // VerifyTextEncoding()

        /// <summary>
        /// Determines which text encoding is being used in the indicated text buffer. This is determined
        /// by looking for the character-set preamble as the first characters of the buffer. The UTF-8
        /// text encoding is found if no other encoding can be verified. This function also returns the
        /// preamble size found.
        /// </summary>
        /// <param name="buffer">Array of octets.</param>
        /// <param name="preambleSize">The preamble size extracted from the text encodings.</param>
        /// <returns>The actual text encoding for the specified buffer and the size of the preamble; if no
        /// preamble was found, then 0 size indicated.</returns>
        public static TextEncoding ExtractTextEncoding(byte[] buffer, out int preambleSize)
        {
            // This check, and the one in VerifyTextEncoding, appears to reject an empty buffer,
            // which would make the length-zero branch below unreachable unless the check allows
            // empty arrays.
            ValidationUtils.ArrayHasContent(buffer, "buffer");

            var textEncoding = KernelUtils.GetDeepTextEncoding();
            preambleSize = 0;
            if (buffer.Length == 0)
                return textEncoding;

            var lastMatchPreambleSize = 0;
            // UTF-8 is tried first and sets the baseline length. Its 3-byte mark means only an
            // encoding with a longer preamble could match after it.
            if (VerifyTextEncoding(buffer, textEncoding, ref lastMatchPreambleSize, out preambleSize))
                return textEncoding;

            var textEncodingType = typeof(TextEncoding);
            // Every registered TextEncoding subtype is instantiated, including Utf8 again, on
            // every call.
            var allTextEncodings = RegistrableAlgorithms.FindAllGlobal(textEncodingType);
            foreach (Type allTextEncodingType in allTextEncodings)
            {
                var lookTextEncoding = (TextEncoding)RegistrableAlgorithms.InstantiateGlobal(
                    RegistrableAlgorithmUtils.GetAlgorithmName(allTextEncodingType), 
                    textEncodingType);

                if (VerifyTextEncoding(buffer, lookTextEncoding, ref lastMatchPreambleSize, out preambleSize))
                    return lookTextEncoding;
            } // for

            // When no preamble matches, the result falls back to UTF-8 and preambleSize stays 0.
            return textEncoding;
        } // ExtractTextEncoding()

        /// <summary>
        /// Converts the indicated byte-buffer to a string by first finding the text encoding (if not explicitly 
        /// specified). The UTF-8 text encoding is assumed if no other encoding is verified.  An exception
        /// is thrown if invalid or no data is found.
        /// </summary>
        /// <param name="buffer">Array of octets.</param>
        /// <param name="textEncoding">The text encoding of the specified buffer.</param>
        /// <returns>The decoded string.</returns>
        public static string ArrayToText(byte[] buffer, out TextEncoding textEncoding)
        {
            if (buffer == null)
            {
                textEncoding = null;
                return null;
            }

            if (buffer.Length == 0)
            {
                textEncoding = null;
                return "";
            }

            int preambleSize;
            textEncoding = ExtractTextEncoding(buffer, out preambleSize);

            // The strict encoder throws DecoderFallbackException on invalid bytes.
            var text = textEncoding.Ute.GetString(buffer, preambleSize, buffer.Length - preambleSize);
            return text;
        } // ArrayToText()

        /// <summary>
        /// Converts the indicated byte-buffer to a string by first finding the text encoding (if not explicitly 
        /// specified). An exception is thrown if invalid or no data is found.
        /// </summary>
        /// <param name="buffer">Array of octets.</param>
        /// <returns>The decoded string.</returns>
        public static string ArrayToText(byte[] buffer)
        {
            TextEncoding textEncoding;
            var text = ArrayToText(buffer, out textEncoding);
            return text;
        } // ArrayToText()

        /// <summary>
        /// Converts the indicated byte-buffer to a string by first finding the text encoding (if not explicitly 
        /// specified) and returning null if invalid or no data is found.
        /// </summary>
        /// <param name="buffer">Array of octets.</param>
        /// <param name="textEncoding">The text encoding of the specified buffer.</param>
        /// <returns>The decoded string.</returns>
        public static string TryArrayToText(byte[] buffer, out TextEncoding textEncoding)
        {
            if (buffer == null)
            {
                textEncoding = null;
                return null;
            }

            if (buffer.Length == 0)
            {
                textEncoding = null;
                return "";
            }

            int preambleSize;
            textEncoding = ExtractTextEncoding(buffer, out preambleSize);
            // The lenient encoder replaces invalid bytes instead of throwing, so this returns text
            // rather than null on malformed data.
            var text = textEncoding.UteNoInvalidException.GetString(buffer, preambleSize, buffer.Length - preambleSize);
            return text;
        } // TryArrayToText()

        /// <summary>
        /// Converts the indicated byte-buffer to a string by first finding the text encoding (if not explicitly 
        /// specified) and returning null if invalid or no data is found.
        /// </summary>
        /// <param name="buffer">Array of octets.</param>
        /// <returns>The decoded string.</returns>
        public static string TryArrayToText(byte[] buffer)
        {
            TextEncoding textEncoding;
            var text = TryArrayToText(buffer, out textEncoding);
            return text;
        } // TryArrayToText()

        /// <summary>
        /// Converts the indicated text to an array of bytes, optionally preceeded by the character set preamble.
        /// </summary>
        /// <param name="text">String to be converted.</param>
        /// <param name="addPreamble">Whether to add the preamble to the text.</param>
        /// <returns>Byte array based on the current text encoding.</returns>
        public byte[] TextToArray(string text, bool addPreamble)
        {
            if (text == null)
                return null;

            if (text == "")
                return new byte[0];

            if (addPreamble)
            {
                // Create the expanded array of octets that includes the byte order mark (BOM), also
                // known as the unicode preamble. This is always added as the first octets in the output.
                var preamble = this.Ute.GetPreamble();
                // The byte count is computed first so preamble and body go into one exactly sized
                // array.
                var lengthWithoutPreamble = this.Ute.GetByteCount(text);
                var buffer = new byte[preamble.Length + lengthWithoutPreamble];

                // Copy in the preamble first:
                System.Buffer.BlockCopy(preamble, 0, buffer, 0, preamble.Length);

                // Convert the string into bytes and append it on the result buffer:
                var lengthOfPreambleInGetBytes = this.Ute.GetBytes(text, 0, text.Length, buffer, preamble.Length);

                // Verify the converted length:
                if (lengthOfPreambleInGetBytes != lengthWithoutPreamble)
                    throw new ValidationException(string.Format("The text encoding has converted {0} bytes instead of the calculated {1} bytes.", lengthOfPreambleInGetBytes, lengthWithoutPreamble));

                return buffer;
            }
            else
            {
                // Perform normal conversion:
                var buffer = this.Ute.GetBytes(text);
                // Encoding.GetBytes(string) never emits the preamble, even when the encoding has
                // one.
                return buffer;
            } // if
        } // TextToArray()

        #endregion

    } // TextEncoding

} // Solrovex.Kernel
