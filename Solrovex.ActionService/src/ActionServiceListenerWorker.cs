using Solrovex.ActionProcessor;
using Solrovex.Cloning;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Kernel;
using Solrovex.Networking;
using Solrovex.PeerDocuments;
using Solrovex.Serialization;
using Solrovex.Storehouse;
using System;
using System.Net.Sockets;
using System.Threading;


namespace Solrovex.ActionService;


/// <summary>
/// Handles one accepted connection: receives a single framed request, reveals and decrypts it, runs
/// the matching service and sends one or more response frames, then closes the socket and reports
/// completion by instance id.
/// </summary>
public class ActionServiceListenerWorker
{
  //*******************************************************************


  private ActionServiceListenerWorkerContext WorkerContext = null;

  /// <summary>
  /// Separate locks guard the stop flag and the current locator because Stop and StopRequests are
  /// called from other threads while the request is processed.
  /// </summary>
  private readonly object StopProcessingLock = new();
  private bool _StopProcessing = false;

  private readonly object CurrentRequestLocatorLock = new();
  private Locator _CurrentRequestLocator = null;

  private ListenerWorkerFinishedDelegate ListenerWorkerFinished = null;

  private long _InstanceId = 0;


  //*******************************************************************


  protected ActionServiceListenerWorker( )
  {
  }

  //*******************************************************************


  public ActionServiceListenerWorker
    (
    long instanceId,
    ActionServiceListenerContext listenerContext,
    Socket requestSocket,
    byte[] initiatorIpAddress,
    ListenerWorkerFinishedDelegate listenerWorkerFinished
    )
  {
  InstanceId = instanceId;
  ActionServiceListenerWorkerContext workerContext = new(
    listenerContext,
    requestSocket,
    initiatorIpAddress);
  // The worker keeps a deep copy of its context, so changes made while processing stay with this
  // worker.
  WorkerContext = Cloner.Deep(workerContext);
  ListenerWorkerFinished = listenerWorkerFinished;
  }

  //*******************************************************************


  private bool StopProcessing
  {
  get
    {
    lock(StopProcessingLock) return _StopProcessing;
    }

  set
    {
    lock(StopProcessingLock) _StopProcessing = value;
    }
  }

  //*******************************************************************


  private Locator CurrentRequestLocator
  {
  get
    {
    lock(CurrentRequestLocatorLock) return _CurrentRequestLocator;
    }

  set
    {
    lock(CurrentRequestLocatorLock) _CurrentRequestLocator = value;
    }
  }

  //*******************************************************************


  public long InstanceId
  {
  get
    {
    return _InstanceId;
    }

  protected set
    {
    // Instance ids must be non-negative.
    ValidationUtils.Integer(value, 0, long.MaxValue, nameof(InstanceId));
    _InstanceId = value;
    }
  }

  //*******************************************************************


  private static void TimingAttackProtection
    (
    long processingStartTicks,
    double timingAttackProtectionRoundoff
    )
  {
  // The roundoff is in seconds and must lie between 0.01 and 1.
  ValidationUtils.Real(timingAttackProtectionRoundoff, 0.01, 1,
    nameof(timingAttackProtectionRoundoff));

  // Do nothing if the high resolution clock is not monotonically increasing.

  long nowTicks = HighResolutionTimer.GetTicks();

  // A clock that has not advanced leaves no elapsed time to pad, so no delay is added.
  if(nowTicks <= processingStartTicks) return;

  // Calculate the total time since the start of processing the request and
  // randomly adjust it with the timing attack protection roundoff.

  double ticksToSeconds = HighResolutionTimer.TicksToSeconds(checked(
    nowTicks - processingStartTicks));

  // Randomly adding one extra roundoff period makes the padded duration vary by a whole step, so
  // it does not betray the real processing time.
  if(EntropyPool.GetBool(true))
    {
    ticksToSeconds += timingAttackProtectionRoundoff;
    }

  // Calculate the 64-bit waiting time until the end of the timing attack
  // protection roundoff period by rounding up the total time according
  // to the 64-bit timing attack protection roundoff value.

  long waitingTicks = HighResolutionTimer.SecondsToTicks(
    MathUtils.AlignUp(ticksToSeconds, timingAttackProtectionRoundoff));

  // Wait until the aligned time since the start of processing the request
  // is finished.

  double neededSeconds;

  // Busy-waits until the aligned deadline. For example, with a 0.1 s roundoff, 0.23 s elapsed and
  // no random step, the deadline is 0.3 s after the start. A remaining time above two roundoff
  // periods ends the wait at once, so a large or wrapped value can never stall the worker.
  do
    {
    neededSeconds = HighResolutionTimer.TicksToSeconds(checked(
      processingStartTicks + waitingTicks - HighResolutionTimer.GetTicks()));

    if(neededSeconds <= 0 || neededSeconds > 2 * timingAttackProtectionRoundoff) break;
    }
    while(true);
  }

