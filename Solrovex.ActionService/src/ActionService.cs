/*
 * Handles incoming action requests inside the storehouse transaction carried by the service
 * context. ProcessFirstRequestFrame runs the checks first: request expiry, mutual knowledge for
 * anonymous requests, and the initiator and beneficiary accounts. It then either replays an
 * earlier response or calls the subclass's processing method by reflection. After a fresh run it
 * signs the response, adds or updates the request, response, tallies, accounts and progress in
 * that transaction, and commits it. Tallies and accounts are loaded with write locks only when the
 * request says the service will save them, which matches the later UpdateSheaf calls.
 * ProcessSecondaryRequestFrame serves later frames of a multiframe response by reusing the first
 * frame's request context, and it neither reads nor commits the transaction.
 */
using System;

using Solrovex.ActionProcessor;
using Solrovex.Cloning;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.Serialization;
using Solrovex.Storehouse;

namespace Solrovex.ActionService
{
    /// <summary>
    /// Represents a service which processes action requests.
    /// </summary>
    /// <remarks>
    /// This service is ready for concurrent usage.
    /// </remarks>
    public abstract class ActionService : IActionService, IPortableType
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ActionService"/> class.
        /// </summary>
        protected ActionService()
        {
        }

        /// <summary>
        /// Chooses the request context class from the request's base types, and the first matching
        /// check wins. IsSubclassOf is false when the type equals the base, so a request typed
        /// exactly as one of these bases can match only a later check. A type that matches none of
        /// them ends in the Unhandled exception. Only the plain ActionRequest context receives the
        /// anonymous knowledge; the initiator and beneficiary contexts receive the account contexts
        /// instead.
        /// </summary>
        private static ActionRequestContext CreateDerivedRequestContext(Type actionRequestType, ActionServiceContext serviceContext,
            Sheaf anonymousKnowledge, Locator actionResponseLocator, ActionAccountContext initiatorAccountContext, ActionAccountContext beneficiaryAccountContext)
        {
            ValidationUtils.ObjectHasContent(actionRequestType, "actionRequestType");

            if (actionRequestType.IsSubclassOf(typeof(ActionRequestWithBeneficiary)))
            {
                return new ActionRequestWithBeneficiaryContext(serviceContext, actionResponseLocator, initiatorAccountContext, beneficiaryAccountContext);
            }

            if (actionRequestType.IsSubclassOf(typeof(ActionRequestWithInitiator)))
            {
                return new ActionRequestWithInitiatorContext(serviceContext, actionResponseLocator, initiatorAccountContext);
            }

            if (actionRequestType.IsSubclassOf(typeof(ActionRequest)))
            {
                return new ActionRequestContext(serviceContext, anonymousKnowledge, actionResponseLocator);
            }

            throw ValidationUtils.Unhandled(actionRequestType.FullName, "actionRequestType");
        }

        /// <summary>
        /// Loads the tally whose processing identity matches the remote fingerprint, then the
        /// account that links the local and remote fingerprints, both through the caller's
        /// transaction. Each is write-locked only when the matching flag says the caller will
        /// update it later. A missing tally or account throws a retry exception rather than a fatal
        /// one, because it can appear once the remote peer adds an account.
        /// </summary>
        private static ActionAccountContext LoadActionAccountContext(Locator initiatorUpnFingerprint, Locator recipientUpnFingerprint,
            bool serviceSavesTally, bool serviceSavesAccount, IStorehouseTransaction transaction)
        {
            ValidationUtils.ObjectHasContent(initiatorUpnFingerprint, "initiatorUpnFingerprint");
            ValidationUtils.ObjectHasContent(recipientUpnFingerprint, "recipientUpnFingerprint");
            ValidationUtils.ObjectHasContent(transaction, "transaction");

            var tallyFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", initiatorUpnFingerprint);
            var tallyFilters = new SpeckleFilters(tallyFilter);
            // The lookup includes types derived from Tally, so a stored subtype also matches the
            // filter.
            var tallySheafTypes = PortableTypes.FindAllDerived(typeof(Tally), false);
            var tally = transaction.CollectFirstSheaf(tallySheafTypes, tallyFilters, "ProcessingIdentityContainers",
                serviceSavesTally ? SheafLocks.Write : SheafLocks.None, out IDeserializer tallyDeserializer) as Tally;
            if (tally == null)
            {
                throw new RetryCrossServiceException("The tally of the remote peer is missing. It's likely that the remote peer has not (yet) added an account for your UPN.", null,
                    new[] { new ExceptionDetail("Remote UPN fingerprint", initiatorUpnFingerprint) });
            }

            // The account must match both fingerprints at once: the recipient as the local side
            // and the remote fingerprint as the remote side.
            var accountFilter1 = new SpeckleFilter("Account.LocalUpnFingerprint#4", recipientUpnFingerprint);
            var accountFilter2 = new SpeckleFilter("Account.RemoteUpnFingerprint#5", initiatorUpnFingerprint);
            var accountFilters = new SpeckleFilters(accountFilter1, accountFilter2);
            var accountSheafTypes = PortableTypes.FindAllDerived(typeof(Account), false);
            var account = transaction.CollectFirstSheaf(accountSheafTypes, accountFilters, "Accounts",
                serviceSavesAccount ? SheafLocks.Write : SheafLocks.None, out IDeserializer accountDeserializer) as Account;
            if (account == null)
            {
                throw new RetryCrossServiceException(
                    $"The account with the remote UPN fingerprint \"{initiatorUpnFingerprint}\" and local UPN fingerprint \"{recipientUpnFingerprint}\" is missing.");
            }

            return new ActionAccountContext(tally, account);
        }

