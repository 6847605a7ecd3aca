namespace Solrovex.Kernel;

using System.Collections.Generic;

/// <summary>
///     Compares items both for equality and for order.
/// </summary>
public interface IItemEqualityComparer<T> : IEqualityComparer<T>, IComparer<T>
{
}
