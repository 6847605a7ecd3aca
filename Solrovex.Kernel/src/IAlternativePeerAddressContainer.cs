/*
 * Lets an implementing type expose one read-only AlternativePeerAddress value.
 */
namespace Solrovex.Kernel;

public interface IAlternativePeerAddressContainer
{
    AlternativePeerAddress AlternativePeerAddress { get; }
}
