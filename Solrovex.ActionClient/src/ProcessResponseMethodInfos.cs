/*
 * Builds a case-insensitive sorted list of response-handling methods, keyed by the full name of
 * the response type that each method accepts. For each action client type name, the type is
 * resolved through PortableTypes.FindGlobal, must implement IActionClient, and has its public
 * instance methods scanned by reflection. A method is kept only when it has exactly three
 * parameters whose types pass CheckBaseTypeDerivation. Each match becomes a
 * ProcessResponseMethodInfo that records the response type name, the client type name and the
 * MethodInfo.
 */
namespace Solrovex.ActionClient
{
    using System;
    using System.Reflection;
    using Solrovex.Kernel;
    using Solrovex.Kernel.Cloning;
    using Solrovex.Kernel.Serialization;

    /// <summary>The <see cref="KernelSortedList{TKey, TItem}"/> of <see cref="ProcessResponseMethodInfo"/>.</summary>
    public class ProcessResponseMethodInfos : KernelSortedList<string, ProcessResponseMethodInfo>, IUnclonable, IUnserializable
    {
        /// <summary>Initializes a new instance of the <see cref="ProcessResponseMethodInfos"/> class.</summary> 
        public ProcessResponseMethodInfos() : base(StringInsensitiveComparer.Instance) { }

        /// <summary>
        /// Accepts a parameter list only if the first type is assignable to ActionResponse, the
        /// second to ErrorActionResponse and the third to ActionResponseContext, returning false at
        /// the first test that fails.
        /// </summary>
        private static bool CheckBaseTypeDerivation(Type paramType1, Type paramType2, Type paramType3)
        {
            ValidationUtils.ObjectHasContent(paramType1, "paramType1");
            ValidationUtils.ObjectHasContent(paramType2, "paramType2");
            ValidationUtils.ObjectHasContent(paramType3, "paramType3");

            if ((!typeof(ActionProcessor.ActionResponse).IsAssignableFrom(paramType1)) || (!typeof(ActionProcessor.ErrorActionResponse).IsAssignableFrom(paramType2)))
            {
                return false;
            }

            // The first parameter was already tested above, so this branch always sets checker1 to
            // 0.
            int checker1;
            if (typeof(ActionProcessor.ActionResponse).IsAssignableFrom(paramType1))
            {
                checker1 = 0;
            }
            else
            {
                return false;
            }

            int checker2;
            if (typeof(ActionResponseContext).IsAssignableFrom(paramType3))
            {
                checker2 = 0;
            }
            else
            {
                return false;
            }

            // Each checker is set to zero only on the path where its test passed, and any failure
            // returns earlier, so reaching this line always yields true.
            return (checker1 == checker2);
        }

        private void AddMethodInfos(string actionClientTypeName)
        {
            ValidationUtils.TextHasContent(actionClientTypeName, "actionClientTypeName");

            // A null result from FindGlobal raises the same ValidationException as a type that
            // does not implement IActionClient.
            var actionClientType = PortableTypes.FindGlobal(actionClientTypeName);

            if ((actionClientType == null) || (!typeof(IActionClient).IsAssignableFrom(actionClientType)))
            {
                throw new ValidationException($"The action client type must derive from \"{typeof(IActionClient).FullName}\".");
            }

            // Only public instance methods are scanned, so static or non-public handlers on the
            // client type are never registered.
            MethodInfo[] methodInfos = actionClientType.GetMethods(BindingFlags.Instance | BindingFlags.Public);

            if (methodInfos != null)
            {
                foreach (var methodInfo in methodInfos)
                {
                    ParameterInfo[] paramInfos = methodInfo.GetParameters();

                    // Methods with any other parameter count are skipped without error.
                    if ((paramInfos != null) && (paramInfos.Length == 3))
                    {
                        Type actionResponseType = paramInfos[0].ParameterType;
                        Type errorActionResponseType = paramInfos[1].ParameterType;
                        Type actionResponseContextType = paramInfos[2].ParameterType;

                        if (CheckBaseTypeDerivation(actionResponseType, errorActionResponseType, actionResponseContextType))
                        {
                            // The key comes from actionResponseType.FullName, so two methods that
                            // take the same response type, even on different clients, produce keys
                            // that are equal under the case-insensitive comparer.
                            var processResponseMethodInfo = new ProcessResponseMethodInfo(actionResponseType.FullName, actionClientTypeName, methodInfo);

                            Add(processResponseMethodInfo);
                        }
                    }
                }
            }
        }

        /// <summary>Gets the <see cref="ActionProcessor.ActionResponse"/> <see cref="StringComparison.CurrentCultureIgnoreCase">case-insensitive</see> identifier (fully-qualified name) from the indicated action response method info.</summary>
        /// <param name="item">The <see cref="ProcessResponseMethodInfo"/> from which to derive the key.</param>
        public override string GetKey(ProcessResponseMethodInfo item)
        {
            ValidationUtils.ObjectHasContent(item, "item");
            return item.ResponseTypeName;
        }

        /// <summary>Adds all of the public <see cref="IActionClient">action client</see> type information to the collection.</summary>
        /// <param name="actionClientTypeNames">The collection of action client types.</param>
        public void Add(Strings actionClientTypeNames)
        {
            // The list is checked before the loop. Names are then handled in order, so a failing
            // name throws after the methods of the earlier names have already been added.
            ValidationUtils.ListHasContent(actionClientTypeNames, "actionClientTypeNames");

            foreach (var actionClientTypeName in actionClientTypeNames)
            {
                AddMethodInfos(actionClientTypeName);
            }
        } 

        /// <summary>Adds all of the public <see cref="IActionClient">action client</see> type information to the collection.</summary>
        /// <param name="actionClientTypeName">The action client fully-qualified type name.</param> 
        public void Add(string actionClientTypeName)
        {
            AddMethodInfos(actionClientTypeName);
        } 
    }
}