        /// <summary>
        /// Returns null for any request that is not an AnonymousActionRequestWithMutualKnowledge,
        /// so ordinary requests pass untouched. For anonymous ones it returns the sheaf that proves
        /// mutual knowledge. The caller keeps this sheaf and later passes it as the anonymous
        /// knowledge of the request context.
        /// </summary>
        private static Sheaf ValidateAllowedAnonymousAction(ActionRequest actionRequest, ActionServiceContext serviceContext)
        {
            ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
            ValidationUtils.ObjectHasContent(serviceContext, "serviceContext");

            if (!(actionRequest is AnonymousActionRequestWithMutualKnowledge anonymousActionRequest))
            {
                return null;
            }

            // No tally is loaded yet for an anonymous request, so its signature can only be
            // checked against the identity the request itself carries.
            anonymousActionRequest.VerifySignature(anonymousActionRequest.InitiatorIdentity);

            var knowledge = ActionServiceUtils.GetAnonymousActionRequestKnowledge(anonymousActionRequest, serviceContext.Transaction);
            // Missing knowledge is treated as retryable, while a blocked peer or an unexpected
            // knowledge type is treated as fatal.
            if (knowledge == null)
            {
                throw new RetryCrossServiceException("The anonymous action request may not be processed because no mutual knowledge exists. It's likely that the remote peer has not (yet) added an account for your UPN.", null,
                    new[] { new ExceptionDetail("Action request type", actionRequest.GetType().FullName), new ExceptionDetail("Action request locator", actionRequest.InstanceLocator) });
            }

            if (knowledge is Tally knowledgeTally && knowledgeTally.Approval.IsBlockedPeer())
            {
                throw new FatalCrossServiceException("Can't process the action request for the tally because its approval indicates that the remote peer is blocked.", null,
                    new[] { new ExceptionDetail("Action request type", actionRequest.GetType().FullName),
                        new ExceptionDetail("Action request locator", actionRequest.InstanceLocator), new ExceptionDetail("Tally locator", knowledgeTally.InstanceLocator) });
            }

            if (knowledge is CreateAccountClientProgress knowledgeProgress && knowledgeProgress.Approval.IsBlockedPeer())
            {
                throw new FatalCrossServiceException("Can't process the action request because the approval of the action progress which represents the mutual knowledge indicates that the remote peer is blocked.", null,
                    new[] { new ExceptionDetail("Action request type", actionRequest.GetType().FullName), new ExceptionDetail("Action request locator", actionRequest.InstanceLocator),
                        new ExceptionDetail("Action progress locator", knowledgeProgress.InstanceLocator) });
            }

            // Only a Tally or a CreateAccountClientProgress counts as mutual knowledge, and the
            // two checks above have already rejected blocked peers for both types.
            if (!(knowledge is Tally) && !(knowledge is CreateAccountClientProgress))
            {
                throw new FatalCrossServiceException("The anonymous action request may not be processed because no mutual knowledge exists. It's likely that the remote peer has not (yet) added an account for your UPN.", null,
                    new[] { new ExceptionDetail("Action request type", actionRequest.GetType().FullName), new ExceptionDetail("Action request locator", actionRequest.InstanceLocator) });
            }

            return knowledge;
        }

