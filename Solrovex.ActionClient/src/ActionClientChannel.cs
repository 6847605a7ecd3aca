using System;
using System.Reflection;
using System.Threading;
using System.Net.PeerToPeer;
using System.Net.Sockets;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.ActionProcessor;
using Solrovex.Cloning;
using Solrovex.Crypto;
using Solrovex.CoreDocuments;
using Solrovex.PeerDocuments;
using Solrovex.Networking;
using Solrovex.Serialization;
using Solrovex.Storehouse;
using Solrovex.Pnrp;

namespace Solrovex.ActionClient
{
	/// <summary>
	/// Each instance serves a single request, identified by PendingRequest.RequestLocator. Its
	/// thread starts inside the constructor, and nothing restarts it once the handler returns.
	/// </summary>
	public class ActionClientChannel
	{
		#region Fields

		/// <summary>
		/// Set from Cloner.Deep of the constructor argument. Supplies the storehouse provider,
		/// processor configuration, algorithm pools, method-info tables, recipient access states,
		/// resolution locker and host used by every step of the thread.
		/// </summary>
		ActionClientChannelContext ChannelContext;
		/// <summary>
		/// Source of the request locator and of the IgnoreScheduler flag that lets processing
		/// bypass the retry schedule.
		/// </summary>
		PendingRequest PendingRequest;
		/// <summary>
		/// Called exactly once, from the finally block of ChannelThreadHandler, with the request
		/// locator; exceptions it throws are logged there unless critical.
		/// </summary>
		ChannelFinishedDelegate ChannelFinished;

		/// <summary>
		/// Created and started by Start; no other member reads or joins it.
		/// </summary>
		Thread ChannelThread;
		/// <summary>
		/// Written by Stop on the caller's thread and read by the channel thread; only accessed
		/// through the StopChannelThread property.
		/// </summary>
		volatile Boolean _StopChannelThread;
		/// <summary>
		/// Guards _StopChannelThread in both accessors of StopChannelThread.
		/// </summary>
		readonly Object StopChannelThreadLock = new Object();

		#endregion

		#region Constructors
		//==========================================================================================
		// Constructors
		//==========================================================================================

		protected ActionClientChannel()
		{}

		/// <summary>
		/// Validates the request and callback, then starts the thread as its final step. The
		/// handler reads ChannelContext, PendingRequest and ChannelFinished immediately, so every
		/// assignment must come before Start.
		/// </summary>
		public ActionClientChannel(ActionClientChannelContext channelContext, PendingRequest pendingRequest, 
			ChannelFinishedDelegate channelFinished)
		{
			ValidationUtils.ObjectHasContent(pendingRequest, "pendingRequest");
			ValidationUtils.ObjectHasContent(channelFinished, "channelFinished");
			this.ChannelContext = Cloner.Deep(channelContext);
			this.PendingRequest = pendingRequest;
			this.ChannelFinished = channelFinished;
			this.Start();
		}

		#endregion

		#region Private properties
		//==========================================================================================
		// Private properties
		//==========================================================================================

		Boolean StopChannelThread
		{
			// Both accessors take the same lock, so a Stop on another thread becomes visible at
			// the thread's next checkpoint.
			get { lock (this.StopChannelThreadLock) { return _StopChannelThread; } }
			set { lock (this.StopChannelThreadLock) { _StopChannelThread = value; } }
		}

		#endregion

		#region Public properties
		//==========================================================================================
		// Public properties
		//==========================================================================================

		public Locator RequestLocator
		{
			// Used as the key for log entries, as the filter value for the progress lookup, as the
			// locator of the request to load, and as the argument passed to ChannelFinished.
			get { return this.PendingRequest.RequestLocator; }
		}

		#endregion

		#region Private methods
		//==========================================================================================
		// Private methods
		//==========================================================================================

		IActionClient InstantiateClient(Type actionRequestType, Type actionResponseType, 
			out UpdateRequestMethodInfo updateRequestMethodInfo, out ProcessResponseMethodInfo processResponseMethodInfo, 
			out ProcessLastFrameResponseMethodInfo processLastFrameResponseMethodInfo)
		{
			// Method infos are looked up by type full name. The update-request and last-frame
			// infos are keyed by the request type and may come back null. The process-response
			// info is keyed by the response type and is required, because it names the client
			// type.
			ValidationUtils.ObjectHasContent(actionRequestType, "actionRequestType");
			ValidationUtils.ObjectHasContent(actionResponseType, "actionResponseType");
			var actionRequestTypeName = actionRequestType.FullName;
			updateRequestMethodInfo = this.ChannelContext.UpdateRequestMethodInfos.Find(actionRequestTypeName) as UpdateRequestMethodInfo;
			var actionResponseTypeName = actionResponseType.FullName;
			processResponseMethodInfo = this.ChannelContext.ProcessResponseMethodInfos.Find(actionResponseTypeName);
			if (processResponseMethodInfo == null)
				throw new ValidationException(string.Format("The action client can't process action responses with the type \"{0}\".", actionResponseTypeName));
			processLastFrameResponseMethodInfo = this.ChannelContext.ProcessLastFrameResponseMethodInfos.Find(actionRequestTypeName) as 
				ProcessLastFrameResponseMethodInfo;
			// The client type name comes from the process-response info. CreateInstance is given
			// nonPublic true, so a non-public parameterless constructor is accepted. An unknown
			// type, and a type that isn't an IActionClient, both end in the same exception.
			var clientType = PortableTypes.FindGlobal(processResponseMethodInfo.ClientTypeName);
			var client = (clientType != null) ? Activator.CreateInstance(clientType, true) as IActionClient : null;
			if (client == null)
				throw new ValidationException(
					string.Format("An action client with the type \"{0}\" could not be instantiated.", processResponseMethodInfo.ClientTypeName));
			return client;
		}

		/// <summary>
		/// Accepts a response of the expected type, a LastFrameActionResponse or an
		/// ErrorActionResponse. It then picks the identity that the signature must match from the
		/// response's kind, and verifies the signature when required.
		/// </summary>
		void ValidateActionResponse(ActionResponse actionResponse, Boolean isFirstFrame, Type requiredActionResponseType,
			Tally tally, Upn remoteUpn, Byte[] remoteIpAddress)
		{
			ValidationUtils.ObjectHasContent(actionResponse, "actionResponse");
			ValidationUtils.ObjectHasContent(requiredActionResponseType, "requiredActionResponseType");
			ValidationUtils.ObjectHasContent(remoteUpn, "remoteUpn");
			ValidationUtils.ArrayHasContent(remoteIpAddress, "remoteIpAddress");
			var type = actionResponse.GetType();
			// A response has to fail all three assignability tests to be rejected; an
			// ErrorActionResponse passes even when the expected type is something else.
			if (!requiredActionResponseType.IsAssignableFrom(type) && !typeof(LastFrameActionResponse).IsAssignableFrom(type)
				&& !typeof(ErrorActionResponse).IsAssignableFrom(type))
				throw new ValidationException(
					string.Format("The action response with the locator \"{0}\" has the type \"{1}\" instead of either \"{2}\", \"{3}\" or \"{4}\".",
					actionResponse.InstanceLocator, type.FullName, requiredActionResponseType.FullName, typeof(LastFrameActionResponse).FullName, 
					typeof(ErrorActionResponse).FullName));
			var errorActionResponse = actionResponse as ErrorActionResponse;
			if (errorActionResponse != null) {
				// The result of GetGlobal isn't kept, so the call matters only for how it handles
				// the error type name against the CrossServiceException base. An empty name skips
				// it.
				var errorTypeName = errorActionResponse.ErrorTypeName;
				if (TextUtils.HasContent(errorTypeName))
					PortableTypes.GetGlobal(errorTypeName, typeof(CrossServiceException), true);
			}
			IIdentityPublisher identityPublisher;
			var actionResponseWithInitiator = actionResponse as ActionResponseWithInitiator;
			// Responses with an initiator are verified against the tally's processing identity, so
			// these need a tally. GetResolveUpnResponse passes a null tally and therefore gets
			// past this point only with an anonymous response.
			if (actionResponseWithInitiator != null) {
				ValidationUtils.ObjectHasContent(tally, "tally");
				identityPublisher = tally.ProcessingIdentity;
			}
			else {
				var anonymousActionResponse = actionResponse as AnonymousActionResponse;
				// An anonymous response carries its own identity publisher. It is accepted only
				// when one of that publisher's identities has the UPN this channel addressed,
				// which ties the self-supplied identity to the peer that was dialled.
				if (anonymousActionResponse != null) {
					identityPublisher = anonymousActionResponse.RemoteProcessingIdentity;
					var found = false;
					// Every entry in Identities is cast to SolitaryIdentityPublisher by the
					// foreach; the loop stops at the first UPN match.
					foreach (SolitaryIdentityPublisher si in identityPublisher.Identities) {
						if (si.Identity.Upn.Equals(remoteUpn)) {
							found = true;
							break;
						}
					}
					if (!found)
						throw new ValidationException(
							string.Format("The identity of the peer from the IP address \"{0}\" doesn't have the expected UPN \"{1}\".", 
								NetworkingUtils.GetTextualIpAddress(remoteIpAddress), remoteUpn));
				}
				else
					throw new ValidationException(
						string.Format("An action client may process action responses derived from either \"{0}\" or \"{1}\", not of type \"{2}\".", 
						typeof(ActionResponseWithInitiator), typeof(AnonymousActionResponse).FullName, actionResponse.GetType().FullName));
			}
			// The signature is checked on the first frame and on every response that isn't
			// multiframe. In a three-frame multiframe reply only frame one is verified, while a
			// single error or uniframe response is always verified.
			if (isFirstFrame || !(actionResponse is IMultiframeActionResponse))
				actionResponse.VerifySignature(identityPublisher);
		}

