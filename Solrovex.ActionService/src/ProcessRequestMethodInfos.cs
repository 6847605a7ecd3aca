using System;
using System.Reflection;
using Solrovex.ActionProcessor;
using Solrovex.Kernel;
using Solrovex.Kernel.Cloning;
using Solrovex.Kernel.Serialization;


namespace Solrovex.ActionService;


/// <summary>
/// The request handlers of the action service types, keyed by the full name of the request type
/// they process (the service twin of the client's ProcessResponseMethodInfos).
/// </summary>
public class ProcessRequestMethodInfos : KernelSortedList<string, ProcessRequestMethodInfo>, IUnclonable, IUnserializable
{
  public ProcessRequestMethodInfos() : base(StringInsensitiveComparer.Instance)
  {
  }

  //*******************************************************************


  public override string GetKey(ProcessRequestMethodInfo item)
  {
  ValidationUtils.ObjectHasContent(item, nameof(item));
  return item.RequestTypeName;
  }

  //*******************************************************************


  /// <summary>
  /// Registers the handlers of each service type; embedded services are the ones named by vaults.
  /// A request type already handled keeps its first handler.
  /// </summary>
  public void Add(Strings actionServiceTypeNames, bool isEmbeddedService)
  {
  ValidationUtils.ListHasContent(actionServiceTypeNames, nameof(actionServiceTypeNames));

  foreach(string actionServiceTypeName in actionServiceTypeNames)
    AddMethodInfos(actionServiceTypeName, isEmbeddedService);
  }

  //*******************************************************************


  /// <summary>
  /// A handler is a public instance method (ActionRequest or subtype, ActionRequestContext or
  /// subtype) returning an ActionResponse or subtype, as ActionService invokes it.
  /// </summary>
  private void AddMethodInfos(string actionServiceTypeName, bool isEmbeddedService)
  {
  ValidationUtils.TextHasContent(actionServiceTypeName, nameof(actionServiceTypeName));

  Type actionServiceType = PortableTypes.FindGlobal(actionServiceTypeName);

  if(actionServiceType == null || !typeof(IActionService).IsAssignableFrom(actionServiceType))
    throw new ValidationException($"The action service type \"{actionServiceTypeName}\" must derive from \"{typeof(IActionService).FullName}\".");

  foreach(MethodInfo methodInfo in actionServiceType.GetMethods(BindingFlags.Instance | BindingFlags.Public))
    {
    ParameterInfo[] paramInfos = methodInfo.GetParameters();

    if(paramInfos.Length != 2 ||
      !typeof(ActionRequest).IsAssignableFrom(paramInfos[0].ParameterType) ||
      !typeof(ActionRequestContext).IsAssignableFrom(paramInfos[1].ParameterType) ||
      !typeof(ActionResponse).IsAssignableFrom(methodInfo.ReturnType))
      continue;

    AddOnlyNew(new ProcessRequestMethodInfo(paramInfos[0].ParameterType.FullName, methodInfo, actionServiceTypeName, isEmbeddedService));
    }
  }

  //*******************************************************************
}
