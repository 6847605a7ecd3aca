using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;


namespace Solrovex.Serialization {
    /// <summary>
    /// Interface to an object used to hold serialized data until it is actually
    /// sent to its target (via stream or a string).
    /// </summary>
    public interface ISerializerWriter {

        /// <summary>
        /// Adds a node with the type of a class.
        /// </summary>
        /// <param name="serializationName">The serialization name of the item.</param>
        /// <param name="type">The type of the class.</param>
        /// <exception cref="ValidationException">Thrown in case of invalid data.</exception>
        void AddClassTypeName(string serializationName, Type type);

        /// <summary>
        /// Adds a node with the type of a list.
        /// </summary>
        /// <param name="serializationName">The serialization name of the item.</param>
        /// <param name="type">The type of the list.</param>
        /// <exception cref="ValidationException">Thrown in case of invalid data.</exception>
        void AddListTypeName(string serializationName, Type type);

        /// <summary>
        /// Adds a node with a scalar value.
        /// (De)serializers must have custom code to convert the scalar
        /// into a string when necessary and vice-versa.
        /// </summary>
        /// <param name="serializationName">The serialization name of the item.</param>
        /// <param name="value">The scalar value to serialize.</param>
        /// <exception cref="ValidationException">Thrown in case of invalid data.</exception>
        void AddScalar(string serializationName, object value);

        /// <summary>
        /// Actually send its content to its deep sink (into a stream or a string,
        /// but its details don't matter when accessed via this interface).
        /// </summary>
        void WriteOutput();
    }
}
