using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;


namespace Solrovex.Serialization {
    /// <summary>
    /// Interface to a (de)serialization algorithm factory.
    /// </summary>
    public interface ISerializationFactory: IRegistrableAlgorithm, IImmutableAlgorithm, IDocument, IPortableType {

        /// <summary>
        /// Gets the (guaranteed) thread-safe text encoding used by this serialization factory.
        /// </summary>
        TextEncoding TextEncoding { get; }

        /// <summary>
        /// Gets a fast binary serializer.
        /// Currently (and possibly forever), called from the <see cref="CloneDocument"/> method, it's not thread-safe.
        /// </summary>
        /// <returns>Returns the serializer requested.</returns>
        ISerializer GetSerializer();

        /// <summary>
        /// Gets a fast binary deserializer.
        /// Currently (and possibly forever), called from the <see cref="CloneDocument"/> method, it's not thread-safe.
        /// </summary>
        /// <returns>Returns the deserializer requested.</returns>
        IDeserializer GetDeserializer();

        /// <summary>
        /// Gets a hash serializer.
        /// Currently (and possibly forever), called from the <see cref="EqualDocuments"/> method, it's not thread-safe.
        /// </summary>
        /// <param name="serializeValueTypeName">If the serializer has to (de)serialize the type name of enumeration values
        /// or standalone objects.</param> 
        /// <returns>Returns the serializer requested.</returns>
        IHashSerializer GetHashSerializer(bool serializeValueTypeName);

        /// <summary>
        /// Clones a document.
        /// </summary>
        /// <param name="source">The source document to clone.</param>
        /// <returns>Returns a clone of the document, or null if it is null.</returns>
        IDocument CloneDocument(IDocument source);

        /// <summary>
        /// Checks if all serializable properties in two documents hold the same values.
        /// </summary>
        /// <param name="document1">A document.</param>
        /// <param name="document2">Another document.</param> 
        /// <returns>Returns true if, for all serializable properties in the documents, there is equality of values.</returns>
        bool EqualDocuments(IDocument document1, IDocument document2);
    }
}
