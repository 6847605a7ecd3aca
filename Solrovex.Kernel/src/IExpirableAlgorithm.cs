namespace Solrovex.Kernel;

using System;
using Serialization;

/// <summary>
///     Represents an algorithm that may expire.
/// </summary>
public interface IExpirableAlgorithm : IDocument
{
    /// <summary>
    /// Moment after which the algorithm is considered expired.
    /// </summary>
    DateTime ExpirationTime { get; }
}