		/// <summary>
		/// Records a failure on the stored progress under a write lock and then reports it to the
		/// UI. A SkipProcessingActionRequestException leaves both untouched.
		/// </summary>
		void UpdateActionProgressWhenException(Locator actionProgressLocator, ActionRequest actionRequest, Exception exception)
		{
			ValidationUtils.ObjectHasContent(actionProgressLocator, "actionProgressLocator");
			ValidationUtils.ObjectHasContent(exception, "exception");
			if (exception is SkipProcessingActionRequestException)
				return;
			ActionClientProgress actionProgress;
			var transaction = this.ChannelContext.StorehouseProvider.CreateTransaction();
			var deserializer = default(IDeserializer);
			try {
				actionProgress = transaction.LoadSheaf(actionProgressLocator, StorehouseRealms.ActionProgresses,
					typeof(ActionClientProgress), SheafLocks.Write, out deserializer) as ActionClientProgress;
				if (actionProgress != null) {
					// Only a Pending or Retrying progress is moved to retry or error, using the
					// last attempt's secondary state. In any other state the transaction commits
					// with no change, but the UI is still updated below.
					if (actionProgress.ProcessingState == ActionProcessingStates.Pending || actionProgress.ProcessingState == ActionProcessingStates.Retrying) {
						// actionRequest is null when the failure happened before the request was
						// loaded; the remote UPN passed on is then null too.
						var remoteUpn = (actionRequest != null) ? actionRequest.RecipientUpn : null;
						this.ChannelContext.RecipientAccessStatesManager.UpdateProgressToRetryOrError(actionProgress, exception, actionProgress.LastProcessingAttempt.SecondaryProcessingState);
						ActionClientUtils.AfterUpdateProcessingState(actionProgress, null, remoteUpn, transaction);
					}
				}
				transaction.Commit();
			}
			catch (Exception ex) {
				transaction.Rollback();
				throw ex.PreserveStackTrace();
			}
			// Runs only after a successful commit, and only when the progress record existed.
			if (actionProgress != null) {
				var actionClientHostUpdateUiContext = new ActionClientHostUpdateUiContext(this.ChannelContext.ProcessorConfiguration, 
					actionProgress, actionRequest, null, null, exception, true);
				this.ChannelContext.ActionClientHost.UpdateUi(actionClientHostUpdateUiContext);
			}
		}

		/// <summary>
		/// Looks for an address in this order: the progress's own alternative peer address, the
		/// tally's alternative address, then a stored ephemerid for the fingerprint. The out
		/// parameter ends as the last alternative address examined. For example, if the progress
		/// has a host-name-only address and the tally has none, the host-name address is returned
		/// through out while an ephemerid address may be returned as the result.
		/// </summary>
		Byte[] GetExistingRemoteIpAddress(Locator remoteUpnFingerprint, Tally tally, ActionClientProgress actionProgress, 
			out AlternativePeerAddress alternativePeerAddress)
		{
			ValidationUtils.ObjectHasContent(actionProgress, "actionProgress");
			var buffer = default(Byte[]);
			var container = actionProgress as IAlternativePeerAddressContainer;
			if (container != null) {
				alternativePeerAddress = container.AlternativePeerAddress;
				if (alternativePeerAddress != null) 
					buffer = alternativePeerAddress.GetIpAddressBuffer();
			}
			else
				alternativePeerAddress = null;
			// Reached with no buffer when the progress isn't a container, has no alternative
			// address, or its address yields no bytes; the anonymous path passes a null tally and
			// skips this step.
			if (buffer.NoContent() && tally != null) {
				alternativePeerAddress = tally.AlternativePeerAddress;
				if (alternativePeerAddress != null) 
					buffer = alternativePeerAddress.GetIpAddressBuffer();
			}
			// An address taken from an alternative peer address is returned without consulting the
			// ephemerid.
			if (buffer.HasContent())
				return buffer;
			// Return the remote IP address of an existing ephemerid (which is possibly not yet expired).
			if (remoteUpnFingerprint != null) {
				// Callers passing a null fingerprint (the anonymous path) never reach the
				// ephemerid, so they get an address only from the progress itself.
				var ephemerid = ActionProcessorStorehouseUtils.LoadEphemerid(this.ChannelContext.StorehouseProvider, remoteUpnFingerprint);
				if (ephemerid != null)
					return ephemerid.GetIpAddressBuffer();
			}
			return null;
		}

		/// <summary>
		/// Resolves the UPN's classifier as an unsecured PNRP peer name in the PnrpConsts.Cloud
		/// cloud. Because the name isn't secured, callers authenticate every returned address
		/// before using it. A null result is logged as zero addresses and returned as is.
		/// </summary>
		PeerNameRecordCollection SystemResolvePeerClassifier(Upn remoteUpn)
		{
			ValidationUtils.ObjectHasContent(remoteUpn, "remoteUpn");
			var logManager = LogManager.DebugStartMethod(MethodInfo.GetCurrentMethod());
			try {
				var peerName = new PeerName(remoteUpn.Classifier, PeerNameType.Unsecured);
				var peerNameResolver = new PeerNameResolver();
				var records = peerNameResolver.Resolve(peerName, PnrpConsts.Cloud);
				LogManager.DebugAddFormat("The underlying infrastructure has resolved the remote UPN \"{0}\" (classifier \"{1}\") to {2} IP addresses.",
					remoteUpn, remoteUpn.Classifier, (records != null) ? records.Count : 0);
				return records;
			}
			finally {
				LogManager.DebugEndMethod(logManager);
			}
		}

