namespace Solrovex.Kernel;

using System.Collections;

/// <summary>
///     Represents a list know kernel that can be observed to be incremented.
/// </summary>
public interface IKernelObservableList : IItemTypeAwareList, IEnumerable
{
    /// <summary>
    /// Number of items currently in the list.
    /// </summary>
    int Count { get; }

    /// <summary>
    ///     Add an item to the list.
    /// </summary>
    /// <param name="item">Item to add.</param>
    void Add(object item);
}
