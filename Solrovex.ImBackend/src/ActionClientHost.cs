/*
 * Bridges action-processing code to the client UI model. Each public host method hands its work to
 * InvokeOnUiThread, which runs the matching private OnUiThread method on the application
 * dispatcher and waits for it, so model updates happen on the UI thread whichever thread calls in.
 * UI refreshes after an action are routed by the request's globally registered type name to the
 * accounts model or the letters model. The OnUiThread methods share one error rule: critical
 * exceptions are rethrown with their stack trace, and any other is logged and rethrown wrapped in
 * BackgroundOperationException, which InvokeOnUiThread then raises again on the calling thread.
 */
using System;
using System.Windows.Threading;
using Solrovex.ActionProcessor;
using Solrovex.CoreDocuments;
using Solrovex.StarkDocuments;
using Solrovex.Kernel;
using Solrovex.Cloning;

namespace Solrovex.ImBackend
{
    public class ActionClientHost : ActionProcessorHost, IActionClientHost
    {
        #region Protected Constructors

        /// <summary>
        /// Leaves ApplicationModel unset, so members that use it fail until a derived class assigns
        /// it through the protected setter.
        /// </summary>
        protected ActionClientHost() { }


        public ActionClientHost(ApplicationModel applicationModel)
            : base(applicationModel) { }

        #endregion

        #region Instance Methods

        #region Misc.

        /// <summary>
        /// Reloads the accounts tied to the revoked service's UPN fingerprint; when the storehouse
        /// model or its accounts model is null, nothing is reloaded and no error is raised.
        /// </summary>
        private void UpdateUiRevokedServiceVaultOnUiThread(Upn serviceUpn)
        {
            try
            {
                if (this.ApplicationModel.StorehouseModel != null)
                {
                    if (this.ApplicationModel.StorehouseModel.AccountsModel != null)
                        this.ApplicationModel.StorehouseModel.AccountsModel.ReloadAccountsForUpn(serviceUpn.Fingerprint);
                }
            }
            catch (Exception exception)
            {
                if (ExceptionUtils.IsCritical(exception))
                    throw ExceptionUtils.PreserveStackTrace(exception);

                LogManager.Add(exception);
                throw new BackgroundOperationException(exception);
            }
        }


        private void UpdateUiOnUiThread(ActionClientHostUpdateUiContext updateUiContext)
        {
            try
            {
                ValidationUtils.ObjectHasContent(updateUiContext, "updateUiContext");

                // The progress carries only the request's type name, so the type is resolved
                // through the global registry; an unregistered name yields null and ends in the
                // ValidationException below, carrying the name and locator, which the catch then
                // logs and wraps.
                Type actionRequestType = PortableTypes.FindGlobal(updateUiContext.ActionProgress.ReferredActionRequestTypeName);

                if (actionRequestType == null)
                {
                    throw new ValidationException("The type of the action request is not registered globally.", null, null, new ExceptionDetail[]
                        {
                            new ExceptionDetail("Request type", updateUiContext.ActionProgress.ReferredActionRequestTypeName),
                            new ExceptionDetail("Request locator", updateUiContext.ActionProgress.ReferredActionRequestLocator),
                        });
                }

                StorehouseModel storehouseModel = this.ApplicationModel.StorehouseModel;

                // Types are compared for exact equality, so a subclass of one of these requests is
                // not matched. Each matched branch returns even when its sub-model is null, so
                // only an unmatched type, or a null storehouse model, reaches the debug log line.
                // Example: a SendLetterActionRequest name resolves to that type and goes to
                // LettersModel.UpdateClientUiOnSendLetter.
                if (storehouseModel != null)
                {
                    if (actionRequestType == typeof(CreateAccountAnonymousActionRequest))
                    {
                        if (storehouseModel.AccountsModel != null)
                            storehouseModel.AccountsModel.UpdateClientUiOnCreateAccountWithUpn(updateUiContext);

                        return;
                    }

                    if (actionRequestType == typeof(SendLetterActionRequest))
                    {
                        if (storehouseModel.LettersModel != null)
                            storehouseModel.LettersModel.UpdateClientUiOnSendLetter(updateUiContext);

                        return;
                    }

                    if (actionRequestType == typeof(DownloadFilesActionRequest))
                    {
                        if (storehouseModel.LettersModel != null)
                            storehouseModel.LettersModel.UpdateClientUiOnDownloadFiles(updateUiContext);

                        return;
                    }
                }

                LogManager.DebugAddFormat("The type \"{0}\" of the action request with the locator \"{1}\" was not processed by the action client host.", updateUiContext.ActionProgress.ReferredActionRequestTypeName, updateUiContext.ActionProgress.ReferredActionRequestLocator);
            }
            catch (Exception exception)
            {
                if (ExceptionUtils.IsCritical(exception))
                    throw ExceptionUtils.PreserveStackTrace(exception);

                LogManager.Add(exception);
                throw new BackgroundOperationException(exception);
            }
        }