		/// <summary>
		/// Authenticates one candidate address by sending it a ResolveUpnAnonymousActionRequest and
		/// validating the signed reply. There is no return value: success is the absence of an
		/// exception.
		/// </summary>
		void GetResolveUpnResponse(Locator initiatorUpnFingerprint, Upn remoteUpn, UInt16 overridingProcessingPort, Byte[] remoteIpAddress)
		{
			ValidationUtils.ObjectHasContent(initiatorUpnFingerprint, "initiatorUpnFingerprint");
			ValidationUtils.ObjectHasContent(remoteUpn, "remoteUpn");
			ValidationUtils.ArrayHasContent(remoteIpAddress, "remoteIpAddress");
			LogManager.DebugAddFormat("Attempting to authenticate the remote peer with the UPN \"{0}\" to the IP address \"{1}\".", 
				remoteUpn, NetworkingUtils.GetTextualIpAddress(remoteIpAddress));
			try {
				var serializer = this.ChannelContext.StorehouseProvider.Serializer;
				var configuration = this.ChannelContext.ProcessorConfiguration;
				var steganographicAlg = remoteUpn.UpnAlg.SteganographicAlg;
				var communicationFrameAlg = remoteUpn.UpnAlg.CommunicationFrameAlg;
				var cryptoAlgorithmPool = this.ChannelContext.CryptoAlgorithmPool;
				// The request gets a fresh locator from CryptoUtils.GetLocator(0) and carries the
				// initiator's fingerprint and the remote UPN; its ResponseEncryptionKey is used
				// below to open the reply.
				var actionRequest = new ResolveUpnAnonymousActionRequest(
					CryptoUtils.GetLocator(0),
					cryptoAlgorithmPool.GetMacAlg(),
					cryptoAlgorithmPool.GetAsymmSigningPadding(), 
					serializer.GetHashSerializer(false),
					initiatorUpnFingerprint,
					remoteUpn,
					23040,
					0);
				var coreAlgorithmPool = this.ChannelContext.CoreAlgorithmPool;
				var upnEncryptedEnvelope = coreAlgorithmPool.GetUpnEncryptedEnvelope(remoteUpn.Fingerprint);
				upnEncryptedEnvelope.EncryptedDocumentBlockSize = coreAlgorithmPool.GetActionRequestEnvelopeEncryptedDocumentBlockSize();
				upnEncryptedEnvelope.EncryptableDocument = actionRequest;
				// The request is sealed in a UPN envelope with the remote UPN's symmetric key,
				// which is all the client knows about the peer at this stage.
				byte[] requestBuffer = upnEncryptedEnvelope.SaveToBuffer(null, remoteUpn.SymmEncryptionKey, serializer);
				Byte[] obfuscatedRequest = steganographicAlg.Obfuscate(requestBuffer, remoteUpn.SymmEncryptionKey, remoteUpn.Fingerprint.Value, 0);
				var communicationFrame = new CommunicationFrame(communicationFrameAlg, 
					configuration.CommunicationTimeoutPerBlob, configuration.CommunicationFrameSizeMax);
				// A nonzero overriding port wins; for example 0 falls back to remoteUpn.Port,
				// while 9000 would be used as given.
				UInt16 port = (overridingProcessingPort > 0) ? overridingProcessingPort : remoteUpn.Port;
				var obfuscatedResponse = communicationFrame.SendRequestAndReceiveResponse(remoteIpAddress, port, obfuscatedRequest);
				// The reply is revealed and decrypted with the request's ResponseEncryptionKey
				// rather than the UPN key, so only a peer that could open the request can produce
				// a readable reply.
				var responseBuffer = steganographicAlg.Reveal(obfuscatedResponse, actionRequest.ResponseEncryptionKey, remoteUpn.Fingerprint.Value);
				var deserializer = default(IDeserializer);
				var responseEnvelope = SymmEncryptedEnvelope.LoadFromBuffer(responseBuffer, actionRequest.ResponseEncryptionKey,
					typeof(ActionResponse), out deserializer);
				ValidationUtils.ObjectHasContent(responseEnvelope, "responseEnvelope");
				// A reply in a UPN envelope is refused; only other symmetric envelopes are
				// accepted.
				if (responseEnvelope is UpnEncryptedEnvelope)
					throw new ValidationException(
						string.Format("An action response may not be encrypted in an envelope with the \"{0}\" type.", responseEnvelope.GetType().FullName));
				var actionResponse = responseEnvelope.EncryptableDocument as ActionResponse;
				// isFirstFrame is true, so the signature is always checked. With a null tally, a
				// reply with an initiator fails validation, and an anonymous reply must name
				// remoteUpn among its identities.
				ValidateActionResponse(actionResponse, true, actionRequest.ActionResponseType, null, remoteUpn, remoteIpAddress);
				LogManager.Add(
					string.Format("The remote peer with the UPN \"{0}\" has been authenticated; its IP address is \"{1}\".", 
					remoteUpn, NetworkingUtils.GetTextualIpAddress(remoteIpAddress)));
			}
			catch (Exception ex) {
				// Critical and ordinary failures are both rethrown; the only difference is that
				// ordinary ones add a debug log entry first.
				if (ex.IsCritical())
					throw ex.PreserveStackTrace();
				LogManager.DebugAddFormat("Failed to authenticate the remote peer with the UPN \"{0}\".", remoteUpn);
				throw ex.PreserveStackTrace();
			}
		}

		/// <summary>
		/// Returns the first address in priority order that passes GetResolveUpnResponse. Any
		/// failure inside the try, including the PNRP lookup finding nothing, reaches the caller
		/// wrapped in a ValidationException carrying the common message.
		/// </summary>
		Byte[] ResolveRemoteIpAddressWithPnrp(Locator initiatorUpnFingerprint, Upn remoteUpn, UInt16 overridingProcessingPort)
		{
			ValidationUtils.ObjectHasContent(initiatorUpnFingerprint, "initiatorUpnFingerprint");
			ValidationUtils.ObjectHasContent(remoteUpn, "remoteUpn");
			var logManager = LogManager.DebugStartMethod(MethodInfo.GetCurrentMethod());
			var message = string.Format(
				"Failed to securely resolve the UPN \"{0}\" (classifier \"{1}\"). It's possible that the recipient peer's application is not running.",
				remoteUpn, remoteUpn.Classifier);
			// Holds the failure of the most recently tried address, which becomes the inner
			// exception when every address fails.
			Exception exception = null;
			try {
				var records = SystemResolvePeerClassifier(remoteUpn);
				// An empty or null record set throws here; the outer catch wraps it with the
				// common message.
				if (records.NoContent())
					throw new ValidationException(
						string.Format("The underlying PNRP peer resolver has failed to resolve the UPN \"{0}\" (classifier \"{1}\"). It's possible that the recipient peer's application is not running.",
						remoteUpn, remoteUpn.Classifier));
				// The PNRP has resolved the remote UPN to at least one IP address.
				this.ChannelContext.RecipientAccessStatesManager.ResetOnSuccessfulUpnResolution(remoteUpn.Fingerprint);
				// The first stop checkpoint comes after the lookup has succeeded and the
				// recipient's access state has been reset.
				if (this.StopChannelThread) 
					throw new AbortLongOperationException();
				// Sort the peer IP address by priority.
				var remoteIpAddresses = NetworkingUtils.GetPeerIpAddressesByPriority(records);
				// For example, with three addresses where the first two fail authentication and
				// the third passes, the third address's bytes are returned and the earlier
				// failures are discarded.
				foreach (var remoteIpAddress in remoteIpAddresses) {
					try {
						var ipAddressBuffer = remoteIpAddress.GetAddressBytes();
						GetResolveUpnResponse(initiatorUpnFingerprint, remoteUpn, overridingProcessingPort, ipAddressBuffer);
						return ipAddressBuffer;
					}
					catch (Exception ex) {
						// An abort leaves the loop instead of moving to the next address; the
						// outer catch still wraps it like every other exception from the try.
						if (ex.IsAbort())
							throw ex.PreserveStackTrace();
						// A non-abort failure is kept and the next address is tried after the stop
						// check.
						exception = ex.PreserveStackTrace();
					}
					if (this.StopChannelThread) 
						throw new AbortLongOperationException();
				}
			}
			catch (Exception ex) {
				throw new ValidationException(message, ex);
			}
			finally {
				LogManager.DebugEndMethod(logManager);
			}
			// Reached only when the loop ends without a return, meaning every address failed or
			// the priority list was empty; in the empty case the inner exception is null.
			throw new ValidationException(message, exception);
		}

		/// <summary>
		/// Refuses to run unless the configuration permits UPN resolvers. The PNRP resolution is
		/// bracketed with UpnResolutionLocker Starting and Ended, with Ended in a finally block.
		/// The authenticated address is stored as an ephemerid so that later channels find it
		/// through GetExistingRemoteIpAddress.
		/// </summary>
		Byte[] ResolveRemoteIpAddressWithPnrp(Upn remoteUpn, String remoteEntityName, ActionRequest actionRequest, UInt16 overridingProcessingPort)
		{
			ValidationUtils.ObjectHasContent(remoteUpn, "remoteUpn");
			ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
			// The request kind is checked here because InitiatorUpnFingerprint is read from it
			// below for both request kinds.
			if (actionRequest as ActionRequestWithInitiator == null && actionRequest as AnonymousActionRequest == null)
				throw new ValidationException(
					string.Format("An action client may process only action requests derived from \"{0}\" or from \"{1}\", but it's type is \"{2}\".",
					typeof(ActionRequestWithInitiator).FullName, typeof(AnonymousActionRequest).FullName, actionRequest.GetType().FullName));
			if (!this.ChannelContext.ProcessorConfiguration.UseUpnResolvers) 
				throw new ValidationException(string.Format(
					"The action request with the locator \"{0}\" can't be sent to the action service with the UPN \"{1}\". " +
					"The use of UPN resolvers (like the PNRP) is forbidden, so either ensure that the account with the entity name \"{2}\" (= the remote peer) has a valid alternative peer address, or enable the use of UPN resolvers.",
					actionRequest.InstanceLocator, remoteUpn, remoteEntityName));
			// Ended runs in the finally block, so every Starting is paired with an Ended even when
			// resolution or the ephemerid update throws.
			this.ChannelContext.UpnResolutionLocker.Starting(remoteUpn);
			try {
				var ipAddressBuffer = this.ResolveRemoteIpAddressWithPnrp(actionRequest.InitiatorUpnFingerprint, remoteUpn, 
					overridingProcessingPort);
				// Runs only after an address has been authenticated, so a failed resolution never
				// overwrites a stored ephemerid.
				ActionProcessorStorehouseUtils.UpdateEphemerid(this.ChannelContext.StorehouseProvider, remoteUpn.Fingerprint, ipAddressBuffer,
					actionRequest);
				return ipAddressBuffer;
			}
			finally {
				this.ChannelContext.UpnResolutionLocker.Ended(remoteUpn);
			}
		}