        /// <summary>
        /// Looks up a response already sent for this request locator, without a lock. Null means
        /// the request has not been answered and stored before. A found response is returned for
        /// replay only if it belongs to this request and initiator, has the exact expected type,
        /// and neither side is anonymous.
        /// </summary>
        private static ActionResponse LoadExistingActionResponse(ActionRequest actionRequest, ActionServiceContext serviceContext)
        {
            ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
            ValidationUtils.ObjectHasContent(serviceContext, "serviceContext");

            var existenceFilter = new SpeckleFilter("ActionResponse.ActionRequestLocator#6", actionRequest.InstanceLocator);
            var filters = new SpeckleFilters(existenceFilter);
            var existingSheafTypes = PortableTypes.FindAllDerived(typeof(ActionResponse), false);
            var existingActionResponse = serviceContext.Transaction.CollectFirstSheaf(existingSheafTypes, filters,
                "ServiceSentActionResponses", SheafLocks.None, out IDeserializer existingDeserializer) as ActionResponse;
            if (existingActionResponse == null)
            {
                return null;
            }

            // The type comparison uses !=, so a stored response whose class is a subclass of
            // ActionResponseType is also rejected.
            if (!actionRequest.InstanceLocator.Equals(existingActionResponse.ActionRequestLocator) ||
                !actionRequest.InitiatorUpnFingerprint.Equals(existingActionResponse.RecipientUpnFingerprint) ||
                actionRequest.ActionResponseType != existingActionResponse.GetType())
            {
                throw new FatalCrossServiceException(
                    $"The existing action response (with the locator \"{existingActionResponse.ActionRequestLocator}\") is not associated to the current action request (with the locator \"{actionRequest.InstanceLocator}\").");
            }

            if (actionRequest is AnonymousActionRequest || existingActionResponse is AnonymousActionResponse)
            {
                throw new FatalCrossServiceException(
                    $"The existing action response (with the locator \"{existingActionResponse.ActionRequestLocator}\") can't be sent as a response to the current action request (with the locator \"{actionRequest.InstanceLocator}\") because one of them is anonymous.\n\nAn anonymous action response is created for an action request which is (likely) encrypted with the recipient's UPN. This means that anyone who has that UPN may decrypt the action request and resend it (or one with the same instance locator) to the service in order to get the same response (which may contain sensitive information).");
            }

            // This flag is set only when a stored response is returned, which tells the rest of
            // the request handling that no new processing took place.
            serviceContext.ActionProcessedBefore = true;
            return existingActionResponse;
        }

        /// <summary>
        /// Returns false when the request carries no transported sheaf or the sheaf is not yet in
        /// Posts, and true when an identical sheaf is stored. A stored sheaf with the same locator
        /// but different content throws a fatal exception, because the request could not be
        /// replayed consistently.
        /// </summary>
        private static bool CheckIfTransportedSheafExists(IStorehouseTransaction transaction, ActionRequest actionRequest)
        {
            ValidationUtils.ObjectHasContent(transaction, "transaction");
            ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");

            var transportedSheaf = actionRequest.TransportedSheaf;
            if (transportedSheaf == null)
            {
                return false;
            }

            var sheafExistence = transaction.SheafExists(transportedSheaf, "Posts");
            switch (sheafExistence)
            {
                case SheafExistenceModes.None:
                    return false;

                case SheafExistenceModes.ExistsSame:
                    return true;

                case SheafExistenceModes.ExistsDifferent:
                    throw new FatalCrossServiceException(
                        "A different sheaf with the same locator as the sheaf transported by the action request already exists.", null,
                        new[]
                        {
                            new ExceptionDetail("Sheaf locator", transportedSheaf.InstanceLocator),
                            new ExceptionDetail("Action request locator", actionRequest.InstanceLocator)
                        });

                default:
                    throw ValidationUtils.Unhandled(sheafExistence, "sheafExistence");
            }
        }