        private EmoticonSymbolDescriptor GetEmoticonDescriptorFromSymbolOnUiThread(string emoticonSymbol)
        {
            try
            {
                // An empty symbol or a missing emoticon manager gives null rather than an error,
                // which callers treat as no emoticon command.
                if (TextUtils.NoContent(emoticonSymbol) || (this.ApplicationModel.EmoticonManager == null))
                    return null;

                return this.ApplicationModel.EmoticonManager.GetEmoticonDescriptorFromSymbol(emoticonSymbol);
            }
            catch (Exception exception)
            {
                if (ExceptionUtils.IsCritical(exception))
                    throw ExceptionUtils.PreserveStackTrace(exception);

                LogManager.Add(exception);
                throw new BackgroundOperationException(exception);
            }
        }


        private void UpdateWithCustomEmoticonsOnUiThread(Strings fileNames)
        {
            try
            {
                this.ApplicationModel.UpdateWithCustomEmoticons(fileNames);
            }
            catch (Exception exception)
            {
                if (ExceptionUtils.IsCritical(exception))
                    throw ExceptionUtils.PreserveStackTrace(exception);

                LogManager.Add(exception);
                throw new BackgroundOperationException(exception);
            }
        }

        #endregion

        #region IActionClientHost Members

        public void UpdateUiRevokedServiceVault(Upn serviceUpn)
        {
            // Blocks until the reload has run on the UI thread; a failure surfaces here as the
            // wrapped exception.
            this.InvokeOnUiThread(delegate()
            {
                this.UpdateUiRevokedServiceVaultOnUiThread(serviceUpn);
            });
        }


        public void UpdateUi(ActionClientHostUpdateUiContext updateUiContext)
        {
            this.InvokeOnUiThread(delegate()
            {
                this.UpdateUiOnUiThread(updateUiContext);
            });
        }


        /// <summary>
        /// An empty symbol is answered here without a dispatcher round trip; the UI-thread method
        /// checks again because it also tests the emoticon manager. If the dispatcher aborts the
        /// call, the result is null.
        /// </summary>
        public EmoticonSymbolDescriptor GetEmoticonDescriptorFromSymbol(string emoticonSymbol)
        {
            if (TextUtils.NoContent(emoticonSymbol))
                return null;

            return this.InvokeOnUiThread(delegate()
            {
                return this.GetEmoticonDescriptorFromSymbolOnUiThread(emoticonSymbol);
            }) as EmoticonSymbolDescriptor;
        }


        public void UpdateWithCustomEmoticons(Strings fileNames)
        {
            this.InvokeOnUiThread(delegate()
            {
                this.UpdateWithCustomEmoticonsOnUiThread(fileNames);
            });
        }


        /// <summary>
        /// Unlike the other host members, this reads the configuration on the calling thread rather
        /// than through the dispatcher.
        /// </summary>
        public Controls.TextOnImageConfiguration GetTextOnImageConfiguration()
        {
            return this.ApplicationModel.Configuration.TextOnImageConfiguration;
        }

        #endregion

        #endregion
    }
}
