namespace Solrovex.Kernel;

using System;

/// <summary>
///     Represents a documents that has an expiration time.
/// </summary>
public interface IExpirableDocument : ILocatable, IExpirableAlgorithm
{
    /// <summary>
    /// Creation time is kept separate from the algorithm's own expiration time.
    /// </summary>
    DateTime CreationTime { get; }

    /// <summary>
    /// Document expiration is distinct from the ExpirationTime inherited from IExpirableAlgorithm.
    /// </summary>
    DateTime DocumentExpirationTime { get; }
}