  //*******************************************************************


  private static IActionService InstantiateService
    (
    ActionRequest actionRequest,
    Vault serviceVault,
    ProcessRequestMethodInfos processRequestMethodInfos,
    out ProcessRequestMethodInfo processRequestMethodInfo
    )
  {
  ValidationUtils.ObjectHasContent(actionRequest, nameof(actionRequest));
  ValidationUtils.ObjectHasContent(serviceVault, "vault");

  // Check if the service is able to process the action request.

  string actionRequestTypeName = actionRequest.GetType().FullName;

  // Requests are matched to a service by the full type name of the request class.
  processRequestMethodInfo =
    processRequestMethodInfos.Find(actionRequestTypeName);

  if(processRequestMethodInfo == null)
    {
    var ex = new FatalCrossServiceException(
      string.Format(
      "The action service can't process action requests with the type \"{0}\".",
      actionRequestTypeName));

    throw ex;
    }

  // An embedded service, or any service in a vault that uses only embedded
  // services, must be listed in the action service type names of the vault.

  Strings serviceTypeNames =
    serviceVault.Appendix.ActionServiceTypeNames;

  // Embedded services, and every service of a vault restricted to embedded services, require the
  // service type name to be listed in the vault appendix.
  if((processRequestMethodInfo.IsEmbeddedService ||
    serviceVault.Appendix.UseOnlyEmbeddedActionServices) &&
    !serviceTypeNames.ContainsKey(processRequestMethodInfo.ServiceTypeName))
    {
    FatalCrossServiceException ex = new(
      string.Format(
      "The action service \"{0}\" can't process action requests with the type \"{1}\" because the vault with the locator \"{2}\" is not allowed to use the service.",
      processRequestMethodInfo.ServiceTypeName,
      actionRequestTypeName,
      serviceVault.InstanceLocator));

    throw ex;
    }

  // Instantiate the service.

  Type type = PortableTypes.FindGlobal(
    processRequestMethodInfo.ServiceTypeName);

  // Passing true allows a non-public parameterless constructor; a type that does not implement
  // IActionService leads to the same error as a missing type.
  IActionService actionService = (type != null) ?
    (Activator.CreateInstance(type, true) as IActionService) : null;

  if(actionService == null)
    {
    FatalCrossServiceException ex = new(
      string.Format(
      "An action service with the type \"{0}\" could not be instantiated.",
      processRequestMethodInfo.ServiceTypeName));

    throw ex;
    }

  return actionService;
  }

  //*******************************************************************


