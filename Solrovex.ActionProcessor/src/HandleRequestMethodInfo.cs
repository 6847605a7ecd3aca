/*
 * Pairs a request type name with the reflected method that handles it, and both values are
 * required. The type is excluded from cloning and serialization, and the MethodInfo field is also
 * marked unclonable.
 */
using System.Reflection;
using Solrovex.Kernel;
using Solrovex.Kernel.Cloning;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor;

public class HandleRequestMethodInfo : IUnclonable, IUnserializable
{
    private string _RequestTypeName;
    [Unclonable]
    private MethodInfo  _MethodInfo;



    protected HandleRequestMethodInfo() { }
    public HandleRequestMethodInfo(string requestTypeName, MethodInfo methodInfo)
    {
        RequestTypeName = requestTypeName;
        MethodInfo = methodInfo;
    }



    public string RequestTypeName
    {
        get => _RequestTypeName;
        protected set
        {
            ValidationUtils.TextHasContent(value, nameof(RequestTypeName));
            _RequestTypeName = value;
        }
    }
    public MethodInfo MethodInfo
    {
        get => _MethodInfo;
        protected set
        {
            ValidationUtils.ObjectHasContent(value, nameof(MethodInfo));
            _MethodInfo = value;
        }
    }
}
