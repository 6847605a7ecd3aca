using Solrovex.Kernel;

namespace Solrovex.BinarySerialization
{
    /// <summary />
    public static class BinarySerializationConsts
    {
        #region Public constants

        /// <summary>
        /// This node name contains the serializer type name, its value should be the same as typeof(BinarySerializer).FullName .
        /// </summary>
        public const string SerializerTypeNameNodeName = "$SerializerTypeName";

        /// <summary>
        /// This node name contains the text encoding type name, its value should be the same as specified in the constructor of BinarySerializer (but as a string).
        /// </summary>
        public const string TextEncodingNameNodeName = "$TextEncodingName";

        /// <summary>
        /// This node name contains actual document data.
        /// </summary>
        public const string RootSerializationName = "$";
        #endregion
        #region Public read-only fields

    /// <summary>
        /// The separator between the serialization nodes of a binary serializer.
        /// </summary>
        public static readonly byte[] EndOfNodeMarker = new byte[]{0xAA, 0x55};
        #endregion
    }
}
