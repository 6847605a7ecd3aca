using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;


namespace Solrovex.Serialization {
    /// <summary>
    /// Interface to a pool of serialization-related algorithms.
    /// </summary>
    public interface ISerializationAlgorithmPool {

        /// <summary>
        /// Returns a binary serializer.
        /// The serializer's thread-safeness is unknown.
        /// </summary>
        /// <returns>Returns a serializer, or null if none is registered.</returns>
        ISerializer GetBinarySerializer();

        /// <summary>
        /// Returns an (XML) text serializer.
        /// The serializer's thread-safeness is unknown.
        /// </summary>
        /// <returns>Returns a serializer, or null if none is registered.</returns>
        ISerializer GetXmlSerializer();

        /// <summary>
        /// Returns a general serializer.
        /// The serializer's thread-safeness is guaranteed (returned from a pool).
        /// </summary>
        /// <returns>Returns a serializer, or null if none is registered.</returns>
        ISerializer GetSerializer();

        /// <summary>
        /// Returns a general deserializer.
        /// The deserializer's thread-safeness is guaranteed (returned from a pool).
        /// </summary>
        /// <returns>Returns a deserializer, or null if none is registered.</returns>
        IDeserializer GetDeserializer();

        /// <summary>
        /// Gets a general hash serializer.
        /// The serializer's thread-safeness is guaranteed (returned from a pool).
        /// </summary>
        /// <param name="serializeValueTypeName">If the serializer has to (de)serialize the type name of enumeration values
        /// or standalone objects.</param>
        /// <returns>Returns a serializer, or null if none is registered.</returns>
        IHashSerializer GetHashSerializer(bool serializeValueTypeName);

        /// <summary>
        /// Gets a general hash serializer that doesn't (de)all the values of enumerations or standalone objects.
        /// The serializer's thread-safeness is guaranteed (returned from a pool).
        /// </summary>
        /// <returns>Returns a serializer, or null if none is registered.</returns>
        IHashSerializer GetHashSerializerForEquality();

        /// <summary>
        /// Gets a serializer for exporting purposes.
        /// The serializer's thread-safeness is guaranteed (returned from a pool).
        /// </summary>
        /// <returns>Returns a serializer, or null if none is registered.</returns>
        ISerializer GetSerializerForExport();
    }
}
