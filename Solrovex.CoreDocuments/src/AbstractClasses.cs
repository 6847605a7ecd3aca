using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
}
