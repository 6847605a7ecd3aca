namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// Represents the client context that can be used to update contained action requests.
    /// </summary>
    public class UpdateActionRequestContext
    {
        /// <summary>
        /// Only to be used by code deserialization and similar frameworks.
        /// </summary>
        protected UpdateActionRequestContext() { }
    }
}