  private byte[] SteganographicReveal
    (
    byte[] obfuscatedRequest,
    ushort processingPort,
    out Upn recipientUpn
    )
  {
  ValidationUtils.ObjectHasContent(obfuscatedRequest, nameof(obfuscatedRequest));

  // With no service vaults there is no UPN to try, so the request is rejected outright.
  if(WorkerContext.ListenerContext.ActionServiceVaults.Count <= 0)
    {
    string messageS = string.Format(
      "The action request received on port {0} can't be steganographically revealed because there are no service vaults.",
      processingPort);

    throw new ValidationException(messageS);
    }

  // Search all service vaults for the UPNs and try find the recipient UPN
  // by steganographically revealing the request envelope.

  foreach(ActionServiceVault actionServiceVault in
    WorkerContext.ListenerContext.ActionServiceVaults)
    {
    // Every UPN of every vault is tried in turn, and the first UPN that reveals the envelope
    // becomes the recipient. The cost grows with the total number of UPNs.
    foreach(Upn vfUpn in actionServiceVault.Upns)
      {
      byte[] envelope = SteganographicAlg.Reveal(obfuscatedRequest, vfUpn);

      if(envelope == null) continue;

      recipientUpn = vfUpn;

      return envelope;
      }
    }

  string messageS2 = string.Format(
    "The action request received on port {0} can't be steganographically revealed.",
    processingPort);

  throw new ValidationException(messageS2);
  }

  //*******************************************************************


  private Vault FindServiceVault
    (
    byte[] request,
    Upn recipientUpn,
    out EncryptedEnvelope requestEnvelope
    )
  {
  ValidationUtils.ArrayHasContent(request, nameof(request));
  ValidationUtils.ObjectHasContent(recipientUpn, nameof(recipientUpn));

  // Deserialize the request envelope.

  requestEnvelope = SerializationUtils.LoadFromBuffer(request,
    typeof(EncryptedEnvelope), out IDeserializer deserializer)
    as EncryptedEnvelope;

  // Only asymmetric and UPN-encrypted envelopes are accepted; any other envelope type is rejected
  // before a vault is looked up.
  if(!(requestEnvelope is AsymmEncryptedEnvelope) &&
    !(requestEnvelope is UpnEncryptedEnvelope))
    {
    string messageS = string.Format(
      "An action service may process only encrypted envelopes of the types \"{0}\" or \"{1}\", not \"{2}\".",
      typeof(AsymmEncryptedEnvelope).FullName,
      typeof(UpnEncryptedEnvelope).FullName,
      requestEnvelope.GetType().FullName);

    throw new ValidationException(messageS);
    }

  // Search all action service vaults whether the vault storing the UPN
  // fingerprint exists.

  ActionServiceListenerContext listenerContext =
    WorkerContext.ListenerContext;

  ActionServiceVault actionServiceVault = null;

  switch(requestEnvelope)
    {
    case AsymmEncryptedEnvelope:

      // The first session key whose fingerprint matches a vault decides the vault. That vault must
      // be the same instance that owns the revealed UPN, so the stego layer and the envelope
      // cannot point at different vaults.
      foreach(AsymmRecipientSessionKey asymmRecipientSessionKey in
      ((AsymmEncryptedEnvelope)requestEnvelope).RecipientSessionKeys)
      {
      Locator vfUpnFingerprint =
        asymmRecipientSessionKey.SolitarySessionKey.UpnFingerprint;

      actionServiceVault = listenerContext.ActionServiceVaults.Find(
        vfUpnFingerprint);

      if(actionServiceVault == null) continue;

      ActionServiceVault actionServiceVaultTemp =
        listenerContext.ActionServiceVaults.FindByAnyUpnFingerprint(
        recipientUpn.Fingerprint);

      if(ReferenceEquals(actionServiceVaultTemp, actionServiceVault)) break;

      string messageS = string.Format(
        "The revealed recipient UPN fingerprint identifies the vault with the locator \"{0}\", but the asymmetric recipient session key identifies vault with the locator \"{1}\".",
        actionServiceVaultTemp.Vault.InstanceLocator,
        actionServiceVault.Vault.InstanceLocator);

      throw new ValidationException(messageS);
      }

    break;


    case UpnEncryptedEnvelope:
      Locator recipientUpnFingerprint =
        ((UpnEncryptedEnvelope)requestEnvelope).RecipientUpnFingerprint;

      // The fingerprint claimed inside the envelope must match the UPN that revealed it.
      if(!recipientUpn.Equals(recipientUpnFingerprint))
      {
      string messageS = string.Format(
        "The revealed recipient UPN fingerprint \"{0}\" is different than the one from the action request \"{1}\".",
        recipientUpn,
        recipientUpnFingerprint);

      throw new ValidationException(messageS);
      }

      actionServiceVault = listenerContext.ActionServiceVaults.
        FindByAnyUpnFingerprint(recipientUpnFingerprint);

    break;


    default:
      string messageS2 = string.Format(
        "The action service listener can't process encrypted envelopes of type \"{0}\".",
        requestEnvelope.GetType().FullName);

      ValidationException ex = new(messageS2);

      throw ex;
    }

  // For an asymmetric envelope the vault stays null when no session key matches any vault.
  if(actionServiceVault == null)
    {
    string messageS = string.Format(
      "A vault with the processing identity with the same UPN fingerprint as the recipient UPN fingerprint of the action request with the locator \"{0}\" was not found.",
      requestEnvelope.InstanceLocator);

    throw new ValidationException(messageS);
    }

  return actionServiceVault.Vault;
  }