		/// <summary>
		/// Works like the PNRP overload, but the candidate addresses come from a DNS lookup of the
		/// host name. The first address that authenticates is returned, and any failure is wrapped
		/// in a ValidationException with the host name in its message.
		/// </summary>
		Byte[] ResolveRemoteIpAddressWithDns(Locator initiatorUpnFingerprint, Upn remoteUpn, String remoteHostName, UInt16 overridingProcessingPort)
		{
			ValidationUtils.ObjectHasContent(initiatorUpnFingerprint, "initiatorUpnFingerprint");
			ValidationUtils.ObjectHasContent(remoteUpn, "remoteUpn");
			ValidationUtils.TextHasContent(remoteHostName, "remoteHostName");
			var logManager = LogManager.DebugStartMethod(MethodInfo.GetCurrentMethod());
			var message = string.Format(
				"Failed to securely resolve the UPN \"{0}\" (classifier \"{1}\"), using the host name \"{2}\". It's possible that the recipient peer's application is not running.",
				remoteUpn, remoteUpn.Classifier, remoteHostName);
			Exception exception = null;
			try {
				// Resolve the host name in IP addresses.
				var ipAddresses = NetworkingUtils.ResolveUrl(remoteHostName);
				if (ipAddresses.NoContent())
					throw new ValidationException(
						string.Format("The underlying DNS peer resolver has failed to resolve the UPN \"{0}\" (classifier \"{1}\"), using the host name \"{2}\". It's possible that the recipient peer's application is not running.",
						remoteUpn, remoteUpn.Classifier, remoteHostName));
				// The recipient's access state is reset as soon as DNS returns addresses, before
				// any of them has been authenticated.
				this.ChannelContext.RecipientAccessStatesManager.ResetOnSuccessfulUpnResolution(remoteUpn.Fingerprint);
				if (this.StopChannelThread) 
					throw new AbortLongOperationException();
				// Only the count of prioritised addresses is logged, with zero when the list is
				// null.
				var peerIpAdresses = NetworkingUtils.GetPeerIpAddressesByPriority(ipAddresses);
				LogManager.DebugAddFormat("The underlying infrastructure has resolved the remote UPN \"{0}\" (classifier \"{1}\") to {2} IP addresses, using the host name \"{3}\".",
					remoteUpn, remoteUpn.Classifier, (peerIpAdresses != null) ? peerIpAdresses.Count : 0, remoteHostName);
				// Try to authenticate each host, in the order of their priority.
				foreach (var ipAddress in peerIpAdresses) {
					// Each address is tried in turn. An abort stops the loop; any other failure is
					// kept in exception, and the loop moves to the next address after the stop
					// check.
					try {
						var ipAddressBuffer = ipAddress.GetAddressBytes();
						GetResolveUpnResponse(initiatorUpnFingerprint, remoteUpn, overridingProcessingPort, ipAddressBuffer);
						return ipAddressBuffer;
					}
					catch (Exception ex) {
						if (ex.IsAbort())
							throw ex.PreserveStackTrace();
						exception = ex.PreserveStackTrace();
					}
					if (this.StopChannelThread) 
						throw new AbortLongOperationException();
				}
			}
			catch (Exception ex) {
				throw new ValidationException(message, ex);
			}
			finally {
				LogManager.DebugEndMethod(logManager);
			}
			// Reached only when no address authenticated; the last failure, or null for an empty
			// list, becomes the inner exception.
			throw new ValidationException(message, exception);
		}

		/// <summary>
		/// The host name here comes from an alternative peer address, so unlike the PNRP overload
		/// this one doesn't consult UseUpnResolvers. The locker bracketing and the ephemerid update
		/// are the same.
		/// </summary>
		Byte[] ResolveRemoteIpAddressWithDns(Upn remoteUpn, ActionRequest actionRequest, String alternativePeerAddress, 
			UInt16 overridingProcessingPort, Exception exception)
		{
			ValidationUtils.ObjectHasContent(remoteUpn, "remoteUpn");
			ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
			if (actionRequest as ActionRequestWithInitiator == null && actionRequest as AnonymousActionRequest == null)
				throw new ValidationException(
					string.Format("An action client may process only action requests derived from \"{0}\" or from \"{1}\", but it's type is \"{2}\".",
					typeof(ActionRequestWithInitiator).FullName, typeof(AnonymousActionRequest).FullName, actionRequest.GetType().FullName));
			this.ChannelContext.UpnResolutionLocker.Starting(remoteUpn);
			try {
				// The stored alternative host name is combined with the UPN's long and short host
				// labels to form the name passed to DNS.
				var formattedHostName = AlternativePeerAddress.GetFormattedHostName(alternativePeerAddress, 
					remoteUpn.LongHostLabel, remoteUpn.ShortHostLabel);
				var ipAddressBuffer = this.ResolveRemoteIpAddressWithDns(actionRequest.InitiatorUpnFingerprint, remoteUpn, 
					formattedHostName, overridingProcessingPort);
				ActionProcessorStorehouseUtils.UpdateEphemerid(this.ChannelContext.StorehouseProvider, remoteUpn.Fingerprint, 
					ipAddressBuffer, actionRequest);
				return ipAddressBuffer;
			}
			finally {
				this.ChannelContext.UpnResolutionLocker.Ended(remoteUpn);
			}
		}

		/// <summary>
		/// Reads one message from the open socket and reveals it with the request's response key
		/// and the UPN fingerprint. The result must be either a symmetric envelope, opened with the
		/// same key, or a bare ActionResponse. The response is then validated before it is
		/// returned.
		/// </summary>
		ActionResponse ReceiveFrameResponse(ActionRequest actionRequest, Boolean isFirstFrame, Upn remoteUpn, Byte[] remoteIpAddress, 
			CommunicationFrame communicationFrame, Socket socket, Tally tally, IActionClient client, ActionClientContext clientContext)
		{
			ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
			ValidationUtils.ObjectHasContent(remoteUpn, "remoteUpn");
			ValidationUtils.ArrayHasContent(remoteIpAddress, "remoteIpAddress");
			ValidationUtils.ObjectHasContent(communicationFrame, "communicationFrame");
			ValidationUtils.ObjectHasContent(socket, "socket");
			ValidationUtils.ObjectHasContent(client, "client");
			ValidationUtils.ObjectHasContent(clientContext, "clientContext");
			var steganographicAlg = remoteUpn.UpnAlg.SteganographicAlg;
			var obfuscatedResponse = communicationFrame.ReceiveMessage(socket);
			var deserializer1 = default(IDeserializer);
			// The revealed bytes are deserialized as any IDocument, so the type checks below
			// decide which kinds are accepted.
			var obfuscatedDocument = SerializationUtils.LoadFromBuffer(
				steganographicAlg.Reveal(obfuscatedResponse, actionRequest.ResponseEncryptionKey, remoteUpn.Fingerprint.Value),
				typeof(IDocument), out deserializer1);
			// The locator is used only in error messages and is null when the document isn't
			// ILocatable.
			var documentLocator = (obfuscatedDocument as ILocatable) != null ? ((ILocatable)obfuscatedDocument).InstanceLocator : null;
			var actionResponse = (ActionResponse)null;
			var symmEncryptedEnvelope = obfuscatedDocument as SymmEncryptedEnvelope;
			if (symmEncryptedEnvelope != null) {
				var envelope = symmEncryptedEnvelope as SymmEncryptedEnvelope;
				if (envelope == null)
					throw new ValidationException(
						string.Format("The action response with the locator \"{0}\" must be derived from the \"{1}\" type, not from \"{2}\".",
						documentLocator, typeof(SymmEncryptedEnvelope).FullName, obfuscatedDocument.GetType().FullName));
				// UPN envelopes are refused for responses, matching the check in
				// GetResolveUpnResponse.
				if (envelope is UpnEncryptedEnvelope)
					throw new ValidationException(
						string.Format("The action response with the locator \"{0}\" may not be encrypted in an envelope with the \"{1}\" type.",
						documentLocator, envelope.GetType().FullName)); // Ensure that the envelope is not asymmetric.
				var deserializer2 = default(IDeserializer); // The deserializer is useless for storage in our scenario.
				// The return value of LoadFromEnvelope is discarded, and the response is then read
				// from envelope.EncryptableDocument.
				EncryptedEnvelope.LoadFromEnvelope(envelope, actionRequest.ResponseEncryptionKey, typeof(ActionResponse), out deserializer2);
				ValidationUtils.ObjectHasContent(envelope, "responseEnvelope");
				actionResponse = (ActionResponse)envelope.EncryptableDocument;
			}
			else if (obfuscatedDocument is ActionResponse) {
				var response = obfuscatedDocument as ActionResponse;
				if (response == null)
					throw new ValidationException(
						string.Format("The action response with the locator \"{0}\" must be derived from the \"{1}\" type, not from \"{2}\".",
						documentLocator, typeof(ActionResponse).FullName, obfuscatedDocument.GetType().FullName));
				actionResponse = response;
			}
			else
				throw new ValidationException(
					string.Format("The action response with the locator \"{0}\" has the type \"{1}\" instead of being derived from either \"{2}\" or \"{3}\".",
					documentLocator, obfuscatedDocument.GetType().FullName, typeof(SymmEncryptedEnvelope).FullName, typeof(ActionResponse).FullName));
			// The tally is passed through, so responses with an initiator are checked against the
			// tally's identity on the first frame.
			ValidateActionResponse(actionResponse, isFirstFrame, actionRequest.ActionResponseType, tally, remoteUpn, remoteIpAddress);
			// Only responses to requests with an initiator feed the response locator's value into
			// the entropy pool; anonymous responses don't.
			if (actionRequest as ActionRequestWithInitiator != null)
				// Valid responses to action requests with an initiator provide entropy.
				EntropyPool.Add(actionResponse.InstanceLocator.Value);
			return actionResponse;
		}

