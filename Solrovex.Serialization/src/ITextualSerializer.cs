using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Serialization {

    /// <summary>
    /// Interface to a (de)serialization algorithm that serializes to text such as XML.
    /// </summary>
    public interface ITextualSerializer: ISerializer { 

        /// <summary>
        /// Serializes a given document to text.
        /// </summary>
        /// <param name="serializableData">The data to be serialized, usually a document instance.</param>
        /// <param name="rootName">The name tag for the root node of the serialized document.</param>
        /// <returns>Returns the serialized document, or null if the given document is null.</returns>
        /// <exception cref="ValidationException">Thrown in the event of an error.</exception>
        string SaveToText(IDocument serializableData, string rootName);
    }
}
