/*
 * Fills the inherited request-method collection with the update methods of action client types,
 * found by reflection. AddMethodInfos resolves a client type name through PortableTypes.FindGlobal
 * and requires the type to implement IActionClient. It keeps each public instance method that
 * returns bool and takes exactly two parameters: an ActionRequest-derived type followed by an
 * ActionClientContext-derived type. Each match is stored as an UpdateRequestMethodInfo built from
 * the request parameter's full type name and the MethodInfo.
 */
namespace Solrovex.ActionClient
{
    using System;
    using System.Reflection;
    using Solrovex.Kernel;

    /// <summary>The <see cref="IActionClient.UpdateActionRequest">update action request methods</see> of an action client.</summary> 
    public class UpdateRequestMethodInfos : ActionProcessor.HandleRequestMethodInfos
    {
        /// <summary>Initializes a new instance of the <see cref="UpdateRequestMethodInfos"/> class.</summary> 
        public UpdateRequestMethodInfos() { }
        /// <summary>
        /// A null return type yields false before any validation runs. Otherwise the method
        /// requires a bool return and tests both parameter types in turn, returning false at the
        /// first failure, so the final comparison is reached only when every test has passed and is
        /// then true.
        /// </summary>
        private static bool CheckBaseTypeDerivation(Type returnType, Type paramType1, Type paramType2)
        {
            if (returnType == null)
            {
                return false;
            }

            ValidationUtils.ObjectHasContent(returnType, "returnType");
            ValidationUtils.ObjectHasContent(paramType1, "paramType1");
            ValidationUtils.ObjectHasContent(paramType2, "paramType2");

            if (returnType != typeof(bool))
            {
                return false;
            }

            int checker1;
            if (typeof(ActionProcessor.ActionRequest).IsAssignableFrom(paramType1)) 
            {
                checker1 = 0;
            }
            else
            {
                return false;
            }

            int checker2;
            if (typeof(ActionClientContext).IsAssignableFrom(paramType2))
            {
                checker2 = 0;
            }
            else
            {
                return false;
            }

            return (checker1 == checker2);
        }

        /// <summary>Adds all of the public method infos from the type of the indicated action client to the <see cref="ActionProcessor.HandleRequestMethodInfos"/> collection.</summary>
        /// <param name="actionClientTypeName">The action client fully-qualified type name.</param>
        protected override void AddMethodInfos(string actionClientTypeName)
        {
            ValidationUtils.TextHasContent(actionClientTypeName, "actionClientTypeName");

            var actionClientType = PortableTypes.FindGlobal(actionClientTypeName);

            if ((actionClientType == null) || (!typeof(IActionClient).IsAssignableFrom(actionClientType)))
            {
                throw new ValidationException($"The action client type must derive from \"{typeof(IActionClient).FullName}\".");
            }

            MethodInfo[] methodInfos = actionClientType.GetMethods(BindingFlags.Instance | BindingFlags.Public);

            if (methodInfos != null)
            {
                foreach (var methodInfo in methodInfos)
                {
                    ParameterInfo[] paramInfos = methodInfo.GetParameters();

                    // Only two-parameter methods reach the type check; all others are skipped
                    // without error.
                    if ((paramInfos != null) && (paramInfos.Length == 2))
                    {
                        var returnType = methodInfo.ReturnType;

                        Type actionRequestType = paramInfos[0].ParameterType;
                        Type actionClientContextType = paramInfos[1].ParameterType;

                        if (CheckBaseTypeDerivation(returnType, actionRequestType, actionClientContextType))
                        {
                            // The entry records the request type's full name, not the client type
                            // name, alongside the MethodInfo.
                            var updateRequestMethodInfo = new UpdateRequestMethodInfo(actionRequestType.FullName, methodInfo); 

                            Add(updateRequestMethodInfo);
                        }
                    }
                }
            }
        }
    }
}
