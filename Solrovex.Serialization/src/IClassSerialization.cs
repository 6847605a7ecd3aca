namespace Solrovex.Serialization {

    /// <summary>
    /// The optional callbacks a deserializer invokes, by name, on a class it reads.
    /// </summary>
    public interface IClassSerialization {

        /// <summary>
        /// Called before the properties are read.
        /// </summary>
        void Deserializing();

        /// <summary>
        /// Called after the properties are read.
        /// </summary>
        void Deserialized();
    }
}
