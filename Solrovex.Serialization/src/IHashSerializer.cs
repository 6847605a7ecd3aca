using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Serialization {

    /// <summary>
    /// Interface to an algorithm that serializes a document (and cannot deserialize it) for hash computing purposes.
    /// This serialization normally doesn't account for the (de)serialization attributes of the documents, if it doesn't
    /// find the respective attributes.
    /// </summary>
    public interface IHashSerializer: IOneWaySerializer {

        /// <summary>
        /// Gets, on this single-threaded serializer, if the (de)serialization of a document must account for the
        /// fully qualified name of an enumeration or object value.
        /// </summary>
        bool SerializeValueTypeName { get; }
    }
}