		/// <summary>
		/// Sends the request and reads exactly one response. The client's processing and the
		/// progress update share one transaction, so the client's storehouse work and the recorded
		/// outcome commit or roll back together.
		/// </summary>
		void SendRequestAndReceiveUniframeResponse(ActionRequest actionRequest, Byte[] obfuscatedRequest,
			Upn remoteUpn, Byte[] remoteIpAddress, CommunicationFrame communicationFrame, Socket socket, Tally tally, 
			ProcessResponseMethodInfo processResponseMethodInfo, IActionClient client, ActionClientContext clientContext)
		{
			ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
			ValidationUtils.ArrayHasContent(obfuscatedRequest, "obfuscatedRequest");
			ValidationUtils.ObjectHasContent(remoteUpn, "remoteUpn");
			ValidationUtils.ArrayHasContent(remoteIpAddress, "remoteIpAddress");
			ValidationUtils.ObjectHasContent(communicationFrame, "communicationFrame");
			ValidationUtils.ObjectHasContent(socket, "socket");
			ValidationUtils.ObjectHasContent(client, "client");
			ValidationUtils.ObjectHasContent(clientContext, "clientContext");
			ValidationUtils.ObjectHasContent(processResponseMethodInfo, "processResponseMethodInfo");
			// The request is sent on the socket created by UpdateAndProcessRequest, which also
			// closes it.
			communicationFrame.SendMessage(socket, obfuscatedRequest);
			var actionResponse = this.ReceiveFrameResponse(actionRequest, true, remoteUpn, remoteIpAddress, communicationFrame, socket, tally,
				client, clientContext);
			var actionProgress = clientContext.ActionProgress;
			var transaction = this.ChannelContext.StorehouseProvider.CreateTransaction();
			try {
				// The transaction is exposed to the client through the context only while
				// ProcessResponse runs, and the finally block clears it again, even on failure.
				clientContext.Transaction = transaction;
				client.ProcessResponse(actionResponse, clientContext, processResponseMethodInfo);
				var errorActionResponse = actionResponse as ErrorActionResponse;
				// An ErrorActionResponse counts as a failed attempt and anything else counts as
				// success; the response's secondary state is recorded on the progress as well.
				this.ChannelContext.RecipientAccessStatesManager.UpdateProgress(actionProgress, (errorActionResponse == null), true,
					errorActionResponse, true, actionResponse.SecondaryProcessingState);
				ActionClientUtils.AfterUpdateProcessingState(actionProgress, errorActionResponse, clientContext.RemoteUpn, transaction);
				transaction.Commit();
			}
			catch (Exception ex) {
				transaction.Rollback();
				throw ex.PreserveStackTrace();
			}
			finally {
				clientContext.Transaction = null;
			}
			// The UI is updated only after a successful commit; on rollback the exception leaves
			// before this point.
			var actionClientHostUpdateUiContext = new ActionClientHostUpdateUiContext(this.ChannelContext.ProcessorConfiguration, 
				actionProgress, actionRequest, clientContext.UpdateRequestContext, actionResponse, null, true);
			clientContext.ActionClientHost.UpdateUi(actionClientHostUpdateUiContext);
		}
			
		/// <summary>
		/// Sends once and then receives frames until one arrives that isn't an
		/// IMultiframeActionResponse or is an error. Each frame is validated, handed to the client
		/// and reflected in the progress and UI as described below.
		/// </summary>
		void SendRequestAndReceiveMultiframeResponse(ActionRequest actionRequest, Byte[] obfuscatedRequest,
			Upn remoteUpn, Byte[] remoteIpAddress, CommunicationFrame communicationFrame, Socket socket, Tally tally,
			ProcessResponseMethodInfo processResponseMethodInfo, ProcessLastFrameResponseMethodInfo processLastFrameResponseMethodInfo, 
			IActionClient client, ActionClientContext clientContext)
		{
			ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
			ValidationUtils.ArrayHasContent(obfuscatedRequest, "obfuscatedRequest");
			ValidationUtils.ObjectHasContent(remoteUpn, "remoteUpn");
			ValidationUtils.ArrayHasContent(remoteIpAddress, "remoteIpAddress");
			ValidationUtils.ObjectHasContent(communicationFrame, "communicationFrame");
			ValidationUtils.ObjectHasContent(socket, "socket");
			ValidationUtils.ObjectHasContent(client, "client");
			ValidationUtils.ObjectHasContent(clientContext, "clientContext");
			ValidationUtils.ObjectHasContent(processResponseMethodInfo, "processResponseMethodInfo");
			// Started before sending; its PassedSeconds(2) check lets intermediate frames update
			// the UI between the forced updates on the first and last frame.
			var chronometer = new Chronometer();
			chronometer.Start();
			communicationFrame.SendMessage(socket, obfuscatedRequest);
			var steganographicAlg = remoteUpn.UpnAlg.SteganographicAlg;
			var actionProgress = clientContext.ActionProgress;
			var isFirstFrame = true;
			var continueReceivingFrames = true;
			while (continueReceivingFrames) {
				var actionResponse = this.ReceiveFrameResponse(actionRequest, isFirstFrame, remoteUpn, remoteIpAddress, communicationFrame,
					socket, tally, client, clientContext);
				// For example, a first frame that is multiframe keeps the loop going, while an
				// ErrorActionResponse ends it even when it also implements
				// IMultiframeActionResponse.
				var isLastFrame = !(actionResponse is IMultiframeActionResponse) || actionResponse is ErrorActionResponse;
				if (isLastFrame) 
					continueReceivingFrames = false;
				// A LastFrameActionResponse goes to ProcessLastFrameResponse with the last-frame
				// method info, which InstantiateClient may have left null.
				if (!(actionResponse is LastFrameActionResponse)) {
					// Only the first frame is processed inside a transaction of its own; later
					// frames call ProcessResponse while the context has no transaction set.
					if (isFirstFrame) {
						var transaction = this.ChannelContext.StorehouseProvider.CreateTransaction();
						try {
							clientContext.Transaction = transaction;
							client.ProcessResponse(actionResponse, clientContext, processResponseMethodInfo);
							transaction.Commit();
						}
						catch (Exception ex) {
							transaction.Rollback();
							throw ex.PreserveStackTrace();
						}
						finally {
							clientContext.Transaction = null;
						}
					}
					else 
						client.ProcessResponse(actionResponse, clientContext, processResponseMethodInfo);
				}
				else 
					client.ProcessLastFrameResponse(actionRequest, (LastFrameActionResponse)actionResponse, clientContext, 
						processLastFrameResponseMethodInfo);
				// The stop flag is checked after each frame has been processed, so an abort in
				// mid-stream keeps the effects of the frames already handled.
				if (this.StopChannelThread) {
					if (actionResponse is IMultiframeActionResponse)
						LogManager.DebugAddFormat(
							"The action client channel has stopped processing the multiframe response for the action request with the locator \"{0}\" and the type \"{1}\".",
							actionRequest.InstanceLocator, actionRequest.GetType().FullName);
					throw new AbortLongOperationException();
				}
				// The progress is updated on the first frame and on the last frame only. Here
				// AfterUpdateProcessingState receives the storehouse provider rather than a
				// transaction.
				if (isFirstFrame || !continueReceivingFrames) {
					var errorActionResponse = actionResponse as ErrorActionResponse;
					this.ChannelContext.RecipientAccessStatesManager.UpdateProgress(actionProgress, (errorActionResponse == null), 
						true, errorActionResponse, !continueReceivingFrames, actionResponse.SecondaryProcessingState);
					ActionClientUtils.AfterUpdateProcessingState(actionProgress, errorActionResponse, clientContext.RemoteUpn, 
						this.ChannelContext.StorehouseProvider);
				}
				// The first and last frames force a UI update; any other frame updates the UI only
				// when the chronometer check passes.
				var mustUpdateUi = isFirstFrame || !continueReceivingFrames;
				if (mustUpdateUi || chronometer.PassedSeconds(2)) {
					var actionClientHostUpdateUiContext = new ActionClientHostUpdateUiContext(this.ChannelContext.ProcessorConfiguration, 
						actionProgress, actionRequest, clientContext.UpdateRequestContext, actionResponse, null, mustUpdateUi);
					clientContext.ActionClientHost.UpdateUi(actionClientHostUpdateUiContext);
				}
				// Cleared after the first pass, so later frames skip signature verification and
				// the first-frame transaction.
				isFirstFrame = false;
			}
		}

