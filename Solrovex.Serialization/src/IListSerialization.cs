namespace Solrovex.Serialization {

    /// <summary>
    /// The optional callbacks a deserializer invokes, by name, on a list it reads.
    /// </summary>
    public interface IListSerialization {

        /// <summary>
        /// Called before the items are read.
        /// </summary>
        void Deserializing();

        /// <summary>
        /// Called after the items are read.
        /// </summary>
        void Deserialized();
    }
}