  //*******************************************************************


  private ActionRequest DecryptRequestEnvelope
    (
    EncryptedEnvelope actionRequestEnvelope,
    Vault vault,
    Upn recipientUpn
    )
  {
  ValidationUtils.ObjectHasContent(actionRequestEnvelope,
    nameof(actionRequestEnvelope));

  ValidationUtils.ObjectHasContent(vault, nameof(vault));
  ValidationUtils.ObjectHasContent(recipientUpn, nameof(recipientUpn));

  // Prepare the decryption password.

  object decryptionPassword;

  switch(actionRequestEnvelope)
    {
    case AsymmEncryptedEnvelope:

      // Check if the vault is the recipient of the asymmetric encrypted
      // action request envelope.

      if(!((AsymmEncryptedEnvelope)actionRequestEnvelope).RecipientSessionKeys.
        ContainsKey(recipientUpn.Fingerprint))
        {
        string messageS = string.Format(
          "The UPN \"{0}\" is not the recipient of the asymmetric encrypted envelope with the locator \"{1}\".",
          recipientUpn,
          actionRequestEnvelope.InstanceLocator);

        ValidationException ex = new(messageS);

        throw ex;
        }

      // The envelope is decrypted with the processing identity of the vault.

      decryptionPassword = new AsymmDecryptionPassword(vault.ProcessingIdentity);

    break;


    case UpnEncryptedEnvelope:
      Locator recipientUpnFingerprint =
        ((UpnEncryptedEnvelope)actionRequestEnvelope).RecipientUpnFingerprint;

      if(!recipientUpn.Equals(recipientUpnFingerprint))
        {
        string message = string.Format(
          "The fingerprint of the UPN \"{0}\" of the action service is not the same as the recipient UPN fingerprint \"{1}\" of the action request envelope with the locator \"{2}\".",
          recipientUpn,
          recipientUpnFingerprint,
          actionRequestEnvelope.InstanceLocator);

        ValidationException ex = new(message);

        throw ex;
        }

      // The envelope is decrypted with the symmetric encryption key
      // of the recipient UPN.

      decryptionPassword = recipientUpn.SymmEncryptionKey;

    break;


    default:
      string messageS2 = string.Format(
        "An action service may process only encrypted envelopes of the types \"{0}\" or \"{1}\", not \"{2}\".",
        typeof(AsymmEncryptedEnvelope).FullName,
        typeof(UpnEncryptedEnvelope).FullName,
        actionRequestEnvelope.GetType().FullName);

      throw new ValidationException(messageS2);
    }

  // Decrypt the request envelope using the decryption password.

  EncryptedEnvelope.LoadFromEnvelope(actionRequestEnvelope, decryptionPassword,
    typeof(ActionRequest), out IDeserializer deserializer);

  ActionRequest actionRequest = (ActionRequest)actionRequestEnvelope.
    EncryptableDocument;

  return actionRequest;
  }

  //*******************************************************************


