using System;
using Solrovex.ActionProcessor;
using Solrovex.Cloning;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.Storehouse;

namespace Solrovex.ActionService
{
    /// <summary>
    /// The action service of the peer documents: it answers the requests that the action client of a
    /// remote peer sends (one handler per request type, invoked by <see cref="ActionService"/> inside
    /// the transaction of the first frame).
    /// </summary>
    public abstract class StarkActionService : ActionService
    {
        protected StarkActionService()
        {
        }

        /// <summary>
        /// Proves to the initiator that this peer holds the UPN.
        /// </summary>
        public ActionResponse ProcessResolveUpn(ResolveUpnAnonymousActionRequest actionRequest, ActionRequestContext requestContext)
        {
            ValidationUtils.ObjectHasContent(actionRequest, nameof(actionRequest));
            ValidationUtils.ObjectHasContent(requestContext, nameof(requestContext));

            return new ResolveUpnAnonymousActionResponse(requestContext.ActionResponseLocator, actionRequest, null,
                requestContext.ServiceContext.Vault.GetSolitaryIdentity());
        }

        /// <summary>
        /// Answers an account creation with the presenter of the vault, made for the approval that the
        /// mutual knowledge (the initiator's tally or this peer's own account creation request) gives
        /// the initiator. The initiator creates its account from it.
        /// </summary>
        public ActionResponse ProcessCreateAccount(CreateAccountAnonymousActionRequest actionRequest, ActionRequestContext requestContext)
        {
            ValidationUtils.ObjectHasContent(actionRequest, nameof(actionRequest));
            ValidationUtils.ObjectHasContent(requestContext, nameof(requestContext));

            ActionServiceContext serviceContext = requestContext.ServiceContext;
            TallyApprovals approval = requestContext.AnonymousKnowledge is Tally tally ? tally.Approval :
                ((CreateAccountClientProgress)requestContext.AnonymousKnowledge).Approval;

            // The vault as stored now: the service's copy is the one loaded when it started, before any edit.
            Vault vault = (Vault)serviceContext.Transaction.LoadSheaf(serviceContext.Vault.InstanceLocator, StorehouseRealms.ProcessingIdentityContainers,
                typeof(Vault), SheafLocks.None, out _);
            Presenter presenter = ActionProcessorStorehouseUtils.GetPresenter(serviceContext.Transaction, actionRequest.MacAlg,
                actionRequest.AsymmSigningPaddingAlg, vault, approval, actionRequest.SignatureHashSerializer);
            return new CreateAccountAnonymousActionResponse(requestContext.ActionResponseLocator, actionRequest, null, presenter);
        }

        /// <summary>
        /// Replaces the initiator's presenter (and photo) with the pushed one, which the former
        /// presenter's identity must have signed.
        /// </summary>
        public ActionResponse ProcessPushUpdatePresenter(PushUpdatePresenterActionRequest actionRequest, ActionRequestWithInitiatorContext requestContext)
        {
            ValidationUtils.ObjectHasContent(actionRequest, nameof(actionRequest));
            ValidationUtils.ObjectHasContent(requestContext, nameof(requestContext));

            ActionServiceContext serviceContext = requestContext.ServiceContext;
            if (!actionRequest.Presenter.CreatorUpnFingerprint.Equals(actionRequest.InitiatorUpnFingerprint))
            {
                throw new FatalCrossServiceException("The pushed presenter is not the presenter of the initiator of the action request.", null,
                    new ExceptionDetail("Presenter locator", actionRequest.Presenter.InstanceLocator));
            }

            ActionProcessorStorehouseUtils.AddAccountFromPresenter(serviceContext.Transaction, serviceContext.Vault.InstanceLocator,
                actionRequest.Presenter, null, requestContext.InitiatorAccountContext.Tally.Approval, null);
            return new PushUpdatePresenterActionResponse(requestContext.ActionResponseLocator, actionRequest, null);
        }

