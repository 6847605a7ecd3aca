namespace Solrovex.Serialization {

    /// <summary>
    /// Constants values used by the serialization classes.
    /// </summary>
    public static class SerializationConsts {

        /// <summary>
        /// Separator used between compound names and its inner (qualified) names.
        /// </summary>
        public const string FormattedSerializationNameSeparator = ".";

        /// <summary>
        /// Separator used inside the formatted name of all items inside a serialized list.
        /// </summary>
        public const string FormattedSerializationListItemNameSeparator = "_";

        /// <summary>
        /// A special name used to index an item of a list.
        /// </summary>
        public const string ListItemName = "Item";

        /// <summary>
        /// Name of a list's "Add" method.
        /// </summary>
        public const string ListAddMethodName = "Add";

        /// <summary>
        /// Name of the "Serializing" method called by a serializer.
        /// </summary>
        public const string SerializingMethodName = "Serializing";

        /// <summary>
        /// Name of the "Serialized" method called by a serializer.
        /// </summary>
        public const string SerializedMethodName = "Serialized";

        /// <summary>
        /// Name of the "Deserializing" method called by a deserializer.
        /// </summary>
        public const string DeserializingMethodName = "Deserializing";

        /// <summary>
        /// Name of the "Deserialized" method called by a deserializer.
        /// </summary>
        public const string DeserializedMethodName = "Deserialized";

        /// <summary>
        /// A reasonably maximum size for a serializer's type name.
        /// </summary>
        public const int SerializerTypeNameSizeMax = 500;
    }
}