		/// <returns>  A Boolean value indicating whether the action request must be processed or not. </returns>
		Boolean UpdateActionRequest(ActionRequest actionRequest, IActionClient client, ActionClientContext clientContext, 
			UpdateRequestMethodInfo updateRequestMethodInfo)
		{
			ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
			ValidationUtils.ObjectHasContent(client, "client");
			ValidationUtils.ObjectHasContent(clientContext, "clientContext");
			// Requests without NeedsUpdateBeforeSending are sent unchanged, with no transaction
			// and no client call.
			if (!actionRequest.NeedsUpdateBeforeSending)
				return true;
			ValidationUtils.ObjectHasContent(updateRequestMethodInfo, "updateRequestMethodInfo");
			var actionProgress = clientContext.ActionProgress;
			var transaction = this.ChannelContext.StorehouseProvider.CreateTransaction();
			try {
				// The client works inside the transaction. When it returns true, its changes are
				// committed and the caller goes on to send the request.
				var mustProcess = client.UpdateActionRequest(actionRequest, clientContext, transaction, updateRequestMethodInfo);
				if (mustProcess) {
					transaction.Commit();
					return true;
				}
				// When the client declines, the progress is updated with no error, reusing the
				// last attempt's secondary state, and the change is committed with the client's
				// work. The UI is updated and false makes the caller return without sending.
				this.ChannelContext.RecipientAccessStatesManager.UpdateProgress(actionProgress, true, false, null, true, 
					actionProgress.LastProcessingAttempt.SecondaryProcessingState);
				ActionClientUtils.AfterUpdateProcessingState(actionProgress, null, clientContext.RemoteUpn, transaction);
				transaction.Commit();
			}
			catch (Exception ex) {
				transaction.Rollback();
				throw ex.PreserveStackTrace();
			}
			var actionClientHostUpdateUiContext = new ActionClientHostUpdateUiContext(this.ChannelContext.ProcessorConfiguration, 
				actionProgress, actionRequest, clientContext.UpdateRequestContext, null, null, true);
			clientContext.ActionClientHost.UpdateUi(actionClientHostUpdateUiContext);
			return false;
		}

		/// <summary>
		/// Owns the socket for the exchange: the socket is created here and closed in finally,
		/// whether the request is skipped by the update step, processed, or fails. Every failure is
		/// rethrown wrapped in a ValidationException that names the request and the UPN.
		/// </summary>
		void UpdateAndProcessRequest(ActionRequest actionRequest, Upn remoteUpn, Byte[] remoteIpAddress, Tally tally, ISerializer serializer,
			IActionClient client, ActionClientContext clientContext, UpdateRequestMethodInfo updateRequestMethodInfo, 
			ProcessResponseMethodInfo processResponseMethodInfo, ProcessLastFrameResponseMethodInfo processLastFrameResponseMethodInfo)
		{
			ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
			ValidationUtils.ObjectHasContent(remoteUpn, "remoteUpn");
			ValidationUtils.ArrayHasContent(remoteIpAddress, "remoteIpAddress");
			ValidationUtils.ObjectHasContent(serializer, "serializer");
			ValidationUtils.ObjectHasContent(client, "client");
			ValidationUtils.ObjectHasContent(clientContext, "clientContext");
			ValidationUtils.ObjectHasContent(processResponseMethodInfo, "processResponseMethodInfo");
			Socket socket = null;
			try {
				// When the update step declines, the method returns before any envelope or socket
				// is created; CloseSocket then runs with a null socket.
				if (!this.UpdateActionRequest(actionRequest, client, clientContext, updateRequestMethodInfo))
					return;
				// If the requesting identity is unknown, encrypt the action request and the response with the UPN encryption key.
				var coreAlgorithmPool = this.ChannelContext.CoreAlgorithmPool;
				// Without a tally the request is sealed in a UPN envelope under the UPN's
				// symmetric key. With a tally it goes in an asymmetric envelope addressed to the
				// tally's processing identity.
				var envelope = (tally == null) ? (EncryptedEnvelope)coreAlgorithmPool.GetUpnEncryptedEnvelope(remoteUpn.Fingerprint) :
					(EncryptedEnvelope)coreAlgorithmPool.GetAsymmEncryptedEnvelope();
				envelope.EncryptedDocumentBlockSize = coreAlgorithmPool.GetActionRequestEnvelopeEncryptedDocumentBlockSize();
				envelope.EncryptableDocument = actionRequest;
				// The key object matches the envelope chosen above: the UPN symmetric key for the
				// UPN envelope, the processing identity for the asymmetric one.
				var encryptionKey = (tally == null) ? remoteUpn.SymmEncryptionKey : (Object)tally.ProcessingIdentity;
				var requestBuffer = envelope.SaveToBuffer(null, encryptionKey, serializer);
				// Send the action request and get the response.
				var configuration = this.ChannelContext.ProcessorConfiguration;
				var steganographicAlg = remoteUpn.UpnAlg.SteganographicAlg;
				var communicationFrameAlg = remoteUpn.UpnAlg.CommunicationFrameAlg;
				var obfuscatedRequest = steganographicAlg.Obfuscate(requestBuffer, remoteUpn.SymmEncryptionKey, remoteUpn.Fingerprint.Value, 0);
				var communicationFrame = new CommunicationFrame(communicationFrameAlg, 
					configuration.CommunicationTimeoutPerBlob, configuration.CommunicationFrameSizeMax);
				// Only the tally's alternative address can override the port. For example,
				// ProcessingPort 0, or no tally, falls back to remoteUpn.Port.
				var processorPort = (tally != null && tally.AlternativePeerAddress != null) ? tally.AlternativePeerAddress.ProcessingPort : (UInt16)0;
				var port = (processorPort > 0) ? processorPort : remoteUpn.Port;
				// The socket is assigned before anything else can throw, so the finally block
				// closes it in every later failure.
				socket = communicationFrame.CreateSocketForSendMessage(remoteIpAddress, port);
				// Check if the communication cache size must be extended (along with the socket receive cache size).
				if (actionRequest.ActionResponseRequiresLargeCommunicationCacheSize && configuration.LargeCommunicationCacheSize > 0) 
					socket.ReceiveBufferSize = configuration.LargeCommunicationCacheSize;
				// Requests that don't implement IActionRequestWithMultiframeResponse take the
				// single-response path.
				if (!(actionRequest is IActionRequestWithMultiframeResponse))
					this.SendRequestAndReceiveUniframeResponse(actionRequest, obfuscatedRequest, remoteUpn, remoteIpAddress, communicationFrame,
						socket, tally, processResponseMethodInfo, client, clientContext);
				else
					this.SendRequestAndReceiveMultiframeResponse(actionRequest, obfuscatedRequest, remoteUpn, remoteIpAddress, 
						communicationFrame, socket, tally, processResponseMethodInfo, processLastFrameResponseMethodInfo, client, clientContext);
				LogManager.DebugAddFormat("The action response associated to the action request with the locator \"{0}\" and the type \"{1}\", received from the service with the UPN \"{2}\", has been successfully processed.", actionRequest.InstanceLocator,
					actionRequest.GetType().FullName, remoteUpn);
			}
			catch (Exception ex) {
				// Every failure inside the try, including one from the update step, is rewrapped
				// with the request's locator, type and UPN.
				throw new ValidationException(string.Format(
					"Failed to process the action response associated to the action request with the locator \"{0}\" and the type \"{1}\", received from the service with the UPN \"{2}\".",
					actionRequest.InstanceLocator, actionRequest.GetType().FullName, remoteUpn),
					ex.PreserveStackTrace());
			}
			finally {
				NetworkingUtils.CloseSocket(socket);
			}
		}

