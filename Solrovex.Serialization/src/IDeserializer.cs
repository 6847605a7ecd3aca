using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Serialization {

    /// <summary>
    /// Interface to an algorithm that deserializes documents.
    /// </summary>
    public interface IDeserializer: ISerializationFactory, IParsingAlgorithm {

        /// <summary>
        /// Deserializes documents serialized into a buffer.
        /// </summary>
        /// <param name="buffer">The buffer with the serialized document(s).</param>
        /// <param name="documentType">The document type to instantiate from data in the buffer.</param>
        /// <returns>Returns the deserialized document, or null if the buffer hasn't any serialized data.</returns>
        /// <exception cref="ValidationException">Thrown in case of invalid data.</exception>
        IDocument LoadFromBuffer(byte[] buffer, Type documentType);

        /// <summary>
        /// Deserializes documents serialized into a file.
        /// </summary>
        /// <param name="fileName">The file with the serialized document(s).</param>
        /// <param name="documentType">The document type to instantiate from data from the file.</param>
        /// <returns>Returns the deserialized document, or null if the buffer hasn't any serialized data.</returns>
        /// <exception cref="ValidationException">Thrown in case of invalid data.</exception>
        IDocument LoadFromFile(string fileName, Type documentType);
    }
}
