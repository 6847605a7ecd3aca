namespace Solrovex.Serialization {

    /// <summary>
    /// The kind of a serializationo node.
    /// </summary>
    public enum SerializationNodeKinds: byte {

        /// <summary>
        /// It's either a class or some other compound data structure.
        /// </summary>
        Class = 0,

        /// <summary>
        /// It's a list or other indexed compound data structure.
        /// </summary>
        List = 1,

        /// <summary>
        /// It's a scalar or a simple value.
        /// </summary>
        Scalar = 2,

        ScalarData = Scalar
    };
}