  private ActionRequest ExtractActionRequest
    (
    byte[] obfuscatedRequest,
    out EncryptedEnvelope requestEnvelope,
    out Vault serviceVault
    )
  {
  ActionServiceListenerConfiguration actionServiceListenerConfiguration =
    WorkerContext.ListenerContext.Configuration;

  ushort processingPort = actionServiceListenerConfiguration.ProcessingPort;

  Upn recipientUpn;

  // Steganographic reveal throws an exception if the request can't be
  // revealed.

  byte[] request = SteganographicReveal(obfuscatedRequest, processingPort,
    out recipientUpn);

  // Finding the service vault throws an exception if no vault is found.

  Vault vault = FindServiceVault(request, recipientUpn,
    out requestEnvelope);

  // Clone the service vault so that the worker uses its own copy.

  serviceVault = Cloner.Deep(vault);

  KernelUtils.HasExpired(serviceVault, 0);

  ActionRequest actionRequest = DecryptRequestEnvelope(requestEnvelope,
    serviceVault, recipientUpn);

  // The decrypted request must name the same recipient UPN that revealed it, which ties the inner
  // request to the outer layers.
  if(!recipientUpn.Equals(actionRequest.RecipientUpn))
    {
    string messageS = string.Format(
      "The UPN \"{0}\" of the action service is not the same as the recipient UPN \"{1}\" of the action request with the locator \"{2}\".",
      recipientUpn,
      actionRequest.RecipientUpn,
      actionRequest.InstanceLocator);

    ValidationException ex = new(messageS);

    throw ex;
    }

  return actionRequest;
  }

  //*******************************************************************


