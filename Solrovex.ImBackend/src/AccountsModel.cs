/*
 * Keeps the list of accounts and pending account-creation requests read from the storehouse, plus
 * the entry the user has selected, and runs the user's commands on that selection. Collection
 * methods rebuild or merge the list and then look up the previous selection again by its
 * storehouse key, so a refresh keeps the same entry selected where it can still be found. Commands
 * call ApplicationBackendStorehouse or ImBackendStorehouse first and then refresh this list, the
 * letters model and the per-account model on StorehouseModel. The action-host callbacks at the end
 * update entries as server actions move through their processing states.
 */
using System;
using System.Windows;
using Solrovex.ActionClient;
using Solrovex.ActionProcessor;
using Solrovex.ApplicationBackend;
using Solrovex.ApplicationDocuments;
using Solrovex.Controls;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.PeerDocuments;
using Solrovex.Serialization;
using Solrovex.Storehouse;

namespace Solrovex.ImBackend
{
    /// <summary>
    /// Represents a model for the accounts.
    /// </summary>
    public class AccountsModel : BaseModel
    {
        #region Private fields
        /// <summary>
        /// Backing list; stays null until the first read of Accounts fills it on demand.
        /// </summary>
        private AccountOrRequestSpeckles _Accounts;
        /// <summary>
        /// Selected entry, which can be a real account or an account request; null means nothing is
        /// selected.
        /// </summary>
        private AccountOrRequestSpeckle _CurrentAccount;
        #endregion
        #region Protected constructors
        /// <summary>
        /// Creates an instance for the <see cref="IDocument"/> interface.
        /// </summary>
        protected AccountsModel() 
        {
        }
        #endregion
        #region Public constructors
        /// <summary>
        /// Creates an instance with the <see cref="ApplicationModel"/>.
        /// </summary>
        /// <param name="applicationModel">The application model.</param>
        public AccountsModel(ApplicationModel applicationModel)
            : base(applicationModel)
        {
        }
        #endregion
        #region Public properties
        /// <summary>
        /// Gets or sets the accounts.
        /// </summary>
        public AccountOrRequestSpeckles Accounts
        {
            get
            {
                // Lazy load: the first read calls CollectAccounts, which assigns through the
                // setter, so later reads return the cached list until it is reassigned.
                if (_Accounts != null)
                    return _Accounts;
                CollectAccounts();
                return _Accounts;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Accounts));
                _Accounts = value;
                OnPropertyChanged(nameof(Accounts));
                // The old selection belonged to the replaced list, so it is cleared;
                // CollectAccounts restores it by key right after this assignment.
                CurrentAccount = null;
            }
        }
        
        /// <summary>
        /// Gets or sets the current account.
        /// </summary>
        public AccountOrRequestSpeckle CurrentAccount
        {
            get
            {
                return _CurrentAccount;
            }
            set
            {
                // Change is also raised for the three derived flags, because they are computed
                // from this value and have no setters of their own to notify bindings.
                _CurrentAccount = value;
                OnPropertyChanged(nameof(CurrentAccount));
                OnPropertyChanged(nameof(HasCurrentAccount));
                OnPropertyChanged(nameof(HasCurrentRealAccount));
                OnPropertyChanged(nameof(HasCurrentAccountRequest));
            }
        }

        /// <summary>
        /// Gets whether there is a current account.
        /// </summary>
        public bool HasCurrentAccount
        {
            get
            {
                return CurrentAccount != null;
            }
        }

        /// <summary>
        /// Gets whether there is a current real account.
        /// </summary>
        public bool HasCurrentRealAccount
        {
            get
            {
                // An entry is either a real account or a request; RefersRealAccount tells them
                // apart, and commands that need a stored account check this flag.
                return HasCurrentAccount && CurrentAccount.RefersRealAccount();
            }
        }

        /// <summary>
        /// Gets whether there is a current account request.
        /// </summary>
        public bool HasCurrentAccountRequest
        {
            get
            {
                return HasCurrentAccount && CurrentAccount.RefersAccountRequest();
            }
        }
        #endregion
        #region Private methods
        /// <summary>
        /// Queues a <see cref="Push Update Presenter"/> server action and pushes its request.
        /// </summary>
        /// <param name="accountSpeckle">The account speckle.</param>
        private void QueuePushUpdatePresenter(AccountOrRequestSpeckle accountSpeckle)
        {
            // Rejects an empty speckle before any storehouse work starts.
            ValidationUtils.ObjectHasContent(accountSpeckle, nameof(accountSpeckle));
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            Locator localUpnFingerprint = accountSpeckle.LocalUpnFingerprint;
            Locator remoteUpnFingerprint = accountSpeckle.RemoteUpnFingerprint;
            MacAlg macAlg = ApplicationModel.AlgorithmPool.GetMacAlg();
            IAsymmSigningPaddingAlg asymmSigningPaddingAlg
                = ApplicationModel.AlgorithmPool.GetAsymmSigningPadding();
            IHashSerializer hashSerializer = ((ISerializationFactory)storehouseModel.StorehouseProvider
                .Serializer).GetHashSerializer(false);
            Locator actionClientManagerLocator;
            // The vault lookup and the queued action share this one transaction, so both are
            // committed or rolled back together.
            IStorehouseTransaction transaction = storehouseModel.StorehouseProvider
                .CreateTransaction();
            try
            {
                // Matches the processing identity whose UPN fingerprint equals the account's local
                // side, which gives the local vault the update is pushed from.
                SpeckleFilter vaultSpeckleFilter = new SpeckleFilter(
                    "Sheaf.ProcessingIdentityUpnFingerprint#3", localUpnFingerprint);
                // Takes the first matching sheaf from the ProcessingIdentityContainers realm
                // across all types derived from Vault, without locks; the cast uses as, so a
                // result that is not a Vault becomes null.
                Vault localVault = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(
                    typeof(Vault), false), new SpeckleFilters(vaultSpeckleFilter),
                    nameof(StorehouseRealms.ProcessingIdentityContainers), SheafLocks.None,
                    out IDeserializer deserializer) as Vault;
                // Writes the queued Push Update Presenter action toward the remote UPN into the
                // transaction and returns the locator the action client manager will run.
                actionClientManagerLocator = ApplicationBackendStorehouse.QueuePushUpdatePresenter(
                    transaction, localVault, remoteUpnFingerprint, macAlg, asymmSigningPaddingAlg,
                    hashSerializer, storehouseModel.ActionClientManager);
                transaction.Commit();
            }
            catch (Exception exception)
            {
                // On any failure the transaction is rolled back and the same exception is rethrown
                // through PreserveStackTrace, so nothing reaches the action client manager.
                transaction.Rollback();
                throw exception.PreserveStackTrace();
            }
            // The locator is handed over only after the commit, so the manager only receives an
            // action that is already stored; a null locator means there is nothing to run.
            if (actionClientManagerLocator != null)
                storehouseModel.ActionClientManager.Add(actionClientManagerLocator, true);
        }
        #endregion
        #region Public methods
        /// <summary>
        /// Collects all the accounts.
        /// </summary>
        public void CollectAccounts()
        {
            // Remember the selection by key, because assigning Accounts below clears
            // CurrentAccount. Example: the selected entry has key K; after the reload,
            // FindByStorehouseKey(K) on the new list becomes the selection again.
            Locator prevCurrentAccountStorehouseKey = CurrentAccount?.StorehouseKey;
            Accounts = ApplicationBackendStorehouse.CollectAccountAndRequestSpeckles(ApplicationModel
                .StorehouseModel.StorehouseProvider);
            if (prevCurrentAccountStorehouseKey != null)
                CurrentAccount = Accounts.FindByStorehouseKey(prevCurrentAccountStorehouseKey);
        }

        /// <summary>
        /// Reloads the accounts for a <paramref name="remoteUpnFingerprint"/>.
        /// </summary>
        /// <param name="remoteUpnFingerprint">The fingerprint of the remote UPN.</param>
        public void ReloadAccountsForUpn(Locator remoteUpnFingerprint)
        {
            ValidationUtils.ObjectHasContent(remoteUpnFingerprint, nameof(remoteUpnFingerprint));
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            Locator prevCurrentAccountStorehouseKey = CurrentAccount?.StorehouseKey;
            // Only entries for this remote UPN are read. Each one replaces the existing entry with
            // the same storehouse key or is added, and entries for other UPNs are left as they
            // are. Reading Accounts here loads the full list first if it was never loaded.
            foreach (AccountOrRequestSpeckle accountSpeckle in ApplicationBackendStorehouse
                .CollectAccountAndRequestSpeckles(storehouseModel.StorehouseProvider,
                remoteUpnFingerprint))
            {
                AccountOrRequestSpeckle prevAccountSpeckle = Accounts.FindByStorehouseKey(accountSpeckle
                    .StorehouseKey);
                Accounts.AddOrReplace(prevAccountSpeckle, accountSpeckle);
            }
            if (prevCurrentAccountStorehouseKey != null)
            {
                // The merge can swap the selected object for a new instance, so the selection is
                // looked up again by key, then the account model for that key is refreshed.
                CurrentAccount = Accounts.FindByStorehouseKey(prevCurrentAccountStorehouseKey);
                storehouseModel.UpdateAccountModelForAccountLocator(
                    prevCurrentAccountStorehouseKey, false);
            }
        }

        /// <summary>
        /// Sets the account model.
        /// </summary>
        public void SetAccountModel()
        {
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            // Only a real account has an account model; when a request is selected or nothing is
            // selected, nothing happens.
            if (!HasCurrentRealAccount)
                return;
            storehouseModel.SetAccountModel(CurrentAccount.StorehouseKey, true);
        }

        /// <summary>
        /// Edits the current account.
        /// </summary>
        public void EditAccount()
        {
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            if (!HasCurrentAccount)
                return;
            // Kept because CurrentAccount is reassigned below and the old instance is needed to
            // find the entry to replace.
            AccountOrRequestSpeckle prevAccountOrRequestSpeckle = CurrentAccount;
            if (prevAccountOrRequestSpeckle.RefersRealAccount())
            {
                // Edits the stored account; a null result means there is nothing to apply and the
                // method stops. The out flags say whether the presenter must be pushed again and
                // whether sending to the remote UPN should be retried.
                AccountOrRequestSpeckle accountSpeckle = ImBackendStorehouse.EditAccount(storehouseModel
                    .StorehouseProvider, prevAccountOrRequestSpeckle.StorehouseKey, storehouseModel
                    .ActionClientManager.RecipientAccessStatesManager, out bool resetAccountModel, 
                    out bool retrySendingToRemoteUpn);
                if (accountSpeckle == null)
                    return;
                // The edited speckle is put in place and selected before the full reload, so
                // CollectAccounts restores the selection by the edited entry's key.
                Accounts.AddOrReplace(prevAccountOrRequestSpeckle, accountSpeckle);
                CurrentAccount = accountSpeckle;
                CollectAccounts();
                storehouseModel.LettersModel.CollectLettersWithCurrentFlag(false);
                storehouseModel.UpdateAccountModelForAccountLocator(accountSpeckle.StorehouseKey,
                    false);
                // Pushes the updated presenter to the remote peer in its own storehouse
                // transaction.
                if (resetAccountModel)
                    QueuePushUpdatePresenter(accountSpeckle);
                if (retrySendingToRemoteUpn)
                    storehouseModel.ActionClientManager.RecipientAccessStatesManager
                        .RetrySendingRequestsAsSoonAsPossible(accountSpeckle.RecipientUpnFingerprint);
            }
            else
            {
                // A request is not edited directly; its stored request and progress are loaded and
                // shown in the create-account window instead.
                ControlsUtils.ShowDialog(new QueueCreateAccountWithUpnWindow(
                    ApplicationBackendStorehouse.LoadAccountRequestAndProgress(storehouseModel
                    .StorehouseProvider, prevAccountOrRequestSpeckle.StorehouseKey, out
                    CreateAccountClientProgress createAccountClientRequest),
                    createAccountClientRequest));
            }
        }

        /// <summary>
        /// Deletes the current account.
        /// </summary>
        public void DeleteAccount()
        {
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            if (!HasCurrentAccount)
                return;
            AccountOrRequestSpeckle prevAccountOrRequestSpeckle = CurrentAccount;
            // Cached because the same test picks both the confirmation text and the deletion path
            // below.
            bool prevAccountOrRequestSpeckle_RefersRealAccount = prevAccountOrRequestSpeckle
                .RefersRealAccount();
            string message;
            string textToConfirm;
            if (prevAccountOrRequestSpeckle_RefersRealAccount)
            {
                ApplicationBackendStorehouse.GetAccountLocalAndRemoteEntityNames(storehouseModel
                    .StorehouseProvider, prevAccountOrRequestSpeckle.StorehouseKey, out string
                    localEntityName, out string remoteEntityName);
                // For a real account the user must retype the remote entity name.
                textToConfirm = remoteEntityName;
                message = $"Do you want to delete the account with the remote name \"{remoteEntityName}\" and local name \"{localEntityName}\"?";
            }
            else
            {
                string recipientUpnTextual = ApplicationBackendStorehouse
                    .GetAccountRequestRecipientTextualUpn(storehouseModel.StorehouseProvider,
                    prevAccountOrRequestSpeckle.StorehouseKey);
                // For a request the user must retype the first four characters of the recipient's
                // textual UPN.
                textToConfirm = recipientUpnTextual.Substring(0, 4);
                message = $"Do you want to delete the account creation request with the remote UPN \"{recipientUpnTextual}\"?";
            }
            // Deletion needs two confirmations: a yes/no dialog, then the typed text. Example: a
            // remote name "Relay" gives the expected text "relay"; a cancelled text dialog returns
            // null and nothing is deleted.
            if (MessageWindow.ShowDialog(message, MessageWindowModes.YesNo) != QueryMessageResults.Yes)
                return;
            string expectedText = $"{textToConfirm.ToLowerInvariant()}";
            string textToType = $"Deleting the account will also delete all the associated letters. Type \"{expectedText}\" if you still want to delete it.";
            string text = EditSingleLineNoteWindow.ShowDialog(null, textToType,
                null, false, TextValidations.NonWhitespaceOnly, true, 100);
            if (text == null || !TextUtils.Equals(text, expectedText))
                return;
            // The neighbour is found while the entry is still in the list, so the selection can
            // move to it after removal.
            AccountOrRequestSpeckle nextAccountOrRequestSpeckle = Accounts.FindNext(
                prevAccountOrRequestSpeckle, false);
            if (prevAccountOrRequestSpeckle_RefersRealAccount)
            {
                DeleteAccountWindow deleteAccountWindow = new DeleteAccountWindow(ApplicationModel,
                    prevAccountOrRequestSpeckle.StorehouseKey, 
                    storehouseModel.ActionServiceManager, storehouseModel.ActionClientManager);
                // Real accounts are deleted in a progress window; if it reports false, the list
                // and selection stay unchanged.
                if (!deleteAccountWindow.ShowProgressDialog())
                    return;
            }
            else
            {
                ApplicationBackendStorehouse.DeleteAccountRequest(storehouseModel.StorehouseProvider,
                    prevAccountOrRequestSpeckle.StorehouseKey, storehouseModel.ActionServiceManager,
                    storehouseModel.ActionClientManager);
            }
            // The list is only changed after the deletion succeeded; letters are then recollected
            // because the account's letters were deleted along with it.
            Accounts.RemoveItem(prevAccountOrRequestSpeckle);
            if (storehouseModel.LettersModel != null)
                storehouseModel.LettersModel.CollectLettersWithCurrentFlag(true);
            // Uses the deleted entry's key so the account model tied to that key is refreshed.
            storehouseModel.UpdateAccountModelForAccountLocator(prevAccountOrRequestSpeckle
                .StorehouseKey, false);
            CurrentAccount = nextAccountOrRequestSpeckle;
            TooltipWindow.ShowTooltip("The account has been deleted.", TooltipWindowModes.Information);
        }
        
        /// <summary>
        /// Queues a <see cref="Pull Update Presenter"/> server action on the current account.
        /// </summary>
        public void QueuePullUpdatePresenter()
        {
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            ApplicationBackend.AlgorithmPool algorithmPool = ApplicationModel.AlgorithmPool;
            // Needs a real account; a selected request or an empty selection is ignored.
            if (!HasCurrentRealAccount)
                return;
            Locator serverActionLocator = ApplicationBackendStorehouse.QueuePullUpdatePresenter(
                storehouseModel.StorehouseProvider, CurrentAccount.StorehouseKey, algorithmPool
                .GetMacAlg(), algorithmPool.GetAsymmSigningPadding(), algorithmPool.GetHashSerializer(
                false));
            // Null means no action was queued, so the list and the action client manager are left
            // alone.
            if (serverActionLocator == null)
                return;
            // The speckle is loaded through the action's locator and added or updated in the list,
            // so the entry shows the queued update before the action client manager starts on it.
            AccountOrRequestSpeckle accountSpeckle = ApplicationBackendStorehouse
                .LoadAccountOrRequestSpeckle(storehouseModel.StorehouseProvider, serverActionLocator);
            Accounts.AddOrUpdate(accountSpeckle);
            TooltipWindow.ShowTooltip($"The account between the remote peer \"{accountSpeckle.RemoteEntityName}\" and the local peer \"{accountSpeckle.LocalEntityName}\" was queued to be updated.", TooltipWindowModes.Information);
            storehouseModel.ActionClientManager.Add(serverActionLocator, true);
        }

        /// <summary>
        /// Verifies the attesting document of the current account.
        /// </summary>
        public void VerifyAttestingDocument()
        {
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            if (!HasCurrentRealAccount)
                return;
            ImBackendStorehouse.VerifyAttestingDocumentWithAccount(storehouseModel
                .StorehouseProvider, CurrentAccount.StorehouseKey);
        }

        /// <summary>
        /// Creates the securing document of the current account.
        /// </summary>
        public void CreateSecuringDocument()
        {
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            if (!HasCurrentRealAccount)
                return;
            ImBackendStorehouse.CreateSecuringDocument(storehouseModel.StorehouseProvider,
                ApplicationModel.AlgorithmPool, CurrentAccount.StorehouseKey);
        }

        /// <summary>
        /// Unpacks the securing document of the current account.
        /// </summary>
        public void UnpackSecuringDocument()
        {
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            if (!HasCurrentRealAccount)
                return;
            ImBackendStorehouse.UnpackSecuringDocument(storehouseModel.StorehouseProvider,
                CurrentAccount.StorehouseKey);
        }
        #endregion
        #region Public server callback methods
        /// <summary>
        /// Updates the client UI on <see cref="Create Account With UPN"/> client response.
        /// </summary>
        /// <param name="updateUiContext">The <see cref="ActionClientHostUpdateUiContext"/>.</param>
        public void UpdateClientUiOnCreateAccountWithUpn(
            ActionClientHostUpdateUiContext updateUiContext)
        {
            ValidationUtils.ObjectHasContent(updateUiContext, nameof(updateUiContext));
            Locator actionRequestLocator = updateUiContext.ActionProgress.ReferredActionRequestLocator;
            // Obstructed: the request entry is dropped and no account is loaded.
            if (updateUiContext.ActionProgress.ProcessingState == ActionProcessingStates.Obstructed)
            {
                Accounts.RemoveItem(Accounts.FindByStorehouseKey(actionRequestLocator));
                return;
            }
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            // While the request is waiting or running, its entry is reloaded and replaced so it
            // shows the current progress.
            if (updateUiContext.ActionProgress.ProcessingState == ActionProcessingStates.ReadyToBegin
                || updateUiContext.ActionProgress.ProcessingState == ActionProcessingStates.InProgress)
            {
                AccountOrRequestSpeckle accountOrRequestSpeckle
                    = ApplicationBackendStorehouse.LoadAccountOrRequestSpeckle(storehouseModel
                    .StorehouseProvider, actionRequestLocator);
                Accounts.AddOrReplace(Accounts.FindByStorehouseKey(actionRequestLocator),
                    accountOrRequestSpeckle);
            }
            else
            {
                // Any other state ends the request: its entry is removed and the accounts for the
                // recipient UPN are merged in, which brings in the created account where one
                // exists.
                Accounts.RemoveItem(Accounts.FindByStorehouseKey(actionRequestLocator));
                ReloadAccountsForUpn(updateUiContext.ActionProgress.RecipientUpnFingerprint);
            }
            // Certified also refreshes the letters, after the account list has been reloaded.
            if (updateUiContext.ActionProgress.ProcessingState == ActionProcessingStates.Certified)
                storehouseModel.LettersModel.CollectLettersWithCurrentFlag(false);
        }
        #endregion
        #region Public server notification methods
        /// <summary>
        /// Updates the service UI on <see cref="PushUpdatePresenterActionRequest"/>.
        /// </summary>
        /// <param name="updateUiContext">The <see cref="ActionServiceHostUpdateUiContext"/>.</param>
        public void UpdateServiceUiOnPushUpdatePresenter(
            ActionServiceHostUpdateUiContext updateUiContext)
        {
            ValidationUtils.ObjectHasContent(updateUiContext, nameof(updateUiContext));
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            // With no storehouse model there is nothing to update, so the notification is ignored.
            if (storehouseModel == null)
                return;
            // The cast expects the context to carry a PushUpdatePresenterActionRequest; any other
            // request type throws InvalidCastException.
            PushUpdatePresenterActionRequest actionRequest
                = (PushUpdatePresenterActionRequest)updateUiContext.ActionRequest;
            // Refreshes the account model for the peer that pushed the update, identified by its
            // UPN fingerprint.
            storehouseModel.UpdateAccountModelForRemoteUpnFingerprint(actionRequest
                .InitiatorUpnFingerprint, true);
        }
        #endregion
    }
}
