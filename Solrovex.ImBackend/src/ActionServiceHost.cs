/*
 * Routes UI-update notices from the service side of action processing to the storehouse's accounts
 * or letters model, on the dispatcher thread, by the kind of request. UpdateUi marshals the call
 * through the inherited InvokeOnUiThread and waits while UpdateUiOnUiThread runs. That method
 * tests the request's runtime type against three kinds in turn and returns after the first match.
 * Failures there are logged and rethrown wrapped, so the waiting caller still sees them.
 */
using System;
using Solrovex.ActionProcessor;
using Solrovex.Kernel;

namespace Solrovex.ImBackend
{
    public class ActionServiceHost : ActionProcessorHost, IActionServiceHost
    {
        #region Protected Constructors

        protected ActionServiceHost() { }


        /// <summary>
        /// The model goes to the base constructor, whose property setter validates it before any
        /// dispatcher call can use it.
        /// </summary>
        public ActionServiceHost(ApplicationModel applicationModel)
            : base(applicationModel) { }

        #endregion

        #region Instance Methods

        #region Misc.

        private void UpdateUiOnUiThread(ActionServiceHostUpdateUiContext updateUiContext)
        {
            try
            {
                ValidationUtils.ObjectHasContent(updateUiContext, "updateUiContext");

                StorehouseModel storehouseModel = this.ApplicationModel.StorehouseModel;

                if (storehouseModel != null)
                {
                    // Dispatch here uses the request instance itself, unlike the client host,
                    // which only has a type name.
                    if (updateUiContext.ActionRequest is PushUpdatePresenterActionRequest)
                    {
                        // A null accounts model skips the update but still returns, so a matched
                        // request never writes the debug entry below.
                        if (storehouseModel.AccountsModel != null)
                            storehouseModel.AccountsModel.UpdateServiceUiOnPushUpdatePresenter(updateUiContext);

                        return;
                    }

                    if (updateUiContext.ActionRequest is SendLetterActionRequest)
                    {
                        if (storehouseModel.LettersModel != null)
                            storehouseModel.LettersModel.UpdateServiceUiOnSendLetter(updateUiContext);

                        return;
                    }

                    if (updateUiContext.ActionRequest is DownloadFilesActionRequest)
                    {
                        if (storehouseModel.LettersModel != null)
                            storehouseModel.LettersModel.UpdateServiceUiOnDownloadFiles(updateUiContext);

                        return;
                    }
                }

                // Reached when the storehouse model is null or the request is none of the three
                // handled kinds.
                LogManager.DebugAddFormat("The type \"{0}\" of the action request with the locator \"{1}\" was not processed by the action service host.", updateUiContext.ActionRequest.GetType().FullName, updateUiContext.ActionRequest.InstanceLocator);
            }
            catch (Exception exception)
            {
                // Exceptions that IsCritical accepts are rethrown with their stack trace, skipping
                // both the log entry and the wrapping.
                if (ExceptionUtils.IsCritical(exception))
                    throw ExceptionUtils.PreserveStackTrace(exception);

                LogManager.Add(exception);
                throw new BackgroundOperationException(exception);
            }
        }

        #endregion

        #region IActionServiceHost Members

        public void UpdateUi(ActionServiceHostUpdateUiContext updateUiContext)
        {
            // The service side waits for the UI update on the dispatcher at background priority,
            // like the client host does.
            this.InvokeOnUiThread(delegate()
            {
                this.UpdateUiOnUiThread(updateUiContext);
            });
        }

        #endregion

        #endregion
    }
}
