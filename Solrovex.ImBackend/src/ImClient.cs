/*
 * Handles action responses on the client. An account-creation success adds the returned presenter
 * as an account under the vault that matches the initiator's UPN fingerprint. Download responses
 * arrive as file parts, which are appended in order after position and size checks, and each
 * file's CurrentSize is advanced; UpdateDownloadFiles prepares the save folder and checks names
 * and space. After the last download frame, the letter's summary and emoticon symbol are loaded,
 * and if the account approved the response, the symbol's command may set the wallpaper or install
 * custom emoticons.
 */
using System;
using System.Linq;
using Solrovex.ActionClient;
using Solrovex.ActionProcessor;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.ApplicationBackend;
using Solrovex.CoreDocuments;
using Solrovex.Controls;
using Solrovex.StarkDocuments;

namespace Solrovex.ImBackend
{
    public class ImClient : ActionClient.ActionClient
    {
        #region Protected Constructors

        protected ImClient() { }

        #endregion

        #region Class Methods

        private static void ChangeWallpaper(DownloadFilesActionRequest actionRequest, ActionResponseContext responseContext, string messageSummary, string emoticonSymbol)
        {
            ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
            ValidationUtils.ObjectHasContent(responseContext, "responseContext");
            ValidationUtils.TextHasContent(messageSummary, "messageSummary");

            // Responses approved below ApprovedByAccount are ignored without error, as are symbols
            // with no descriptor or with a command other than BackgroundWallpaper; messageSummary
            // must have content, while an empty symbol just yields no descriptor.
            if (responseContext.ClientContext.Tally.Approval < ImResponseApprovals.ApprovedByAccount)
                return;

            // The cast assumes the client context's host is an ActionClientHost; any other host
            // type throws InvalidCastException.
            ActionClientHost actionClientHost = (ActionClientHost)responseContext.ClientContext.ActionClientHost;
            EmoticonSymbolDescriptor emoticonSymbolDescriptor = actionClientHost.GetEmoticonDescriptorFromSymbol(emoticonSymbol);

            if ((emoticonSymbolDescriptor == null) || (emoticonSymbolDescriptor.EmoticonCommand != EmoticonCommands.BackgroundWallpaper))
                return;

            string processorRootLocation = responseContext.ClientContext.ProcessorConfiguration.RootSaveFolderName;
            TextOnImageConfiguration textOnImageConfiguration = actionClientHost.GetTextOnImageConfiguration();
            // The image is built from the files saved for this letter, found through the root save
            // folder, the access granter locator and its creation time; the summary and symbol
            // supply the text drawn on it.
            string textToWriteOnImage = ApplicationWallpaperUtils.GetTextToWriteOnImage(messageSummary, emoticonSymbol, actionRequest.AttachedFiles);

            ApplicationWallpaperUtils.Set(actionRequest.AttachedFiles, processorRootLocation, actionRequest.AccessGranterLocator, actionRequest.AccessGranterCreationTime, LocalPeerDirections.Remote, textToWriteOnImage, textOnImageConfiguration);
        }


        private static void UpdateWithCustomEmoticons(DownloadFilesActionRequest actionRequest, ActionResponseContext responseContext, string emoticonSymbol)
        {
            ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
            ValidationUtils.ObjectHasContent(responseContext, "responseContext");

            if (responseContext.ClientContext.Tally.Approval < ImResponseApprovals.ApprovedByAccount)
                return;

            ActionClientHost actionClientHost = (ActionClientHost)responseContext.ClientContext.ActionClientHost;
            EmoticonSymbolDescriptor emoticonSymbolDescriptor = actionClientHost.GetEmoticonDescriptorFromSymbol(emoticonSymbol);

            if ((emoticonSymbolDescriptor == null) || (emoticonSymbolDescriptor.EmoticonCommand != EmoticonCommands.CustomEmoticon))
                return;

            // Image files from the letter's save folder go into the shared custom-emoticons
            // folder. The name list is then read from that whole folder, so it includes emoticons
            // installed earlier, and the host pushes the full list to the UI thread.
            FileUtils.CopyFolderContent(AttachedFilesUtils.GetSaveFolderName(responseContext.ClientContext.ProcessorConfiguration.RootSaveFolderName, actionRequest.AccessGranterLocator, actionRequest.AccessGranterCreationTime), AlgorithmPool.GetCustomEmoticonsFolderName(), false, FileExtensions.ImageFile);

            Strings fileNames = new Strings();

            FileUtils.CollectFileNamesFromFolder(AlgorithmPool.GetCustomEmoticonsFolderName(), fileNames);
            actionClientHost.UpdateWithCustomEmoticons(fileNames);
        }

