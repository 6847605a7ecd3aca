using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;


namespace Solrovex.Serialization {
    /// <summary>
    /// The special namespace documentation class, according to Sandcastle Help File Builder.
    /// </summary>
    class NamespaceDoc {
    }
}