        /// <summary>
        /// Finds the ActionServiceProgress whose referred sheaf locator equals the request's
        /// transported sheaf locator. ProcessFirstRequestFrame creates such a progress with that
        /// same locator when ServiceSavesProgress is set. A missing locator or a missing progress
        /// throws ValidationException instead of returning null, because the caller has already
        /// established that the request was processed.
        /// </summary>
        private static ActionServiceProgress GetMandatoryActionServiceProgress(ActionRequest actionRequest, IStorehouseTransaction transaction)
        {
            ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
            ValidationUtils.ObjectHasContent(transaction, "transaction");

            if (actionRequest.TransportedSheafLocator == null)
            {
                throw new ValidationException($"The action service progress can't be loaded because there is no transported sheaf locator for the action request with the locator \"{actionRequest.InstanceLocator}\".");
            }

            var targetFilter = new SpeckleFilter("ActionProgress.ReferredSheafLocator#6", actionRequest.TransportedSheafLocator);
            var filters = new SpeckleFilters(targetFilter);
            var progressSheafTypes = PortableTypes.FindAllDerived(typeof(ActionServiceProgress), false);
            var progress = transaction.CollectFirstSheaf(progressSheafTypes, filters,
                "ActionProgresses", SheafLocks.None, out IDeserializer progressDeserializer) as ActionServiceProgress;
            if (progress == null)
            {
                throw new ValidationException($"The action service progress is missing for the action request with the locator \"{actionRequest.InstanceLocator}\".");
            }

            return progress;
        }

        /// <summary>
        /// Returns null when the transported sheaf is not yet stored, so the caller goes on to
        /// process the request normally. When the sheaf is stored, the request was handled before,
        /// so the response is rebuilt from the saved progress instead of running the processing
        /// method again. This needs both flags checked below; without either one there is nothing
        /// to rebuild from.
        /// </summary>
        private static ActionResponse CheckIfTransportedSheafExistsAndCreateBasicActionResponse(ActionRequest actionRequest, ActionServiceContext serviceContext)
        {
            ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
            ValidationUtils.ObjectHasContent(serviceContext, "serviceContext");

            var exists = CheckIfTransportedSheafExists(serviceContext.Transaction, actionRequest);
            if (!exists)
            {
                return null;
            }

            if (!actionRequest.ServiceResponseIsConsistentWithStandardConstructor ||
                !actionRequest.ServiceSavesProgress)
            {
                throw new TransportedSheafExistsException(
                    "The transported sheaf already exists because the action request was already processed, but an action response wasn't saved and one can't be created dynamically from the action progress.",
                    details: new[]
                    {
                        new ExceptionDetail("Action request locator", actionRequest.InstanceLocator),
                        new ExceptionDetail("Transported sheaf locator", actionRequest.TransportedSheaf.InstanceLocator)
                    });
            }

            var progress = GetMandatoryActionServiceProgress(actionRequest, serviceContext.Transaction);
            // ActionResponseType must have a constructor taking a locator, the request and the
            // secondary processing state, in that order, for Activator to find it. The state comes
            // from the last processing attempt of the saved progress.
            var actionResponse = Activator.CreateInstance(actionRequest.ActionResponseType, CryptoUtils.GetLocator(0), actionRequest,
                progress.LastProcessingAttempt.SecondaryProcessingState) as ActionResponse;
            // The rebuilt response gets a fresh locator and a fresh signature from the vault's
            // processing identity, so it is a new sheaf and not a copy of the first response.
            actionResponse.Sign(serviceContext.Vault.ProcessingIdentity);
            serviceContext.ActionProcessedBefore = true;
            return actionResponse;
        }

