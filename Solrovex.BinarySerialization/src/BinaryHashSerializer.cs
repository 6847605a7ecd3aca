using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.BinarySerialization
{
    /// <summary>
    /// A serializer used to calculate the hash code of the serializable property of documents.<br />
    /// This class is not thread-safe.
    /// </summary>
    public class BinaryHashSerializer : BinarySerializerBase, IHashSerializer
    {
        #region Private fields

        private bool _SerializeValueTypeName;

        #endregion

        #region Constructors

        /// <summary>
        /// Initialize an instance.
        /// </summary>
        protected BinaryHashSerializer()
            : base()
        { }

        /// <summary>
        /// Initialize an instance.
        /// </summary>
        /// <param name="textEncoding">The encoding to use for all texts in the document.</param>
        /// <param name="serializeValueTypeName">Whether to serialize the value type name.</param>
        public BinaryHashSerializer(TextEncoding textEncoding, bool serializeValueTypeName)
            : base(textEncoding)
        {
            this.SerializeValueTypeName = serializeValueTypeName;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Whether this instance can be used to return a hash value of a document or just to serialize it to a buffer or to a file.  
        /// </summary>
        public override bool IsHashSerializer
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Whether to serialize the value type name.
        /// </summary>
        [Serialize]
        public bool SerializeValueTypeName
        {
            get
            {
                return this._SerializeValueTypeName;
            }

            protected set
            {
                this._SerializeValueTypeName = value;
            }
        }

        #endregion

        #region Protected overridden methods

        /// <summary>
        /// Create the output writer for the current serialization process,
        /// </summary>
        /// <param name="output">Output used by the specific writer.</param>
        protected override void CreateOutputWriter(object output)
        {
            ValidationUtils.ObjectType<BinaryNodeStream>(output, nameof(output));
            this.SerializerWriter = new BinaryHashSerializerWriter(this.TextEncoding, this.SerializeValueTypeName, (BinaryNodeStream)output);
        }

        #endregion

        #region ISerializationFactory methods

        /// <summary>
        /// Create a serializer of the same type as this instance. Mainly used for cloning algorithms.
        /// </summary>
        /// <returns>The newly created serializer.</returns>
        public override ISerializer GetSerializer()
        {
            return new BinarySerializer(this.TextEncoding);
        }

        /// <summary>
        /// Create a deserializer of the same type as this instance. Mainly used for cloning algorithms.
        /// </summary>
        /// <returns>The newly created deserializer.</returns>
        public override IDeserializer GetDeserializer()
        {
            return new BinaryDeserializer(this.TextEncoding);
        }

        /// <summary>
        /// Create a hash serializer of the same type as this instance. Mainly used for cloning algorithms.
        /// </summary>
        /// <returns>The newly created hash serializer.</returns>
        public override IHashSerializer GetHashSerializer(bool serializeValueTypeName)
        {
            return new BinaryHashSerializer(this.TextEncoding, serializeValueTypeName);
        }

        /// <summary>
        /// Deep-copy a serializable document.
        /// </summary>
        /// <param name="source">The document to clone.</param>
        /// <returns>A deep copy of <paramref name="source" /> or null if  <paramref name="source" />  is null.</returns>
        public override IDocument CloneDocument(IDocument source)
        {
            return ((IDocument)((ISerializationFactory)this.GetSerializer()).CloneDocument(source));
        }

        /// <summary>
        /// Check whether two serializable documents are equal using a hash serializer algorithm.
        /// </summary>
        /// <param name="document1">A document to compare.</param>
        /// <param name="document2">A document to compare.</param>
        /// <returns>True if the two document are equal.</returns>
        /// <exception cref="T:Solrovex.Kernel.ValidationException"><paramref name="document1" /> is not null and <paramref name="document2" /> is null; or <see cref="P:Solrovex.BinarySerialization.BinaryHashSerializer.SerializeValueTypeName" /> is false.</exception>
        public override bool EqualDocuments(IDocument document1, IDocument document2)
        {
            // Null document checks
            if (document1 == null)
                return document2 == null;
            if (document2 == null)
                return false;

            // Apply the appropriate hash algorithm
            if (!this.SerializeValueTypeName)
                throw new ValidationException("A hash serializer may be used to check the equality between documents only if its \"SerializeValueTypeName\" property is true.");
            // Note: Binary hash serializers accumulate the serialized data in a byte array, thus the data are not stored temporarily in a physical file.
            byte[] buffer1 = this.SaveToBuffer(document1, null);
            byte[] buffer2 = this.SaveToBuffer(document2, null);

            // Byte-to-byte compare to check for document equality
            return BufferUtils.Equals(buffer1, buffer2);
        }
        #endregion

        #region ISerializer methods

        /// <summary>
        /// Serialize a document to a buffer.
        /// </summary>
        /// <param name="serializableData">Data to serializer.</param>
        /// <param name="rootName">The name of the root node of the document.</param>
        /// <returns>A serialized document.</returns>
        public override byte[] SaveToBuffer(IDocument serializableData, string rootName)
        {
            // For the hash serializer the explicit use of a root node name is useless because there's no length field in the hash serialization
            BinaryNodeStream writer = new BinaryNodeStream(0, this.TextEncoding);
            this.WriteOutput(serializableData, writer);
            return writer.ToArray();
        }

        /// <remarks>
        /// A call to this method actually stores the document in a byte array, since binary hash serializers accumulate the serialized data in a byte array, thus the data are not stored temporarily in a physical file.
        /// </remarks>
        /// <inheritdoc cref="ISerializer.SaveToFile(IDocument, string, string)" />
        public override void SaveToFile(IDocument serializableData, string rootName, string fileName)
        {
            ValidationUtils.TextHasContent(fileName, nameof(fileName));
            byte[] buffer;
            try
            {
                // For the hash serializer the explicit use of a root node name is useless because there's no length field in the hash serialization
                buffer = this.SaveToBuffer(serializableData, rootName);
                FileUtils.Save(fileName, buffer);
            }
            catch (Exception ex)
            {
                // Abort exceptions pass through unchanged; other failures are wrapped with the
                // file name.
                if (ex.IsAbort())
                    throw ex.PreserveStackTrace();
                throw new ValidationException(string.Format("Failed to save the document to file \"{0}\".", fileName), ex);
            }
        }
        #endregion
    }
}
