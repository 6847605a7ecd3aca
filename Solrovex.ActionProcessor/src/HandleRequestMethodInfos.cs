/*
 * Index of handler methods keyed by request type name, using a case-insensitive comparer, so names
 * that differ only in case share one key. Both Add overloads delegate to AddMethodInfos, which
 * subclasses implement to add the methods of a processor type.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Cloning;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor;

public abstract class HandleRequestMethodInfos : KernelSortedList<string, HandleRequestMethodInfo>, IUnclonable, IUnserializable
{
    public HandleRequestMethodInfos() : base(StringInsensitiveComparer.Instance)
    { }



    public override string GetKey(HandleRequestMethodInfo item)
    {
        ValidationUtils.ObjectHasContent(item);
        return item.RequestTypeName;
    }



    public void Add(Strings actionProcessorTypeNames)
    {
        ValidationUtils.ListHasContent(actionProcessorTypeNames);

        // Loop through all the supported action processors:
        foreach (string actionProcessorTypeName in actionProcessorTypeNames)
        {
            // Add the current processor's handle request methods:
            AddMethodInfos(actionProcessorTypeName);
        }
    }
    public void Add(string actionProcessorTypeName) => AddMethodInfos(actionProcessorTypeName);

    protected abstract void AddMethodInfos(string actionProcessorTypeName);
}