        #endregion

        #region Instance Methods

        #region Misc.

        /// <summary>
        /// Makes sure the letter's save folder exists, checks the attached file names and the
        /// available space, then sets each file's sizes from what is already saved and returns the
        /// result of that call; the two out sizes are discarded.
        /// </summary>
        public bool UpdateDownloadFiles(DownloadFilesActionRequest actionRequest, ActionClientContext clientContext)
        {
            ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
            ValidationUtils.ObjectHasContent(clientContext, "clientContext");

            string processorRootLocation = clientContext.ProcessorConfiguration.RootSaveFolderName;

            FileUtils.CreateFolder(AttachedFilesUtils.GetSaveFolderName(processorRootLocation, actionRequest.AccessGranterLocator, actionRequest.AccessGranterCreationTime));

            AttachedFilesUtils.ValidateFileNames(actionRequest.AttachedFiles, processorRootLocation, actionRequest.AccessGranterLocator, actionRequest.AccessGranterCreationTime);
            AttachedFilesUtils.ValidateAvailableSpaceWithSavedFiles(actionRequest.AttachedFiles, processorRootLocation, actionRequest.AccessGranterLocator, actionRequest.AccessGranterCreationTime, 0);

            long attachedFilesSize;
            long currentSize;

            return AttachedFilesUtils.UpdateSizesFromSavedFiles(actionRequest.AttachedFiles, processorRootLocation, actionRequest.AccessGranterLocator, actionRequest.AccessGranterCreationTime, out attachedFilesSize, out currentSize);
        }

        #endregion

        #region IActionClientProcessor Members

        public void ProcessCreateAccountWithUpn(CreateAccountAnonymousActionResponse successResponse, ErrorActionResponse errorResponse, ActionResponseContext responseContext)
        {
            ValidationUtils.ObjectHasContent(responseContext, "responseContext");

            // Only a success response is processed; errorResponse is never read, so an error
            // leaves storage untouched.
            if (successResponse == null)
                return;

            ActionClientContext clientContext = responseContext.ClientContext;
            // The request and progress casts assume this response belongs to a create-account
            // action. The vault is found with the speckle filter on the initiator's UPN
            // fingerprint, among all types derived from Vault in the ProcessingIdentityContainers
            // collection, and its storehouse key becomes the new account's parent.
            Locator processingIdentityUpnFingerprint = ((CreateAccountAnonymousActionRequest)clientContext.ActionRequest).InitiatorUpnFingerprint;
            SpeckleFilter speckleFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", processingIdentityUpnFingerprint);
            Speckle containerParent = clientContext.Transaction.CollectFirstSpeckle(PortableTypes.FindAllDerived(typeof(Vault), false), new SpeckleFilters(speckleFilter), "ProcessingIdentityContainers");
            CreateAccountClientProgress ioProgress = (CreateAccountClientProgress)clientContext.ActionProgress;

            ActionProcessorStorehouseUtils.AddAccountFromPresenter(
                clientContext.Transaction,
                containerParent.StorehouseKey,
                successResponse.Presenter,
                ioProgress.TallyEntityName,
                ioProgress.Approval,
                ioProgress.AlternativePeerAddress);
        }


        public void ProcessPushUpdatePresenter(PushUpdatePresenterActionResponse successResponse, ErrorActionResponse errorResponse, ActionResponseContext responseContext)
        {
            ValidationUtils.ObjectHasContent(responseContext, "responseContext");

            // Nothing to do here.
        }


        public void ProcessSendLetter(SendLetterActionResponse successResponse, ErrorActionResponse errorResponse, ActionResponseContext responseContext)
        {
            ValidationUtils.ObjectHasContent(responseContext, "responseContext");

            // Nothing to do here.
        }


