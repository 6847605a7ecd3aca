using System;
using System.Collections.Generic;
using Solrovex.ActionProcessor;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.Serialization;
using Solrovex.Storehouse;

namespace Solrovex.ActionService
{
    /// <summary>
    /// Helpers of the action service runtime: mutual knowledge, response frames and error responses.
    /// </summary>
    public static class ActionServiceUtils
    {
        /// <summary>
        /// Returns what the local peer knows of the initiator of an anonymous request: the tally of the
        /// initiator, else the progress of the local peer's own request to create an account with the
        /// initiator, else null.
        /// </summary>
        public static Sheaf GetAnonymousActionRequestKnowledge(AnonymousActionRequestWithMutualKnowledge actionRequest, IStorehouseTransaction transaction)
        {
            ValidationUtils.ObjectHasContent(actionRequest, nameof(actionRequest));
            ValidationUtils.ObjectHasContent(transaction, nameof(transaction));

            // The knowledge is looked up by the claimed initiator, so the identity that signed the
            // request must be that initiator.
            if (actionRequest.InitiatorIdentity.Find(actionRequest.InitiatorUpnFingerprint) == null)
            {
                throw new FatalCrossServiceException("The identity of the initiator of the anonymous action request doesn't have the initiator UPN fingerprint.", null,
                    new ExceptionDetail("Action request locator", actionRequest.InstanceLocator));
            }

            SpeckleFilter tallyFilter = new SpeckleFilter(Tally.RemoteUpnFingerprintFilterIdentifier, actionRequest.InitiatorUpnFingerprint);
            Sheaf tally = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Tally), false), new SpeckleFilters(tallyFilter),
                StorehouseRealms.ProcessingIdentityContainers, SheafLocks.None, out _) as Tally;
            if (tally != null)
                return tally;

            SpeckleFilter initiatorFilter = new SpeckleFilter(ActionProgress.InitiatorUpnFingerprintFilterIdentifier, actionRequest.RecipientUpnFingerprint);
            SpeckleFilter recipientFilter = new SpeckleFilter(ActionProgress.RecipientUpnFingerprintFilterIdentifier, actionRequest.InitiatorUpnFingerprint);
            return transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(CreateAccountClientProgress), false), new SpeckleFilters(initiatorFilter, recipientFilter),
                StorehouseRealms.ActionProgresses, SheafLocks.None, out _) as CreateAccountClientProgress;
        }

        /// <summary>
        /// Returns the frame to send for a response: the response encrypted with the request's response
        /// key (bare when a multiframe request lets its frames go unencrypted), steganographically
        /// obfuscated for the recipient UPN, as the action client reveals it.
        /// </summary>
        public static byte[] PrepareActionResponse(EncryptedEnvelope requestEnvelope, ActionRequest actionRequest, ActionResponse actionResponse,
            Upn recipientUpn, ISerializer serializer)
        {
            ValidationUtils.ObjectHasContent(requestEnvelope, nameof(requestEnvelope));
            ValidationUtils.ObjectHasContent(actionRequest, nameof(actionRequest));
            ValidationUtils.ObjectHasContent(actionResponse, nameof(actionResponse));
            ValidationUtils.ObjectHasContent(recipientUpn, nameof(recipientUpn));
            ValidationUtils.ObjectHasContent(serializer, nameof(serializer));

            byte[] buffer;
            if (actionResponse is IMultiframeActionResponse && actionRequest is IActionRequestWithMultiframeResponse multiframeRequest &&
                !multiframeRequest.ServiceMustEncryptResponsesInFrames)
            {
                buffer = serializer.SaveToBuffer(actionResponse);
            }
            else
            {
                // The response envelope takes the algorithms of the request envelope.
                SymmEncryptedEnvelope responseEnvelope = new SymmEncryptedEnvelope(CryptoUtils.GetLocator(0), requestEnvelope.MacAlg,
                    actionRequest.ServiceShouldCompressResponse ? requestEnvelope.CompressionAlg : null, requestEnvelope.SymmAlg,
                    (requestEnvelope as SymmEncryptedEnvelope)?.PasswordBlenderAlg);
                responseEnvelope.EncryptedDocumentBlockSize = requestEnvelope.EncryptedDocumentBlockSize;
                responseEnvelope.EncryptableDocument = actionResponse;
                buffer = responseEnvelope.SaveToBuffer(null, actionRequest.ResponseEncryptionKey, serializer);
            }

            return recipientUpn.UpnAlg.SteganographicAlg.Obfuscate(buffer, actionRequest.ResponseEncryptionKey, recipientUpn.Fingerprint.Value, 0);
        }

        /// <summary>
        /// Returns the signed error response sent back for a request whose processing failed.
        /// </summary>
        public static ActionResponse CreateErrorResponse(ActionRequest actionRequest, Vault serviceVault, Exception exception, bool isTimeoutException)
        {
            ValidationUtils.ObjectHasContent(actionRequest, nameof(actionRequest));
            ValidationUtils.ObjectHasContent(serviceVault, nameof(serviceVault));

            ErrorActionResponse errorResponse = new ErrorActionResponse(CryptoUtils.GetLocator(0), actionRequest, null,
                serviceVault.GetSolitaryIdentity(), exception, isTimeoutException);
            errorResponse.Sign(serviceVault.ProcessingIdentity);
            return errorResponse;
        }

        /// <summary>
        /// A listener serves all the vaults of its port with one communication frame algorithm, so the
        /// UPNs of the vaults of a port must use the same one.
        /// </summary>
        public static void VerifySameUpnAlgorithmsPerPort(ActionServiceVaults actionServiceVaults)
        {
            ValidationUtils.ObjectHasContent(actionServiceVaults, nameof(actionServiceVaults));

            Dictionary<ushort, string> algorithmNames = new Dictionary<ushort, string>();
            foreach (ActionServiceVault actionServiceVault in actionServiceVaults)
            {
                Upn upn = actionServiceVault.Vault.LocalUpn;
                string algorithmName = RegistrableAlgorithmUtils.GetAlgorithmName(upn.UpnAlg.CommunicationFrameAlg);
                if (!algorithmNames.TryGetValue(upn.Port, out string portAlgorithmName))
                    algorithmNames.Add(upn.Port, algorithmName);
                else if (!TextUtils.Equals(portAlgorithmName, algorithmName))
                    throw new ValidationException($"The vaults with the processing port {upn.Port} use different communication frame algorithms (\"{portAlgorithmName}\" and \"{algorithmName}\").", null, null,
                        new ExceptionDetail("Vault locator", actionServiceVault.Vault.InstanceLocator));
            }
        }
    }
}