		/// <summary>
		/// Checks the request kind and the tally it requires, builds the client context, creates
		/// the client and hands everything to UpdateAndProcessRequest.
		/// </summary>
		void ProcessRequest(ActionRequest actionRequest, ActionClientProgress actionProgress, Upn remoteUpn, Byte[] remoteIpAddress, 
			Tally tally, ISerializer serializer)
		{
			ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
			ValidationUtils.ObjectHasContent(actionProgress, "actionProgress");
			ValidationUtils.ObjectHasContent(remoteUpn, "remoteUpn");
			ValidationUtils.ArrayHasContent(remoteIpAddress, "remoteIpAddress");
			ValidationUtils.ObjectHasContent(serializer, "serializer");
			// A request with an initiator requires a tally; an anonymous one is accepted without
			// it, and any other kind is refused.
			if (actionRequest as ActionRequestWithInitiator != null) 
				ValidationUtils.ObjectHasContent(tally, "tally");
			else if (actionRequest as AnonymousActionRequest == null) 
				throw new ValidationException(
					string.Format("An action client may process only action requests derived from \"{0}\" or from \"{1}\", but it's type is \"{2}\".",
					typeof(ActionRequestWithInitiator).FullName, typeof(AnonymousActionRequest).FullName, actionRequest.GetType().FullName));
			LogManager.DebugAddFormat("Attempting to send the action request with the locator \"{0}\" and the type \"{1}\", to the service with the UPN \"{2}\", to the IP address \"{3}\".",
				actionRequest.InstanceLocator, actionRequest.GetType().FullName, remoteUpn, NetworkingUtils.GetTextualIpAddress(remoteIpAddress));
			// The context gives the client the storehouse, configuration, serializer, request,
			// progress, tally, remote UPN and address, response key and host.
			var clientContext = new ActionClientContext(this.ChannelContext.StorehouseProvider, this.ChannelContext.ProcessorConfiguration, 
				this.ChannelContext.StorehouseProvider.Serializer, actionRequest, actionProgress, tally, remoteUpn, remoteIpAddress, 
				actionRequest.ResponseEncryptionKey, this.ChannelContext.ActionClientHost);
			// The processing method of the response can't be null.
			UpdateRequestMethodInfo updateRequestMethodInfo;
			ProcessResponseMethodInfo processResponseMethodInfo;
			ProcessLastFrameResponseMethodInfo processLastFrameResponseMethodInfo;
			// When no response processor is registered for the response type, InstantiateClient
			// throws before anything is sent.
			var client = this.InstantiateClient(actionRequest.GetType(), actionRequest.ActionResponseType,
				out updateRequestMethodInfo, out processResponseMethodInfo, out processLastFrameResponseMethodInfo);
			this.UpdateAndProcessRequest(actionRequest, remoteUpn, remoteIpAddress, tally, serializer, client, clientContext,
				updateRequestMethodInfo, processResponseMethodInfo, processLastFrameResponseMethodInfo);
			// Checks the context's transaction after processing returns.
			if (clientContext.Transaction != null && clientContext.Transaction.IsOpen)
				throw new ValidationException(
					"The action request was processed, but the transaction is still open. Storehouse timeouts may occur.");
		}
		
		/// <summary>
		/// Uses a known address first. When that attempt fails for reasons that could come from a
		/// stale address, it resolves the UPN once more and retries a single time. An address that
		/// was resolved during this call is never resolved again.
		/// </summary>
		void ResolveUpnAndProcessRequestWithInitiator(ActionRequestWithInitiator actionRequest, ActionClientProgress actionProgress, 
			Tally tally)
		{
			ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
			ValidationUtils.ObjectHasContent(actionProgress, "actionProgress");
			ValidationUtils.ObjectHasContent(tally, "tally");
			var remoteUpn = actionRequest.RecipientUpn;
			// It is unsafe to allow the action request to process its expiry date, because that date could be re-iterated in the past again.
			actionRequest.HasExpired(tally.ActionRequestValidity, true);
			AlternativePeerAddress alternativePeerAddress;
			var remoteIpAddress = this.GetExistingRemoteIpAddress(remoteUpn.Fingerprint, tally, actionProgress, out alternativePeerAddress);
			// For example, an alternative address with ProcessingPort 0 gives an override of 0, so
			// the UPN's port is used for authentication.
			var overridingProcessingPort = (alternativePeerAddress != null) ? alternativePeerAddress.ProcessingPort : (UInt16)0;
			var alreadyResolved = false;
			// With no known address, DNS is used when the alternative address carries a host name,
			// and PNRP is used otherwise.
			if (remoteIpAddress.NoContent()) {
				if (alternativePeerAddress != null && alternativePeerAddress.HasHostName()) 
					remoteIpAddress = this.ResolveRemoteIpAddressWithDns(remoteUpn, actionRequest, alternativePeerAddress.GetHostName(),
						overridingProcessingPort, null);
				else
					remoteIpAddress = this.ResolveRemoteIpAddressWithPnrp(remoteUpn, tally.EntityName, actionRequest, overridingProcessingPort);
				alreadyResolved = true;
			}
			var reResolve = false;
			try {
				this.ProcessRequest(actionRequest, actionProgress, remoteUpn, remoteIpAddress, tally, 
					this.ChannelContext.StorehouseProvider.Serializer);
			}
			catch (Exception ex) {
				// Each early rethrow below marks a case where a second resolution can't help:
				// abort, expiry, a service-side error, an address just resolved, or a fixed
				// alternative IP address.
				if (ex.IsAbort()) 
					throw ex.PreserveStackTrace();
				// If the action request has expired, do not attempt to re-resolve its UPN, because the current UPN host must be correct.
				if (ex.HasException<HasExpiredException>()) 
					throw ex.PreserveStackTrace();
				// If the exception isn't related to communication but to a special service exception, do not attempt to re-resolve the UPN.
				if (ex.HasException<CrossServiceException>()) 
					throw ex.PreserveStackTrace();
				// If the UPN has just been resolved, do not resolve it again.
				if (alreadyResolved) 
					throw ex.PreserveStackTrace();
				// A fixed alternative IP address can't be re-resolved.
				if (alternativePeerAddress != null && alternativePeerAddress.HasIpAddress())
					throw new ValidationException(
						string.Format(
						"The action client could not successfully send the action request with the locator \"{0}\" to the action service with the UPN \"{1}\". " +
						"The alternative peer resolution is active for the remote peer, so ensure that the account with the entity name \"{2}\" (= the remote peer) has a valid alternative peer address. " +
						"You could also try to remove the alternative peer address from the account in order to allow the PNRP to resolve the UPN.",
						actionRequest.InstanceLocator, remoteUpn, tally.EntityName), ex);
				// Socket failures are expected when an address is stale, so only other failures
				// are logged before the retry.
				if (!ex.HasException<SocketException>())
					LogManager.Add(ex);
				reResolve = true;
			}
			// Resolution uses the same DNS or PNRP choice as above; a failure of this second
			// attempt reaches the caller unchanged.
			if (reResolve) {
				if (alternativePeerAddress != null && alternativePeerAddress.HasHostName()) 
					remoteIpAddress = this.ResolveRemoteIpAddressWithDns(remoteUpn, actionRequest, alternativePeerAddress.GetHostName(),
						overridingProcessingPort, null);
				else
					remoteIpAddress = this.ResolveRemoteIpAddressWithPnrp(remoteUpn, tally.EntityName, actionRequest, overridingProcessingPort);
				this.ProcessRequest(actionRequest, actionProgress, remoteUpn, remoteIpAddress, tally, 
					this.ChannelContext.StorehouseProvider.Serializer);
			}
		}