        /// <summary>
        /// Returns null for requests that are not ActionRequestWithInitiator. For the rest it
        /// checks that this vault is the recipient and loads the initiator's tally and account. It
        /// then rejects blocked peers, and also peers at UntrustedPeer or lower unless the request
        /// is anonymous. Finally it checks the tally's remote fingerprint, verifies the signature
        /// with the stored identity, and records the remote fingerprint on the service context.
        /// </summary>
        private static ActionAccountContext LoadInitiatorAccountContext(ActionRequest actionRequest, ActionServiceContext serviceContext)
        {
            ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
            ValidationUtils.ObjectHasContent(serviceContext, "serviceContext");

            var vault = serviceContext.Vault;

            if (!(actionRequest is ActionRequestWithInitiator actionRequestWithInitiator))
            {
                return null;
            }

            var initiatorUpnFingerprint = actionRequestWithInitiator.InitiatorUpnFingerprint;
            // The recipient is checked before any storehouse lookup, so a request addressed to
            // another vault fails without reading or locking anything.
            if (!actionRequestWithInitiator.RecipientUpnFingerprint.Equals(vault.LocalUpnFingerprint))
            {
                throw new FatalCrossServiceException(
                    $"The vault with the UPN fingerprint \"{vault.LocalUpnFingerprint}\" is not the recipient of the action request with the locator \"{actionRequest.InstanceLocator}\".");
            }

            var actionAccountContext = LoadActionAccountContext(initiatorUpnFingerprint, actionRequestWithInitiator.RecipientUpnFingerprint,
                actionRequestWithInitiator.ServiceSavesInitiatorTally, actionRequestWithInitiator.ServiceSavesInitiatorAccount, serviceContext.Transaction);
            actionAccountContext.HasExpired(0);
            var tally = actionAccountContext.Tally;

            if (tally.Approval.IsBlockedPeer())
            {
                throw new FatalCrossServiceException("Can't process the action request for the tally because its approval indicates that the remote peer is blocked.", null,
                    new[]
                    {
                        new ExceptionDetail("Action request locator", actionRequest.InstanceLocator),
                        new ExceptionDetail("Tally locator", tally.InstanceLocator),
                        new ExceptionDetail("Account locator", actionAccountContext.AccountLocator)
                    });
            }

            // This relies on the order of the TallyApprovals values. For example, an approval
            // equal to UntrustedPeer rejects a non-anonymous request here, while an anonymous
            // request with the same approval continues.
            if (tally.Approval <= TallyApprovals.UntrustedPeer && !(actionRequest is AnonymousActionRequest))
            {
                throw new FatalCrossServiceException(
                    $"Can't process the action request for the initiator account because its approval (\"{tally.Approval}\") is \"{TallyApprovals.UntrustedPeer}\" or lower and the action request is not anonymous.", null,
                    new[]
                    {
                        new ExceptionDetail("Action request type", actionRequest.GetType().FullName),
                        new ExceptionDetail("Action request locator", actionRequest.InstanceLocator),
                        new ExceptionDetail("Tally locator", tally.InstanceLocator),
                        new ExceptionDetail("Account locator", actionAccountContext.AccountLocator)
                    });
            }

            // The tally was found by its processing identity fingerprint, so this separately
            // checks that its RemoteUpnFingerprint field also names the initiator.
            if (!actionRequestWithInitiator.InitiatorUpnFingerprint.Equals(tally.RemoteUpnFingerprint))
            {
                throw new RetryCrossServiceException("The tally is not the initiator of the action request.", null,
                    new[]
                    {
                        new ExceptionDetail("Remote UPN fingerprint", tally.RemoteUpnFingerprint),
                        new ExceptionDetail("Action request locator", actionRequest.InstanceLocator)
                    });
            }

            // The signature is verified against the identity stored in the tally, not one supplied
            // by the request, and only after the approval checks have passed.
            actionRequest.VerifySignature(tally.ProcessingIdentity);
            serviceContext.RemoteUpnFingerprint = actionAccountContext.RemoteUpnFingerprint;
            return actionAccountContext;
        }

