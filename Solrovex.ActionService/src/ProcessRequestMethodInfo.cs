/*
 * Pairs a request type name and method, kept by the base class, with the name of the service type
 * that handles it and whether that service is embedded; the listener worker finds it by request
 * type name, uses the flag to check the vault's allowed services and creates the service from the
 * type name.
 */
using Solrovex.ActionProcessor;
using Solrovex.Kernel;
using System.Reflection;


namespace Solrovex.ActionService;


public class ProcessRequestMethodInfo: HandleRequestMethodInfo
{
  //*******************************************************************


  private string _ServiceTypeName;

  private bool _IsEmbeddedService;

  //*******************************************************************


  protected ProcessRequestMethodInfo( )
    {
    }

  //*******************************************************************


  public ProcessRequestMethodInfo
    (
    string requestTypeName,
    MethodInfo methodInfo,
    string serviceTypeName,
    bool isEmbeddedService
    ): base(requestTypeName, methodInfo)
  {
  ServiceTypeName = serviceTypeName;
  IsEmbeddedService = isEmbeddedService;
  }

  //*******************************************************************


  public string ServiceTypeName
  {
  get
    {
    return _ServiceTypeName;
    }

  protected set
    {
    // A name without content fails here, when the object is built, rather than later when the
    // worker looks the type up.
    ValidationUtils.TextHasContent(value, nameof(ServiceTypeName));

    _ServiceTypeName = value;
    }
  }

  //*******************************************************************


  public bool IsEmbeddedService
  {
  get
    {
    return _IsEmbeddedService;
    }

  protected set
    {
    _IsEmbeddedService = value;
    }
  }

  //*******************************************************************
}