        public void ProcessDownloadFiles(DownloadFilesActionResponse successResponse, ErrorActionResponse errorResponse, ActionResponseContext responseContext)
        {
            ValidationUtils.ObjectHasContent(responseContext, "responseContext");

            // Without a success response there is no file part, so nothing is written.
            if (successResponse == null)
                return;

            DownloadFilesActionRequest actionRequest = (DownloadFilesActionRequest)responseContext.ClientContext.ActionRequest;
            string processorRootLocation = responseContext.ClientContext.ProcessorConfiguration.RootSaveFolderName;
            string fileName = AttachedFilesUtils.GetSaveFileName(successResponse.FileName.RelativeFileName, processorRootLocation, actionRequest.AccessGranterLocator, actionRequest.AccessGranterCreationTime);
            int partSize = successResponse.FilePart.Length;
            // The part is matched to the request's attached file by its name; a name the request
            // does not list gives null and is rejected, since there would be no expected size to
            // check against.
            AttachedFile attachedFile = actionRequest.AttachedFiles[successResponse.FileName];

            if (attachedFile == null)
            {
                throw new ValidationException(String.Format("The action client has received {0} bytes for the position {1} of the file. However, the action request doesn't refer this file.", partSize, successResponse.FromPosition), null, null, new ExceptionDetail[]
                {
                    new ExceptionDetail("File name", fileName),
                    new ExceptionDetail("Action request locator", actionRequest.InstanceLocator),
                });
            }

            // The save path's directory may not exist yet, so it is created before the stream
            // opens.
            FileUtils.CreateFolder(System.IO.Path.GetDirectoryName(fileName));

            // Append creates a missing file and opens at the end, so the current length is the
            // offset where the next byte lands. FromPosition must equal it, so parts must arrive
            // in order with no gap or repeat. Example: with 600 bytes saved, a part at position
            // 600 is accepted, while a resent part at 300 throws.
            using (System.IO.FileStream fileStream = new System.IO.FileStream(fileName, System.IO.FileMode.Append, System.IO.FileAccess.Write))
            {
                if (fileStream.Length != successResponse.FromPosition)
                {
                    throw new ValidationException(String.Format("The action client has received {0} bytes for the position {1} of the file. However, the file currently has {2} bytes, so the position is invalid.", partSize, successResponse.FromPosition, fileStream.Length), null, null, new ExceptionDetail[]
                    {
                        new ExceptionDetail("File name", fileName),
                        new ExceptionDetail("Action request locator", actionRequest.InstanceLocator),
                    });
                }

                // The sum is checked so a huge part can't wrap around and pass the test. Example:
                // with an expected size of 1000 and 600 bytes saved, a 300-byte part makes 900 and
                // is written, while a 500-byte part makes 1100 and throws.
                checked
                {
                    if (fileStream.Length + partSize > attachedFile.Size)
                    {
                        throw new ValidationException(String.Format("The action client has received {0} bytes for the position {1} of the file. However, the file currently has {2} bytes and its expected size is {3}, so the received position or size is invalid.", partSize, successResponse.FromPosition, fileStream.Length, attachedFile.Size), null, null, new ExceptionDetail[]
                        {
                            new ExceptionDetail("File name", fileName),
                            new ExceptionDetail("Action request locator", actionRequest.InstanceLocator),
                        });
                    }
                }

                LogManager.DebugAddFormat("The action client has received {0} bytes for the file \"{1}\", for position {2}.", partSize, fileName, successResponse.FromPosition);
                fileStream.Write(successResponse.FilePart, 0, partSize);
            }

            // CurrentSize is raised only after the write succeeds, so it grows only by bytes that
            // were written; the checked block turns an overflow into an exception.
            checked
            {
                attachedFile.CurrentSize += partSize;
            }
        }


        public void ProcessLastFrameDownloadFiles(DownloadFilesActionRequest actionRequest, LastFrameActionResponse actionResponse, ActionResponseContext responseContext)
        {
            ValidationUtils.ObjectHasContent(actionRequest, "actionRequest");
            ValidationUtils.ObjectHasContent(actionResponse, "actionResponse");
            ValidationUtils.ObjectHasContent(responseContext, "responseContext");

            string messageSummary;
            string emoticonSymbol;

            ApplicationBackendStorehouse.LoadLetterMessageSummaryAndEmoticonSymbol(responseContext.ClientContext.StorehouseProvider, actionRequest.AccessGranterLocator, out messageSummary, out emoticonSymbol);
            // Both finishing steps run in this order; each looks up the emoticon symbol itself and
            // acts only when its own command and the approval level match, otherwise returning
            // quietly.
            ChangeWallpaper(actionRequest, responseContext, messageSummary, emoticonSymbol);
            UpdateWithCustomEmoticons(actionRequest, responseContext, emoticonSymbol);
        }

        #endregion

        #endregion
    }
}
