namespace Solrovex.ActionClient
{
    using ActionProcessor;
    using Solrovex.Kernel;

    /// <summary>Represents a method called when a channel has finished with the action request having the indicated locator.</summary> 
    public delegate void ChannelFinishedDelegate(Locator requestLocator);

    /// <summary>Contains client logic applicable to all action clients.</summary> 
    public interface IActionClient : IPortableType
    {
        /// <summary>A method to update the action request.</summary> 
        bool UpdateActionRequest(ActionRequest actionRequest, ActionClientContext clientContext, Storehouse.IStorehouseTransaction transaction, UpdateRequestMethodInfo updateRequestMethodInfo);

        /// <summary>A method to process a top-level frame response.</summary> 
        void ProcessResponse(ActionResponse actionResponse, ActionClientContext clientContext, ProcessResponseMethodInfo processResponseMethodInfo);

        /// <summary>A method to process the last frame response.</summary> 
        void ProcessLastFrameResponse(ActionRequest actionRequest, LastFrameActionResponse actionResponse, ActionClientContext clientContext, ProcessLastFrameResponseMethodInfo processLastFrameResponseMethodInfo);
    }
}