        /// <summary>
        /// Returns null unless the request is an ActionRequestWithBeneficiary. The beneficiary's
        /// tally and account are loaded with the beneficiary fingerprint as the remote side and the
        /// recipient as the local side. The beneficiary then goes through the same blocked and
        /// approval checks as the initiator, plus two more: its account must differ from the
        /// initiator's, and its UPN must match the request. ProcessFirstRequestFrame calls this
        /// only when an initiator context exists, which the third validation requires.
        /// </summary>
        private static ActionAccountContext LoadBeneficiaryAccountContext(ActionRequest actionRequest, ActionServiceContext serviceContext,
            ActionAccountContext initiatorAccountContext)
        {
            ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
            ValidationUtils.ObjectHasContent(serviceContext, "serviceContext");
            ValidationUtils.ObjectHasContent(initiatorAccountContext, "initiatorAccountContext");

            if (!(actionRequest is ActionRequestWithBeneficiary actionRequestWithBeneficiary))
            {
                return null;
            }

            var beneficiaryUpnFingerprint = actionRequestWithBeneficiary.BeneficiaryUpnFingerprint;
            var beneficiaryUpn = actionRequestWithBeneficiary.BeneficiaryUpn;

            var actionAccountContext = LoadActionAccountContext(beneficiaryUpnFingerprint, actionRequestWithBeneficiary.RecipientUpnFingerprint,
                actionRequestWithBeneficiary.ServiceSavesBeneficiaryTally, actionRequestWithBeneficiary.ServiceSavesBeneficiaryAccount, serviceContext.Transaction);
            actionAccountContext.HasExpired(0);

            // For example, a request that names its own initiator as beneficiary resolves both
            // lookups to the same account and throws here.
            if (initiatorAccountContext.AccountLocator.Equals(actionAccountContext.AccountLocator))
            {
                throw new FatalCrossServiceException(
                    $"The account locator (\"{initiatorAccountContext.AccountLocator}\") of the initiator of the action request and the account locator (\"{actionAccountContext.AccountLocator}\") of the beneficiary are the same.");
            }

            if (actionAccountContext.Tally.Approval.IsBlockedPeer())
            {
                throw new FatalCrossServiceException(
                    $"Can't process any action request in the beneficiary account with the locator \"{actionAccountContext.AccountLocator}\" because its approval indicates that the remote peer is blocked.");
            }

            if (actionAccountContext.Tally.Approval <= TallyApprovals.UntrustedPeer && !(actionRequest is AnonymousActionRequest))
            {
                throw new FatalCrossServiceException(
                    $"Can't process an action request of type \"{actionRequest.GetType().FullName}\" in the beneficiary account with the locator \"{actionAccountContext.AccountLocator}\" because its approval (\"{actionAccountContext.Tally.Approval}\") is \"{TallyApprovals.UntrustedPeer}\" or lower and the action request is not anonymous.");
            }

            // The lookup matched only on the fingerprint, so this compares the full UPN of the
            // tally's processing identity with the beneficiary UPN in the request.
            var tallyUpn = actionAccountContext.Tally.ProcessingIdentity.Upn;
            if (!tallyUpn.Equals(beneficiaryUpn))
            {
                throw new FatalCrossServiceException(
                    $"The UPN \"{tallyUpn}\" of the processing identity of the beneficiary account is different than the beneficiary UPN \"{beneficiaryUpn}\" from the action request.");
            }

            return actionAccountContext;
        }

        #region IActionService Members

