namespace Solrovex.Kernel.Cloning;

/// <summary>
///     Marks an object that a deep copy keeps by reference instead of copying.
/// </summary>
public interface IUnclonable
{
}