		/// <summary>
		/// Handles a request without an initiator. Only the progress's own alternative address is
		/// consulted (no tally, no ephemerid), and a failed send isn't retried with a new
		/// resolution.
		/// </summary>
		void ResolveUpnAndProcessAnonymousRequest(AnonymousActionRequest actionRequest, ActionClientProgress actionProgress)
		{
			ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
			ValidationUtils.ObjectHasContent(actionProgress, "actionProgress");
			// Expiry is checked with the fixed value 23040 instead of a tally setting, since
			// anonymous requests have no tally.
			actionRequest.HasExpired(23040, true);
			var remoteUpn = actionRequest.RecipientUpn;
			AlternativePeerAddress alternativePeerAddress;
			var remoteIpAddress = this.GetExistingRemoteIpAddress(null, null, actionProgress, out alternativePeerAddress);
			// Try to resolve the existing remote UPN again.
			if (remoteIpAddress.NoContent()) {
				// When no address was found, DNS is used if the alternative address has a host
				// name and PNRP otherwise; PNRP gets a null entity name for its error message.
				var overridingProcessingPort = (alternativePeerAddress != null) ? alternativePeerAddress.ProcessingPort : (UInt16)0;
				if (alternativePeerAddress != null && alternativePeerAddress.HasHostName()) 
					remoteIpAddress = this.ResolveRemoteIpAddressWithDns(remoteUpn, actionRequest, alternativePeerAddress.GetHostName(),
						overridingProcessingPort, null);
				else
					remoteIpAddress = this.ResolveRemoteIpAddressWithPnrp(remoteUpn, null, actionRequest, overridingProcessingPort);
			}
			this.ProcessRequest(actionRequest, actionProgress, remoteUpn, remoteIpAddress, null, 
				this.ChannelContext.StorehouseProvider.Serializer);
		}

		/// <summary>
		/// Reads the progress, the request and, when needed, the tally in one transaction and
		/// commits it before any network work starts. It then sends by request kind. When a failure
		/// occurs after the progress has been loaded, it is recorded on the progress, and in every
		/// case the exception is rethrown.
		/// </summary>
		void ResolveUpnAndProcessRequest()
		{
			var request = default(ActionRequest);
			var progress = default(ActionClientProgress);
			var tally = default(Tally);
			var logManager = LogManager.DebugStartMethod(MethodInfo.GetCurrentMethod());
			try {
				var transaction = this.ChannelContext.StorehouseProvider.CreateTransaction();
				try {
					// Select the action request progress with the specified locator.
					var actionRequestLocatorFilter = new SpeckleFilter("ActionClientProgress.ReferredActionRequestLocator#9", this.RequestLocator);
					var deserializer = default(IDeserializer);
					// The progress is the first sheaf of any type derived from
					// ActionClientProgress whose referred request locator equals this channel's
					// locator; a missing one fails the validation below.
					progress = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(ActionClientProgress), false), 
						new SpeckleFilters(actionRequestLocatorFilter), StorehouseRealms.ActionProgresses, SheafLocks.Read, 
						out deserializer) as ActionClientProgress;
					ValidationUtils.ObjectHasContent(progress, "progress");
					// It is unsafe to allow the action request progress to process its expiry date, because that date could be re-iterated in the past again.
					progress.HasExpired(0, true);
					// A progress that is neither Pending nor Retrying needs no work; the method
					// returns quietly and ChannelFinished still fires.
					if (progress.ProcessingState != ActionProcessingStates.Pending && progress.ProcessingState != ActionProcessingStates.Retrying) {
						transaction.Commit();
						return;
					}
					// The retry schedule is consulted unless the pending request sets
					// IgnoreScheduler; a refusal only logs, leaving the progress for a later
					// channel.
					if (!this.PendingRequest.IgnoreScheduler && !this.ChannelContext.RecipientAccessStatesManager.ScheduleAllowsProcessing(progress)) {
						transaction.Commit();
						LogManager.DebugAddFormat(
							"The retry schedules don't allow the action client to process the action request with the type \"{0}\" and the locator \"{1}\" associated to the document with the locator \"{2}\". A processing attempt will be made later.", 
							progress.ReferredActionRequestTypeName, progress.ReferredActionRequestLocator, progress.ReferredSheafLocator);
						return;
					}
					// Select the action request with the specified locator.
					request = transaction.LoadSheaf(this.RequestLocator, StorehouseRealms.ActionRequestsToSend, typeof(ActionRequest), SheafLocks.Read, 
						out deserializer) as ActionRequest;
					ValidationUtils.ObjectHasContent(request, "actionRequest");
					if (request is ActionRequestWithInitiator) {
						// Select the tally associated to the action reciepient.
						var referredUpnFingerprintFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", request.RecipientUpnFingerprint);
						// The tally is the processing-identity container whose UPN fingerprint
						// equals the request's recipient fingerprint; only requests with an
						// initiator need it.
						tally = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Tally), false), 
							new SpeckleFilters(referredUpnFingerprintFilter), StorehouseRealms.ProcessingIdentityContainers, 
							SheafLocks.Read, out deserializer) as Tally;
						ValidationUtils.ObjectHasContent(tally, "tally");
					}
					// Committed before any resolution or sending, so the storehouse transaction
					// doesn't span the network exchange.
					transaction.Commit();
				}
				catch (Exception ex) {
					transaction.Rollback();					
					throw ex.PreserveStackTrace();
				}
				// Send the action request.
				var actionRequestWithInitiator = request as ActionRequestWithInitiator;
				// The request kind picks the path; a request of any other kind throws, and the
				// catch below records that on the progress.
				if (actionRequestWithInitiator != null) 
					this.ResolveUpnAndProcessRequestWithInitiator(actionRequestWithInitiator, progress, tally);
				else {
					var anonymousActionRequest = request as AnonymousActionRequest;
					if (anonymousActionRequest != null)
						this.ResolveUpnAndProcessAnonymousRequest(anonymousActionRequest, progress);
					else
						throw new ValidationException(
							string.Format("An action client may process only action requests derived from \"{0}\" or from \"{1}\", but it's type is \"{2}\".",
							typeof(ActionRequestWithInitiator).FullName, typeof(AnonymousActionRequest).FullName, request.GetType().FullName));
				}
			}
			catch (Exception ex) {
				// Aborts skip the progress update and the revocation check.
				if (ex.IsAbort()) 
					throw ex.PreserveStackTrace();
				// When the failure happened before the progress was loaded, nothing is recorded;
				// the exception is still rethrown.
				if (progress != null) {
					if (progress.InstanceLocator != null)
						// Update the action progress with an error state.
						this.UpdateActionProgressWhenException(progress.InstanceLocator, request, ex);
					// When the failure indicates a revoked service vault, the tally is updated and
					// the host is told about the recipient UPN.
					if (request != null)
						// Disable the remote UPN if the response is VaultRevoked.
						if (ActionProcessorStorehouseUtils.UpdateTallyIfRevokedServiceVault(this.ChannelContext.StorehouseProvider, request, ex))
							this.ChannelContext.ActionClientHost.UpdateUiRevokedServiceVault(request.RecipientUpn);
				}
				throw ex.PreserveStackTrace();
			}
			finally {
				LogManager.DebugEndMethod(logManager);
			}
		}
		
		/// <summary>
		/// Entry point of the channel thread. Non-critical failures and aborts are logged and
		/// absorbed, critical ones are rethrown, and ChannelFinished runs from the finally block in
		/// every case.
		/// </summary>
		void ChannelThreadHandler()
		{
			try {
				LogManager.DebugAddFormat(
					"An action client channel was started for the action request locator \"{0}\".",
					this.RequestLocator);
				this.ResolveUpnAndProcessRequest();
				LogManager.DebugAddFormat(
					"The action client channel for the action request locator \"{0}\" has finished processing.",
					this.RequestLocator);
			}
			catch (Exception ex) {
				if (ex.IsCritical())
					throw ex.PreserveStackTrace();
				if (ex.IsAbort()) 
					LogManager.DebugAddFormat(
						"The action client channel for the action request locator \"{0}\" has been aborted.",
						this.RequestLocator);
				else
					LogManager.Add(
						string.Format("The action client channel has failed to process the action request with the locator \"{0}\".",
						this.RequestLocator), ex);
			}
			finally {
				// The callback has its own try so that a non-critical failure in it is logged
				// instead of escaping the thread.
				try {
					this.ChannelFinished(this.RequestLocator);
				}
				catch (Exception ex) {
					if (ex.IsCritical())
						throw ex.PreserveStackTrace();
					LogManager.Add(ex);
				}
			}
		}

		/// <summary>
		/// Called only from the constructor, once all fields are set.
		/// </summary>
		void Start()
		{
			this.ChannelThread = new Thread(this.ChannelThreadHandler);
			// A foreground thread, so a running channel keeps the process alive until its handler
			// returns.
			this.ChannelThread.IsBackground = false;
			this.ChannelThread.Start();
		}
		
		#endregion
		
		#region Public methods
		//==========================================================================================
		// Public methods
		//==========================================================================================

		public void Stop()
		{
			// Returns at once. The thread sees the flag only at its checkpoints (after a resolver
			// returns addresses, between candidate addresses and after each multiframe frame), and
			// nothing here interrupts a send or receive already in progress.
			this.StopChannelThread = true;
		}
		
		#endregion
	}
}