        /// <summary>
        /// Stores the received letter; when it has attached files, queues the request that downloads
        /// them from the sender, which the action client manager is told about after the commit.
        /// </summary>
        public ActionResponse ProcessSendLetter(SendLetterActionRequest actionRequest, ActionRequestWithInitiatorContext requestContext)
        {
            ValidationUtils.ObjectHasContent(actionRequest, nameof(actionRequest));
            ValidationUtils.ObjectHasContent(requestContext, nameof(requestContext));

            ActionServiceContext serviceContext = requestContext.ServiceContext;
            IStorehouseTransaction transaction = serviceContext.Transaction;
            Vault vault = serviceContext.Vault;
            Tally tally = requestContext.InitiatorAccountContext.Tally;
            Letter letter = actionRequest.Letter;

            if (!letter.InitiatorUpnFingerprint.Equals(actionRequest.InitiatorUpnFingerprint) || !letter.RecipientUpnFingerprint.Equals(actionRequest.RecipientUpnFingerprint))
            {
                throw new FatalCrossServiceException("The sender and the recipient of the letter are not the initiator and the recipient of the action request.", null,
                    new ExceptionDetail("Letter locator", letter.InstanceLocator));
            }
            // Transient letters travel unsigned, inside the signed request.
            if (!letter.IsTransient)
                letter.VerifySignature(tally.ProcessingIdentity);

            transaction.AddSheaf(letter, StorehouseRealms.Posts);

            if (letter.HasAttachedFiles)
            {
                DownloadFilesActionRequest downloadRequest = new DownloadFilesActionRequest(CryptoUtils.GetLocator(0), actionRequest.MacAlg,
                    actionRequest.AsymmSigningPaddingAlg, actionRequest.SignatureHashSerializer, vault.LocalUpnFingerprint, tally.RemoteUpn,
                    vault.Appendix.ActionRequestValidity, 0, letter.InstanceLocator, letter.CreationTime, Cloner.Deep(letter.AttachedFiles));
                downloadRequest.Sign(vault.ProcessingIdentity);
                transaction.AddSheaf(downloadRequest, StorehouseRealms.ActionRequestsToSend);

                DownloadFilesActionClientProgress downloadProgress = new DownloadFilesActionClientProgress(CryptoUtils.GetLocator(0),
                    downloadRequest.InitiatorUpnFingerprint, downloadRequest.RecipientUpnFingerprint, letter.InstanceLocator,
                    downloadRequest.GetType().FullName, downloadRequest.InstanceLocator, downloadRequest.DocumentExpirationTime, downloadRequest.ClientProgressIsPermanent);
                transaction.AddSheaf(downloadProgress, StorehouseRealms.ActionProgresses);

                serviceContext.NotifyActionClientManagerAboutRequests.Add(downloadRequest.InstanceLocator);
            }

            return new SendLetterActionResponse(requestContext.ActionResponseLocator, actionRequest, null);
        }

        /// <summary>
        /// Sends the attached files of a letter that this vault sent to the initiator, one part per
        /// frame, each file from the size the initiator already has; null (the last frame) when all
        /// are sent. The files are read from the sender's own copy of the letter, never from the
        /// names in the request.
        /// </summary>
        public ActionResponse ProcessDownloadFiles(DownloadFilesActionRequest actionRequest, ActionRequestWithInitiatorContext requestContext)
        {
            ValidationUtils.ObjectHasContent(actionRequest, nameof(actionRequest));
            ValidationUtils.ObjectHasContent(requestContext, nameof(requestContext));

            ActionServiceContext serviceContext = requestContext.ServiceContext;
            if (serviceContext.IsFirstFrame)
            {
                Letter letter = serviceContext.Transaction.LoadSheaf(actionRequest.AccessGranterLocator, StorehouseRealms.Posts, typeof(Letter),
                    SheafLocks.None, out _) as Letter;
                if (letter == null || !letter.InitiatorUpnFingerprint.Equals(actionRequest.RecipientUpnFingerprint) ||
                    !letter.RecipientUpnFingerprint.Equals(actionRequest.InitiatorUpnFingerprint))
                {
                    throw new FatalCrossServiceException("The letter whose attached files are requested doesn't exist or wasn't sent to the initiator.", null,
                        new ExceptionDetail("Letter locator", actionRequest.AccessGranterLocator));
                }
                foreach (AttachedFile attachedFile in actionRequest.AttachedFiles)
                {
                    AttachedFile letterFile = letter.AttachedFiles[attachedFile];
                    if (letterFile == null || letterFile.Size != attachedFile.Size)
                    {
                        throw new FatalCrossServiceException("The requested file isn't attached to the letter.", null,
                            new ExceptionDetail("File name", attachedFile.RelativeFileName), new ExceptionDetail("Letter locator", letter.InstanceLocator));
                    }
                }
                requestContext.FrameState = letter.AttachedFiles;
            }

            AttachedFiles localFiles = (AttachedFiles)requestContext.FrameState;
            AttachedFile file = AttachedFilesUtils.GetAttachedFileToSend(actionRequest.AttachedFiles);
            if (file == null)
                return null;

            AttachedFile localFile = localFiles[file];
            if (AttachedFilesUtils.CheckIfChangedOriginalFile(localFiles, localFile))
            {
                throw new FatalCrossServiceException("The attached file was changed or deleted since the letter was sent.", null,
                    new ExceptionDetail("File name", file.RelativeFileName));
            }

            ActionServiceConfiguration configuration = serviceContext.ProcessorConfiguration.ActionService;
            int partSize = EntropyPool.GetInt(configuration.DownloadFilePartSizeMin, configuration.DownloadFilePartSizeMax + 1, true);
            byte[] filePart = FileUtils.Read(localFile.AbsoluteFileName, file.CurrentSize, partSize);

            DownloadFilesActionResponse actionResponse = new DownloadFilesActionResponse(
                serviceContext.IsFirstFrame ? requestContext.ActionResponseLocator : CryptoUtils.GetLocator(0), actionRequest, null,
                new AttachedFileName(file), file.CurrentSize, filePart, null);
            // The request's sizes follow the frames sent, for the next frame and the progress shown.
            file.CurrentSize += filePart.Length;
            return actionResponse;
        }
    }
}