  private void ProcessRequest
    (
    // Request.
    ActionRequest actionRequest,
    EncryptedEnvelope requestEnvelope,
    Vault serviceVault,
    // Transport.
    CommunicationFrame communicationFrame,
    // Response.
    out Locators notifyActionClientManagerAboutRequests
    )
  {
  ValidationUtils.ObjectHasContent(actionRequest, nameof(actionRequest));
  ValidationUtils.ObjectHasContent(requestEnvelope, nameof(requestEnvelope));
  ValidationUtils.ObjectHasContent(serviceVault, nameof(serviceVault));
  ValidationUtils.ObjectHasContent(communicationFrame, nameof(communicationFrame));

  try
    {
    IStorehouseTransaction storehouseTransaction = null;
    ActionResponse actionResponse = null;

    ActionServiceListenerContext listenerContext = WorkerContext.ListenerContext;
    ActionProcessorConfiguration actionProcessorConfiguration = listenerContext.ProcessorConfiguration;
    ActionServiceConfiguration actionServiceConfiguration = actionProcessorConfiguration.ActionService;
    ActionServiceListenerConfiguration listenerConfiguration = listenerContext.Configuration;
    ushort processingPort = listenerConfiguration.ProcessingPort;

    Upn recipientUpn = actionRequest.RecipientUpn;

    // Keep the processing on the current physical thread while the request
    // is processed.

    Thread.BeginThreadAffinity();

    // Timing attack protection counts from the start of processing.

    long processingStartTicks = HighResolutionTimer.GetTicks();

    bool actionProcessedSuccesfully = false;

    try
      {
      // Stop processing for action service maintenance before creation of
      // storehouse transaction.

      if(listenerContext.ActionServiceHost.CheckMaintenance())
        {
        const string messageS = "The action service is under maintenance.";

        throw new ServiceInMaintenanceException(messageS);
        }

      // Stop processing for action request for a revoked service vault
      // before creation of storehouse transaction.
      // Anonymous resolve UPN action requests are processed even if the
      // service vault is revoked.

      if(!(actionRequest is ResolveUpnAnonymousActionRequest) &&
        serviceVault.Appendix.IsRevoked)
        {
        string messageS = string.Format(
          "The service vault with the UPN \"{0}\" is revoked.", recipientUpn);

        throw new RevokedVaultException(messageS);
        }

      if(actionRequest.ActionResponseRequiresLargeCommunicationCacheSize)
        {
        int largeCommunicationCacheSize = actionProcessorConfiguration.
          LargeCommunicationCacheSize;

        if(largeCommunicationCacheSize > 0)
          {
          // The send buffer is enlarged only when the request asks for it and a positive size is
          // configured.
          WorkerContext.RequestSocket.SendBufferSize = largeCommunicationCacheSize;
          }
        }

      storehouseTransaction = listenerContext.StorehouseProvider.CreateTransaction();

      // Create service context using the open storehouse transaction.

      ActionServiceContext serviceContext = new(
        listenerContext.StorehouseProvider,
        actionProcessorConfiguration,
        listenerConfiguration,
        WorkerContext.InitiatorIpAddress,
        listenerContext.StorehouseProvider.Serializer,
        serviceVault,
        recipientUpn,
        processingPort,
        storehouseTransaction,
        listenerContext.ActionServiceHost,
        listenerContext.ActionClientManager);

      // Instantiate the service that processes the action request.

      ProcessRequestMethodInfo processRequestMethodInfo;

      IActionService actionService = InstantiateService(actionRequest, serviceVault,
        listenerContext.ProcessRequestMethodInfos, out processRequestMethodInfo);

      ActionRequestContext actionRequestContext = null;

      // Measure the time for updating the GUI.

      Chronometer updateUiChronometer = new();
      updateUiChronometer.Start();

      // This flag is set once the service is instantiated, and it later allows a UI update on
      // error only for failures after that point.
      actionProcessedSuccesfully = true;

      bool actionProcessingFinishedSuccessfully = true;

      // Non-multiframe requests run a single pass. Multiframe requests repeat until the response
      // is not multiframe, the service returns no request context, or a stop is requested.
      while(actionProcessingFinishedSuccessfully)
        {
        if(!(actionRequest is IActionRequestWithMultiframeResponse))
          {
          actionProcessingFinishedSuccessfully = false;
          }

        if(serviceContext.IsFirstFrame)
          {
          // First request frame was found.

          actionResponse = actionService.ProcessFirstRequestFrame(actionRequest,
            serviceContext, processRequestMethodInfo, out actionRequestContext);
          }
        else
          {
          // Secondary request frame was found.

          actionResponse = actionService.ProcessSecondaryRequestFrame(actionRequest,
            serviceContext, actionRequestContext, processRequestMethodInfo);
          }

        // Transaction management is in the hands of the action service
        // (proper commit and rollback are the responsibility of the action service).

        if(storehouseTransaction.IsOpen)
          {
          string messageS = "The first frame of the multiframe action response was processed, but the transaction is still open. Storehouse timeouts may occur.";

          ValidationException ex = new(messageS);

          throw ex;
          }

        // Action response can be sent in more frames.

        bool multiFrameResponse = actionResponse is IMultiframeActionResponse;

        if(!multiFrameResponse || actionRequestContext == null)
          {
          actionProcessingFinishedSuccessfully = false;
          }

        byte[] preparedResponse = ActionServiceUtils.PrepareActionResponse(
          requestEnvelope, actionRequest, actionResponse, recipientUpn,
          listenerContext.StorehouseProvider.Serializer);

        // Only the first response frame is padded against timing; later frames go out immediately.
        if(serviceContext.IsFirstFrame)
          {
          TimingAttackProtection(processingStartTicks,
            actionServiceConfiguration.TimingAttackProtectionRoundoff);
          }

        // The spinner stays up on the first frame and while more frames follow. Intermediate
        // frames refresh the UI at most once every two seconds unless the spinner is retained.
        bool retainGuiSpinner =
          serviceContext.IsFirstFrame || !actionProcessingFinishedSuccessfully;

        // Replays of an action processed before never touch the UI.
        if(!serviceContext.ActionProcessedBefore)
          {
          if(retainGuiSpinner || updateUiChronometer.PassedSeconds(2))
            {
            Tally foundTally = serviceContext.InitiatorAccountContext != null ?
              serviceContext.InitiatorAccountContext.Tally : null;

            Account foundAccount = serviceContext.InitiatorAccountContext != null ?
              serviceContext.InitiatorAccountContext.Account : null;

            ActionServiceHostUpdateUiContext hostUpdateUiContext =
              new(actionServiceConfiguration, serviceVault, foundTally,
              foundAccount, actionRequest, actionResponse, retainGuiSpinner);

            WorkerContext.ListenerContext.ActionServiceHost.UpdateUi(
              hostUpdateUiContext);
            }
          }

        communicationFrame.SendMessage(WorkerContext.RequestSocket,
          preparedResponse);

        serviceContext.IsFirstFrame = false;

        // Response has been sent and the processing of the next frame can be
        // aborted.

        if(StopProcessing)
          {
          if(multiFrameResponse)
            {
            LogManager.DebugAddFormat(
              "The action service listener has stopped processing the multiframe response for the action request with the locator \"{0}\" and the type \"{1}\".",
              actionRequest.InstanceLocator,
              actionRequest.GetType().FullName);
            }

          AbortLongOperationException ex2 = new();

          throw ex2;
          }
        }

      // Add the transported sheaf locator of the action request with
      // an initiator to the entropy pool unless the action was processed
      // before.

      if(actionRequest is ActionRequestWithInitiator &&
        actionRequest.TransportedSheafLocator != null &&
        !serviceContext.ActionProcessedBefore)
        {
        EntropyPool.Add(actionRequest.TransportedSheafLocator.Value);
        }

      // Store the locators of action client manager action requests that
      // should be notified outside of the transaction.

      notifyActionClientManagerAboutRequests = serviceContext.ActionProcessedBefore ?
          null : serviceContext.NotifyActionClientManagerAboutRequests;
      }
      // Roll back the storehouse transaction on an exception.
      //
      // Abortion of a long operation is rethrown, other exceptions
      // are logged and sent back in an error response.

      catch(Exception ex)
      {
      // The transaction is null when failure happened before it was created, for example during
      // maintenance or revocation.
      if(storehouseTransaction != null)
        {
        storehouseTransaction.Rollback();
        }

      notifyActionClientManagerAboutRequests = null;

      // Aborts skip the error response and propagate, and the outer handler wraps them.
      if(ExceptionUtils.IsAbort(ex))
        {
        throw ExceptionUtils.PreserveStackTrace(ex);
        }

      // Log the server exception.

      string innerMessageS = string.Format(
        "Failed to process the action request with the locator \"{0}\" and the type \"{1}\".",
        actionRequest.InstanceLocator,
        actionRequest.GetType().FullName);

      LogManager.Add(innerMessageS, ex);

      // Prepare the action processing error response.

      actionResponse = ActionServiceUtils.CreateErrorResponse(actionRequest,
        serviceVault, ex, listenerContext.StorehouseProvider.IsTimeoutException(ex));

      // The error response is always prepared, padded and sent in finally, even if the UI update
      // fails.
      try
        {
        if(actionProcessedSuccesfully && actionRequest.ServiceMayUpdateUiOnException)
          {
          // Update the GUI with the error response, without the tally and
          // the account.

          ActionServiceHostUpdateUiContext hostUpdateUiContext = new(
            actionServiceConfiguration, serviceVault, null, null,
            actionRequest, actionResponse, true);

          WorkerContext.ListenerContext.ActionServiceHost.UpdateUi(
            hostUpdateUiContext);
          }
        }
        finally
        {
        byte[] preparedResponse = ActionServiceUtils.PrepareActionResponse(
          requestEnvelope, actionRequest, actionResponse, recipientUpn,
          listenerContext.StorehouseProvider.Serializer);

        // Timing attack protection.

        TimingAttackProtection(processingStartTicks,
          actionServiceConfiguration.TimingAttackProtectionRoundoff);

        communicationFrame.SendMessage(WorkerContext.RequestSocket,
          preparedResponse);
        }
      }
    }
  catch(Exception ex)
    {
    string innerMessageS = string.Format(
      "Failed to process the action request with the locator \"{0}\" and the type \"{1}\".",
      actionRequest.InstanceLocator,
      actionRequest.GetType().FullName);

    ValidationException ex2 = new(innerMessageS,
      ExceptionUtils.PreserveStackTrace(ex));

    throw ex2;
    }
  finally
    {
    Thread.EndThreadAffinity();
    }
  }

