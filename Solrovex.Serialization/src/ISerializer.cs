using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Serialization {

    /// <summary>
    /// Interface to an algorithm that serializes documents.
    /// </summary>
    public interface ISerializer: ISerializationFactory {

        /// <summary>
        /// Serializes a given document to a buffer.
        /// </summary>
        /// <param name="serializableData">The data to be serialized, usually a document instance.</param>
        /// <param name="rootName">The name tag for the root node of the serialized document.</param>
        /// <returns>Returns the serialized document, or null if the given document is null.</returns>
        /// <exception cref="ValidationException">Thrown in the event of an error.</exception>
        byte[] SaveToBuffer(IDocument serializableData, string rootName = null);

        /// <summary>
        /// Serializes a given document to a file.
        /// </summary>
        /// <param name="serializableData">The data to be serialized, usually a document instance.</param>
        /// <param name="rootName">The name tag for the root node of the serialized document.</param>
        /// <param name="fileName">The file where to serialize the document.</param>
        /// <exception cref="ValidationException">Thrown in the event of an error.</exception>
        void SaveToFile(IDocument serializableData, string rootName, string fileName);
    }
}
