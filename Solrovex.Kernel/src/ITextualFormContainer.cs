/*
 * Lets an implementing type expose a read-only string as its textual form.
 */
namespace Solrovex.Kernel;

public interface ITextualFormContainer
{
    string TextualForm { get; }
}
