/*
 * Declares the contract for handling action requests frame by frame: the first-frame method
 * returns a response and hands out an ActionRequestContext, which is the type the secondary-frame
 * method takes as input.
 */
using Solrovex.ActionProcessor;
using Solrovex.Kernel;


namespace Solrovex.ActionService
  {
  public interface IActionService : IPortableType
    {
    ActionResponse ProcessFirstRequestFrame(ActionRequest actionRequest, ActionServiceContext serviceContext, ProcessRequestMethodInfo processRequestMethodInfo, out ActionRequestContext actionRequestContext);

    ActionResponse ProcessSecondaryRequestFrame(ActionRequest actionRequest, ActionServiceContext serviceContext, ActionRequestContext actionRequestContext, ProcessRequestMethodInfo processRequestMethodInfo);
    }
  }
