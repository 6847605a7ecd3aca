using System;
using Solrovex.Crypto.Symmetric;
using Solrovex.Kernel;
using Solrovex.Serialization;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
    /// <summary>A frame carrying the body size at its beginning.
    /// The same framer is used to wrap outgoing messages and unwrap incoming messages.</summary>
    public class Cofa
      : ICommunicationFrameAlg, IDocument
    {
        #region Construction

        /// <summary>Constructs a framing algorithm instance.</summary>
        public Cofa()
          : base()
        {
            return;
        }

        #endregion


        #region Methods

        /// <summary>Gets the header size.</summary>
        public int HeaderSize
          => sizeof(int); // body size

        /// <summary>Sets up the header.</summary>
        /// <param name="body">The body.</param>
        /// <returns>The header</returns>
        public byte[] SetupHeader(byte[] body)
        {
            // Both an empty and a null body are rejected, so a header never announces a
            // zero-length body.
            ValidationUtils.ArrayHasContent(body, nameof(body));
            byte[] header = new byte[HeaderSize];
            int index = 0;
            // body size
            byte[] bodySizeBuffer = BitConverter.GetBytes(body.Length);
            // BitConverter always yields four bytes for an int, so this check guards the fixed
            // header size rather than input data.
            if (bodySizeBuffer.Length != sizeof(int))
            { throw new ValidationException(
                "The size of the body size buffer must be the size of an integer."); }
            Buffer.BlockCopy(bodySizeBuffer, 0, header, index, bodySizeBuffer.Length);
            // The index is advanced even though nothing follows, so further header fields can be
            // appended after the size.
            index += sizeof(int);

            return header;
        }

        /// <summary>Encodes a message into a body.</summary>
        /// <param name="message">The message.</param>
        /// <returns>The body</returns>
        public byte[] EncodeBody(byte[] message)
        {
            ValidationUtils.ArrayHasContent(message, nameof(message));
            // The body is the message array itself, not a copy; changes to one are seen through
            // the other.
            byte[] body = message;
            return body;
        }

        /// <summary>Decodes a body into a message.</summary>
        /// <param name="body">The body.</param>
        /// <returns>The message</returns>
        public byte[] DecodeBody(byte[] body)
        {
            ValidationUtils.ArrayHasContent(body, nameof(body));
            // The message is returned as the same array as the body, without copying or
            // unwrapping.
            byte[] message = body;
            return message;
        }
        #endregion
    }
}
