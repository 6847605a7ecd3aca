/*
 * Declares a parameterless callback with no return value, named for setting the processing stop
 * condition.
 */
namespace Solrovex.ActionProcessor
{
	public delegate void SetProcessingMustStopDelegate();
}
