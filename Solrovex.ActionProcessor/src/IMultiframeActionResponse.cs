namespace Solrovex.ActionProcessor;

/// <summary>
/// Marks an action response that is sent in several frames, one response per frame.
/// </summary>
public interface IMultiframeActionResponse
{
}