  //*******************************************************************


  public void ProcessRequest( )
  {
  LogManager logManager = LogManager.DebugStartMethod(
    System.Reflection.MethodBase.GetCurrentMethod());

  try
    {
    ActionServiceListenerContext listenerContext = WorkerContext.ListenerContext;
    ActionProcessorConfiguration actionProcessorConfiguration =
      listenerContext.ProcessorConfiguration;

    ActionServiceConfiguration actionServiceConfiguration =
      actionProcessorConfiguration.ActionService;

    CommunicationFrame communicationFrame = new(
      WorkerContext.ListenerContext.Configuration.CommunicationFrameAlg,
      actionProcessorConfiguration.CommunicationTimeoutPerBlob,
      actionProcessorConfiguration.CommunicationFrameSizeMax);

    byte[] request = communicationFrame.ReceiveMessage(
      WorkerContext.RequestSocket);

    Vault serviceVault = null;
    EncryptedEnvelope requestEnvelope = null;

    // ExtractActionRequest throws an exception if the request is not valid.

    ActionRequest actionRequest = ExtractActionRequest(request,
      out requestEnvelope, out serviceVault);

    // The locator is published only after the request is authenticated, so StopRequests can match
    // it from now on.
    CurrentRequestLocator = actionRequest.InstanceLocator;

    TrafficFilter.UpdateDataSize(WorkerContext.InitiatorIpAddress, request.Length);

    // Process the request and notify the action client manager about
    // the dependent requests outside the storehouse transaction.

    Locators notifyActionClientManagerAboutRequests;

    ProcessRequest(
      // Request.
      actionRequest,
      requestEnvelope,
      serviceVault,
      // Transport.
      communicationFrame,
      // Response.
      out notifyActionClientManagerAboutRequests);

    // These follow-up steps run only when processing did not throw.
    listenerContext.ActionClientManager.RecipientAccessStatesManager.
      RecipientIsAccessibleAndProcessing(actionRequest.InitiatorUpnFingerprint);

    try
      {
      ActionProcessorStorehouseUtils.UpdateEphemerid(
        listenerContext.StorehouseProvider, actionRequest.InitiatorUpnFingerprint,
        WorkerContext.InitiatorIpAddress, actionRequest);
      }
      finally
      {
      // Client manager notifications run in finally, so they still happen if the ephemerid update
      // fails.
      if(notifyActionClientManagerAboutRequests != null)
        {
        listenerContext.ActionClientManager.Add(
          notifyActionClientManagerAboutRequests, true);
        }
      }
    }
  finally
    {
    LogManager.DebugEndMethod(logManager);

    // Nested finally blocks guarantee the socket is closed, the finish callback runs and the end
    // is logged, each even if an earlier step throws.
    try
      {
      NetworkingUtils.CloseSocket(WorkerContext.RequestSocket);
      }
      finally
      {
      try
        {
        ListenerWorkerFinished(InstanceId);
        }
        finally
        {
        LogManager.DebugAddFormat(
          "The action service listener worker for the action request locator \"{0}\" has finished.",
          CurrentRequestLocator);
        }
      }
    }
  }

  //*******************************************************************


  public void Stop( )
  {
  StopProcessing = true;
  }

  //*******************************************************************


  public void StopRequests
    (
    Locators requestLocators
    )
  {
  // A worker that has not yet decrypted its request has no locator and ignores stop requests.
  if(ListUtils.NoContent(requestLocators) || CurrentRequestLocator == null) return;

  if(requestLocators[CurrentRequestLocator] == null) return;

  // Stopping only sets the flag; the worker notices it after sending the current frame.
  StopProcessing = true;

  // Don't wait for the action service listener worker to end.
  }

  //*******************************************************************
}
