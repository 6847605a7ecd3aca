namespace Solrovex.Kernel;

using Serialization;

/// <summary>
///     Represents a type that can be located.
/// </summary>
public interface ILocatable : IDocument
{
    /// <summary>
    /// Locator that identifies this instance.
    /// </summary>
    Locator InstanceLocator { get; }
}
