using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;


namespace Solrovex.Serialization {
    /// <summary>
    /// Interface to a special node possibly compound, used to serialize and deserialize data classes.
    /// </summary>
    public interface ISerializationNode {

        /// <summary>
        /// Gets the name tag for this node in the serialization stream.
        /// </summary>
        string SerializationName { get; }
    }
}
