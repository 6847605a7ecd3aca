using Solrovex.Kernel.Serialization;

namespace Solrovex.Kernel
{
    /// <summary>Parent class for test executions.</summary>
    public abstract class TestContext
    { }

} // namespace
