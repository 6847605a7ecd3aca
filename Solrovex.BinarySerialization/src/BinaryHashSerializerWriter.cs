using System;
using Solrovex.Kernel;
using Solrovex.Serialization;

namespace Solrovex.BinarySerialization
{
    /// <summary>
    /// A writer usefull for serialization hash calculation.<br />
    /// This class is not thread-safe.
    /// </summary>
    public class BinaryHashSerializerWriter : KernelSortedList<string, BinarySerializationNode>, IBinarySerializerWriter
    {
        #region Private fields

        private TextEncoding TextEncoding;

        private bool SerializeValueTypeName;

        private BinaryNodeStream OutputAccumulator;
        #endregion

        #region Constructors

        /// <summary>
        /// Initialize an instance.
        /// </summary>
        /// <param name="textEncoding">The encoding to use for all texts in the document.</param>
        /// <param name="serializeValueTypeName">Whether to serialize the value type name.</param>
        /// <param name="accumulator">The input output where the result of the serialization process is accumulated. It could be either a stream or a memory buffer.</param>
        public BinaryHashSerializerWriter(TextEncoding textEncoding, bool serializeValueTypeName, BinaryNodeStream accumulator)
            : base(StringInsensitiveComparer.Instance)
        {
            ValidationUtils.ObjectHasContent(accumulator, nameof(accumulator));
            ValidationUtils.ObjectHasContent(textEncoding, nameof(textEncoding));
            this.TextEncoding = textEncoding;
            this.SerializeValueTypeName = serializeValueTypeName;
            this.OutputAccumulator = accumulator;
        }
        #endregion

        #region Private methods

        private void WriteNodeOutput(BinarySerializationNode node)
        {
            ValidationUtils.ObjectHasContent(node, nameof(node));

            // Serialize all scalar nodes, and class/list nodes only if a call had enabled the serialization of type names
            if (!node.IsScalar && !this.SerializeValueTypeName)
                return;

            // Serialize the name, then the type name as an attribute, and the optional value of the serialization node
            this.OutputAccumulator.WriteValue(node.SerializationName);
            if (this.SerializeValueTypeName)
                this.OutputAccumulator.WriteValue(node.ValueTypeName);
            if (node.IsScalar)
                this.OutputAccumulator.WriteValue(node.Value);
            // Each node ends with the marker so adjacent fields cannot blur into a different node
            // sequence with the same bytes.
            this.OutputAccumulator.WriteValue(BinarySerializationConsts.EndOfNodeMarker);
        }
        #endregion

        #region Protected overridden methods

        /// <summary>
        /// Get the key from an item of this collection.
        /// </summary>
        /// <param name="node">An item from this collection.</param>
        /// <returns>The serialization name of the serialization node.</returns>
        public override string GetKey(BinarySerializationNode node)
        {
            ValidationUtils.ObjectHasContent(node, "node");
            return node.SerializationName;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Serialize a class node.
        /// </summary>
        /// <param name="type">The type of data being serialized.</param>
        /// <param name="serializationName">The serialization name.</param>
        public void AddClassTypeName(string serializationName, Type type)
        {
            ValidationUtils.ObjectHasContent(type, nameof(type));
            SerializationUtils.ValidateSignableType(type);

            // Create the new node and add it to the document being serialized
            BinarySerializationNode node = BinarySerializationNode.GetClassNode(serializationName, type.FullName);
            // Adding to a keyed collection means a second node with a name equal ignoring case
            // collides with the first.
            this.Add(node);
        }

        /// <summary>
        /// Serialize a list node.
        /// </summary>
        /// <param name="type">The type of data being serialized.</param>
        /// <param name="serializationName">The serialization name.</param>
        public void AddListTypeName(string serializationName, Type type)
        {
            ValidationUtils.ObjectHasContent(type, nameof(type));
            SerializationUtils.ValidateSignableType(type);

            // Create the new node and add it to the document being serialized
            BinarySerializationNode node = BinarySerializationNode.GetListNode(serializationName, type.FullName);
            this.Add(node);
        }

        /// <summary>
        /// Serialize a scalar node.
        /// </summary>
        /// <param name="value">The object to serialize. Its type must be serializable (see the types implementing interface IScalarValueNode).</param>
        /// <param name="serializationName">The serialization name.</param>
        public void AddScalar(string serializationName, object value)
        {
            ValidationUtils.ObjectHasContent(value, "value");
            string typeName = value.GetType().FullName;

            // Encode the scalar value to a byte array
            byte[] encodedValue = ScalarEncoder.ValueToBuffer(value, this.TextEncoding, true);

            // Create the new node and add it to the document being serialized
            BinarySerializationNode node = BinarySerializationNode.GetScalarNode(serializationName, typeName, encodedValue);
            this.Add(node);
        }

        /// <summary>
        /// Write the serialized document accumulated so far to the specified output.
        /// </summary>
        public void WriteOutput()
        {
            // Enumeration follows the sorted key order, not the order nodes were added.
            foreach (BinarySerializationNode currentNode in this)
                this.WriteNodeOutput(currentNode);
        }
        #endregion

        #region IBinarySerializerWriter Members

        void IBinarySerializerWriter.Add(BinarySerializationNode node)
        {
            this.Add(node);
        }
        #endregion
    }
}
