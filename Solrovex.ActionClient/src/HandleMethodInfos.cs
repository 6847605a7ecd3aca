/*
 * Wraps reflected handler methods of action clients, each tied to the full name of the request
 * type it handles. The last-frame collection builds itself by scanning a named client type for
 * public instance methods whose three parameters derive from ActionRequest,
 * LastFrameActionResponse and ActionResponseContext. That parameter order matches the order in
 * which ActionClient.ProcessLastFrameResponse invokes them.
 */
using System;
using System.Linq;
using System.Reflection;
using Solrovex.ActionProcessor;
using Solrovex.Kernel;


namespace Solrovex.ActionClient
{
	public class UpdateRequestMethodInfo : HandleRequestMethodInfo
	{
		protected UpdateRequestMethodInfo ()
			: base ()
		{}



		public UpdateRequestMethodInfo (string requestTypeName, MethodInfo methodInfo)
			: base (requestTypeName, methodInfo)
		{}
	}






	public class ProcessLastFrameResponseMethodInfo : HandleRequestMethodInfo
	{
		protected ProcessLastFrameResponseMethodInfo ()
			: base ()
		{}


		public ProcessLastFrameResponseMethodInfo (string requestTypeName, MethodInfo methodInfo)
			: base (requestTypeName, methodInfo)
		{}
	}





	public class ProcessLastFrameResponseMethodInfos : HandleRequestMethodInfos
	{
		public ProcessLastFrameResponseMethodInfos ()
			: base ()
		{}



		static bool CheckBaseTypeDerivation (Type paramType1, Type paramType2, Type paramType3)
		{
			ValidationUtils.ObjectHasContent (paramType1, nameof (paramType1));
			ValidationUtils.ObjectHasContent (paramType1, nameof (paramType2));
			ValidationUtils.ObjectHasContent (paramType2, nameof (paramType3));

			// The check uses assignability, so a handler whose parameters are subclasses, such as
			// a specific request type, still matches.
			if (!typeof (ActionRequest).IsAssignableFrom (paramType1))
				return false;

			if (!typeof (LastFrameActionResponse).IsAssignableFrom (paramType2))
				return false;

			if (!typeof (ActionResponseContext).IsAssignableFrom (paramType3))
				return false;

			return true;
		}



		protected override void AddMethodInfos (string actionClientTypeName)
		{
			ValidationUtils.TextHasContent (actionClientTypeName, nameof (actionClientTypeName));
			var type = PortableTypes.FindGlobal (actionClientTypeName);

			if ((type == null) || (!typeof (IActionClient).IsAssignableFrom (type)))
				throw new ValidationException (string.Format ("The action client type must derive from \"{0}\".", typeof (IActionClient).FullName));

			// Inherited public methods are scanned too; ActionClient.ProcessLastFrameResponse
			// itself takes four parameters, so the count check skips it.
			var methodInfos = type.GetMethods (BindingFlags.Instance | BindingFlags.Public);

			if (methodInfos != null)
			{
				foreach (var methodInfo in methodInfos)
				{
					var paramInfos = methodInfo.GetParameters ();

					if ((paramInfos == null) || (paramInfos.Length != 3))
						continue;

					var paramType1 = paramInfos[0].ParameterType;
					var paramType2 = paramInfos[1].ParameterType;
					var paramType3 = paramInfos[2].ParameterType;

					if (CheckBaseTypeDerivation (paramType1, paramType2, paramType3))
					{
						// The first parameter's full name becomes the key, so the handler is found
						// by the concrete request type it declares.
						var handleMethodInfo = new ProcessLastFrameResponseMethodInfo (paramType1.FullName, methodInfo);
						Add (handleMethodInfo);
					}
				}
			}
		}
	}
}
