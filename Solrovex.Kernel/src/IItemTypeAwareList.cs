namespace Solrovex.Kernel;

using System;
using Serialization;

/// <summary>
///     Represents a list that is aware of the type of the items it contains.
/// </summary>
public interface IItemTypeAwareList : IDocument
{
    /// <summary>
    /// Declared item type of the list, which may differ from the runtime types of the items.
    /// </summary>
    Type ItemDeclaredType { get; }
}