        /// <summary>
        /// Processes the action request.
        /// </summary>
        /// <param name="actionRequest">The action request.</param>
        /// <param name="serviceContext">The service context.</param>
        /// <param name="processRequestMethodInfo">The processing method.</param>
        /// <param name="actionRequestContext">The returned action request context.</param>
        /// <returns>The action response.</returns>
        public ActionResponse ProcessFirstRequestFrame(ActionRequest actionRequest, ActionServiceContext serviceContext,
            ProcessRequestMethodInfo processRequestMethodInfo, out ActionRequestContext actionRequestContext)
        {
            // Order of work: expiry, anonymous knowledge, initiator account, traffic filter,
            // replay check, and then either replay or fresh processing. The commit at the end runs
            // on both paths.
            ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
            ValidationUtils.ObjectHasContent(serviceContext, "serviceContext");
            ValidationUtils.ObjectHasContent(processRequestMethodInfo, "processRequestMethodInfo");

            var vault = serviceContext.Vault;

            // Anonymous requests are checked against a fixed validity of 23040. All other requests
            // use the ActionRequestValidity configured in the vault's appendix.
            var receivedActionRequestValidity = actionRequest is AnonymousActionRequest ? 23040 : vault.Appendix.ActionRequestValidity;
            actionRequest.HasExpired(receivedActionRequestValidity);

            // The result is null except for anonymous requests with mutual knowledge. In that case
            // it is the Tally or CreateAccountClientProgress that later becomes the request
            // context's anonymous knowledge.
            var processedStatus = ValidateAllowedAnonymousAction(actionRequest, serviceContext);

            LogManager.DebugAddFormat(
                "The action request with the locator \"{0}\" and the type \"{1}\" was received on port {2}.",
                actionRequest.InstanceLocator, actionRequest.GetType().FullName, serviceContext.ProcessingPort);

            var initiatorAccountContext = LoadInitiatorAccountContext(actionRequest, serviceContext);
            // The context is stored even when it is null, so code reading the service context can
            // tell that the request has no initiator account.
            serviceContext.InitiatorAccountContext = initiatorAccountContext;
            if (initiatorAccountContext != null)
            {
                // The traffic filter learns whether the initiator's IP address belongs to a known
                // peer. Without an initiator context, only CreateAccountClientProgress knowledge
                // updates it; Tally knowledge leaves it unchanged.
                TrafficFilter.UpdateKnownPeer(serviceContext.InitiatorIpAddress, initiatorAccountContext.Tally.IsKnownPeer());
            }
            else if (processedStatus != null)
            {
                if (processedStatus is CreateAccountClientProgress createAccountClientProgress)
                {
                    TrafficFilter.UpdateKnownPeer(serviceContext.InitiatorIpAddress, createAccountClientProgress.Approval.IsKnownPeer());
                }
            }

            ActionResponse response = null;
            // The two replay sources are exclusive: a request that saves sent responses is never
            // checked for an existing transported sheaf, even if it also sets that flag.
            if (actionRequest.ServiceSavesSentActionResponse)
                response = LoadExistingActionResponse(actionRequest, serviceContext);
            else if (actionRequest.ServiceIgnoresActionRequestIfTransportedSheafExists)
                response = CheckIfTransportedSheafExistsAndCreateBasicActionResponse(actionRequest, serviceContext);

            Locator responseLocator;
            // On replay the out context is null and nothing new is added or updated, but the
            // transaction is still committed below.
            if (response != null)
            {
                responseLocator = response.InstanceLocator;
                actionRequestContext = null;
            }
            else
            {
                // The beneficiary lookup runs only after the replay checks, so a replayed request
                // never loads or locks beneficiary records.
                var beneficiaryAccountContext = initiatorAccountContext != null
                    ? LoadBeneficiaryAccountContext(actionRequest, serviceContext, initiatorAccountContext)
                    : null;

                // A new locator is created for the response before the processing method runs, and
                // it is handed to it through the request context.
                responseLocator = CryptoUtils.GetLocator(0);

                actionRequestContext =
                    CreateDerivedRequestContext(actionRequest.GetType(), serviceContext, processedStatus, responseLocator, initiatorAccountContext, beneficiaryAccountContext);

                // The processing method is called by reflection on this instance with the request
                // and context as its two arguments. Exceptions it throws reach the caller wrapped
                // in TargetInvocationException.
                response =
                    processRequestMethodInfo.MethodInfo.Invoke(this, new object[] { actionRequest, actionRequestContext }) as ActionResponse;
                // A null result is allowed only for multiframe requests. In that case a
                // LastFrameActionResponse is created with the vault's solitary identity and no
                // content; other request types throw.
                if (response == null)
                {
                    if (!(actionRequest is IActionRequestWithMultiframeResponse))
                    {
                        throw new FatalCrossServiceException(
                            $"The action response which is to be sent back to the initiator of the action request with the type \"{actionRequest.GetType().FullName}\" is missing.");
                    }

                    response = new LastFrameActionResponse(CryptoUtils.GetLocator(0), actionRequest, null, vault.GetSolitaryIdentity());
                }
                // The response is signed before it is stored, and before its
                // SecondaryProcessingState is copied into the progress.
                response.Sign(vault.ProcessingIdentity);

                ActionServiceProgress progress = null;
                if (actionRequest.ServiceSavesProgress)
                {
                    // The progress stores the transported sheaf locator as its referred locator
                    // and keeps the response's secondary state. GetMandatoryActionServiceProgress
                    // relies on both later, when it rebuilds a response for a repeated request.
                    progress = new ActionServiceProgress(CryptoUtils.GetLocator(0), actionRequest.InitiatorUpnFingerprint, actionRequest.RecipientUpnFingerprint,
                        actionRequest.TransportedSheafLocator, actionRequest.GetType().FullName, response.SecondaryProcessingState);
                }

                // All additions and updates below go into the same transaction, and none of them
                // takes effect before Commit.
                if (actionRequest.ServiceSavesReceivedActionRequest)
                    serviceContext.Transaction.AddSheaf(actionRequest, "ServiceReceivedActionRequests");

                if (actionRequest.ServiceSavesSentActionResponse && response != null)
                    serviceContext.Transaction.AddSheaf(response, "ServiceSentActionResponses");

                if (initiatorAccountContext != null)
                {
                    // This cast cannot fail: LoadInitiatorAccountContext returns a non-null
                    // context only for an ActionRequestWithInitiator.
                    var arwi = (ActionRequestWithInitiator)actionRequest;

                    // These flags are the same ones that chose write locks when the records were
                    // loaded, so only write-locked records are updated.
                    if (arwi.ServiceSavesInitiatorTally)
                        serviceContext.Transaction.UpdateSheaf(initiatorAccountContext.Tally, "ProcessingIdentityContainers");
                    if (arwi.ServiceSavesInitiatorAccount)
                        serviceContext.Transaction.UpdateSheaf(initiatorAccountContext.Account, "Accounts");
                }

                if (beneficiaryAccountContext != null)
                {
                    // This cast cannot fail: the beneficiary context is non-null only for an
                    // ActionRequestWithBeneficiary.
                    var arwb = (ActionRequestWithBeneficiary)actionRequest;

                    if (arwb.ServiceSavesBeneficiaryTally)
                        serviceContext.Transaction.UpdateSheaf(beneficiaryAccountContext.Tally, "ProcessingIdentityContainers");
                    if (arwb.ServiceSavesBeneficiaryAccount)
                        serviceContext.Transaction.UpdateSheaf(beneficiaryAccountContext.Account, "Accounts");
                }

                if (progress != null)
                    serviceContext.Transaction.AddSheaf(progress, "ActionProgresses");
            }
            // The commit happens only after every check and the processing method have succeeded.
            // An exception anywhere earlier skips it.
            serviceContext.Transaction.Commit();

            LogManager.DebugAddFormat(
                "The action request with the locator \"{0}\" and the type \"{1}\" was successfully processed on port {2}.",
                actionRequest.InstanceLocator, actionRequest.GetType().FullName, serviceContext.ProcessingPort);

            return response;
        }

