/*
 * Base class for action clients that passes outgoing requests and incoming responses to handler
 * methods of the concrete subclass, found by reflection. Callers pass in a method-info object
 * wrapping the handler, and each method validates its arguments, logs, and invokes that handler on
 * this instance with a fixed argument list: (request, context) for updates, (response,
 * errorResponse, responseContext) for ordinary responses, and (request, lastFrameResponse,
 * responseContext) for last-frame responses. An updated request is signed again with the
 * initiator's vault identity inside the caller's storehouse transaction. An error response naming
 * a revoked-vault exception type is thrown as that exception before any handler runs.
 */
using System;
using System.Linq;
using System.Reflection;
using Solrovex.ActionProcessor;
using Solrovex.Cloning;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Kernel.Cloning;
using Solrovex.Networking;
using Solrovex.PeerDocuments;
using Solrovex.Storehouse;


namespace Solrovex.ActionClient
{
	public abstract class ActionClient : IActionClient, IPortableType
	{
		protected ActionClient () {}




		/// <summary>
		/// Throws a RevokedVaultException when the error response's ErrorTypeName resolves to a
		/// type through PortableTypes.GetGlobal, called with RevokedVaultException as the base. A
		/// null response, an empty type name or an unresolved type all return without throwing. The
		/// resolved type is created with the response message as its single constructor argument.
		/// </summary>
		private static void ThrowIfRevokedVault (ErrorActionResponse errorResponse)
		{
			if ((errorResponse == null) || TextUtils.NoContent (errorResponse.ErrorTypeName))
				return;

			var exceptionType = PortableTypes.GetGlobal (errorResponse.ErrorTypeName, typeof (RevokedVaultException), false);

			if (exceptionType == null)
				return;

			throw (RevokedVaultException) Activator.CreateInstance (exceptionType, errorResponse.Message);
		}





		public bool UpdateActionRequest (ActionRequest actionRequest, ActionClientContext clientContext,
			IStorehouseTransaction transaction, UpdateRequestMethodInfo updateRequestMethodInfo)
		{
			ValidationUtils.ObjectHasContent (actionRequest, nameof (actionRequest));
			ValidationUtils.ObjectHasContent (clientContext, nameof (clientContext));
			ValidationUtils.ObjectHasContent (transaction, nameof (transaction));
			ValidationUtils.ObjectHasContent (updateRequestMethodInfo, nameof (updateRequestMethodInfo));

			// Only requests flagged as needing an update may reach the handler, so calling this
			// for any other request is a validation error.
			if (!actionRequest.NeedsUpdateBeforeSending)
			{
				throw new ValidationException (string.Format ("The action request with the locator \"{0}\" doesn't require to be updated.",
					actionRequest.InstanceLocator));
			}

			actionRequest.HasExpired (0);
			LogManager.DebugAddFormat ("Updating the action request with the locator \"{0}\" and the type \"{1}\", in order to send it to the service with the UPN \"{2}\".",
				actionRequest.InstanceLocator, actionRequest.GetType ().FullName, clientContext.RemoteUpn);

			// The handler must return a boxed bool: null or any other type is rejected below, and
			// true means the request content changed.
			var updateResult = updateRequestMethodInfo.MethodInfo.Invoke (this, new object[] { actionRequest, clientContext });

			if (updateResult == null)
			{
				throw new ValidationException (string.Format ("The method which has updated the action request with the locator \"{0}\", has not returned anything.",
					actionRequest.InstanceLocator));
			}

			ValidationUtils.ObjectType<bool> (updateResult, nameof (updateResult));

			var requestWasUpdated = (bool) updateResult;

			// A changed request needs a new signature. The initiator's vault is looked up by its
			// processing identity UPN fingerprint without taking locks, must exist, and signs the
			// request after the change.
			if (requestWasUpdated)
			{
				var sh = new SpeckleFilter (Sheaf.ProcessingIdentityUpnFingerprintFilterIdentifier, actionRequest.InitiatorUpnFingerprint);
				var clientVault = transaction.CollectFirstSheaf (new PortableTypes (typeof (Vault)), new SpeckleFilters (sh), StorehouseRealms.ProcessingIdentityContainers,
					SheafLocks.None, out var crateDeserializer) as Vault;
				ValidationUtils.ObjectHasContent (clientVault, nameof (clientVault));
				actionRequest.Sign (clientVault.ProcessingIdentity);
			}

			return requestWasUpdated;
		}





		public void ProcessResponse (ActionResponse actionResponse, ActionClientContext clientContext, ProcessResponseMethodInfo processResponseMethodInfo)
		{
			ValidationUtils.ObjectHasContent (actionResponse, nameof (actionResponse));
			ValidationUtils.ObjectHasContent (clientContext, nameof (clientContext));
			ValidationUtils.ObjectHasContent (processResponseMethodInfo, nameof (processResponseMethodInfo));

			actionResponse.HasExpired (0);
			LogManager.DebugAddFormat ("The action response with the locator \"{0}\" was received from the service with the UPN \"{1}\".",
				actionResponse.InstanceLocator, clientContext.RemoteUpn);

			// Exactly one of response and errorResponse is non-null when they reach the handler,
			// so a handler tells success from error by which one it receives.
			var errorResponse = actionResponse as ErrorActionResponse;
			var response = errorResponse == null ? (ActionResponse) actionResponse : null;
			ThrowIfRevokedVault (errorResponse);
			var actionResponseContext = new ActionResponseContext (clientContext);
			processResponseMethodInfo.MethodInfo.Invoke (this, new object[] { response, errorResponse, actionResponseContext });
		}





		public void ProcessLastFrameResponse (ActionRequest actionRequest, LastFrameActionResponse actionResponse,
			ActionClientContext clientContext, ProcessLastFrameResponseMethodInfo processLastFrameResponseMethodInfo)
		{
			ValidationUtils.ObjectHasContent (actionRequest, nameof (actionRequest));
			ValidationUtils.ObjectHasContent (actionResponse, nameof (actionResponse));
			ValidationUtils.ObjectHasContent (clientContext, nameof (clientContext));

			LogManager.DebugAddFormat ("The last frame action response with the locator \"{0}\" and the type \"{1}\" was received from the service with the UPN \"{2}\".",
				actionResponse.InstanceLocator, actionResponse.GetType ().FullName, clientContext.RemoteUpn);

			// A request type with no registered last-frame handler is valid; the response is then
			// only logged, and its expiry is not checked.
			if (processLastFrameResponseMethodInfo == null)
				return;
			
			actionResponse.HasExpired (0);
			var actionResponseContext = new ActionResponseContext (clientContext);
			processLastFrameResponseMethodInfo.MethodInfo.Invoke (this, new object[] { actionRequest, actionResponse, actionResponseContext });
		}
	}
}