        /// <summary>
        /// Processes the action request if the action recipient needs to respond in multiple frames (this method represents a frame after the first one).
        /// </summary>
        /// <param name="actionRequest">The action request.</param>
        /// <param name="serviceContext">The service context.</param>
        /// <param name="actionRequestContext">The action request context.</param>
        /// <param name="processRequestMethodInfo">The processing method.</param>
        /// <returns>The action response.</returns>
        public ActionResponse ProcessSecondaryRequestFrame(ActionRequest actionRequest, ActionServiceContext serviceContext,
            ActionRequestContext actionRequestContext, ProcessRequestMethodInfo processRequestMethodInfo)
        {
            // Later frames do no expiry, account, replay or storage work. They depend on the
            // request context that ProcessFirstRequestFrame returned and on the caller to manage
            // the transaction.
            ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
            ValidationUtils.ObjectHasContent(serviceContext, "serviceContext");
            ValidationUtils.ObjectHasContent(actionRequestContext, "actionRequestContext");
            ValidationUtils.ObjectHasContent(processRequestMethodInfo, "processRequestMethodInfo");

            var vault = serviceContext.Vault;

            // The processing method is called with the same arguments as for the first frame, but
            // it receives the existing context instead of a new one.
            var response =
                processRequestMethodInfo.MethodInfo.Invoke(this, new object[] { actionRequest, actionRequestContext }) as ActionResponse;
            if (response == null)
            {
                if (!(actionRequest is IActionRequestWithMultiframeResponse))
                {
                    throw new FatalCrossServiceException(
                        $"The action response which is to be sent back to the initiator of the action request with the type \"{actionRequest.GetType().FullName}\" is missing.");
                }

                // As in the first frame, a null result is replaced by an empty
                // LastFrameActionResponse, but only for multiframe requests.
                response = new LastFrameActionResponse(CryptoUtils.GetLocator(0), actionRequest, null, vault.GetSolitaryIdentity());
            }

            // Unlike the first frame, which signs every response, this frame signs only responses
            // that do not implement IMultiframeActionResponse.
            if (!(response is IMultiframeActionResponse))
                response.Sign(vault.ProcessingIdentity);

            return response;
        }

        #endregion
    }
}
