/*
 * Keeps the list of vaults from the storehouse and the selected vault, and runs vault commands on
 * that selection: add, edit, delete, presenter export, account creation by UPN or by file, and
 * attesting documents. It uses the same pattern as AccountsModel: the list loads lazily, a reload
 * looks up the selection again by storehouse key, and each command changes the storehouse first
 * and then updates this list. Changes that affect accounts reach into
 * StorehouseModel.AccountsModel and LettersModel. Adding or deleting a vault, and edits that
 * change the sequence stack length, end with StorehouseModel.Restart(false).
 */
using System.Windows;
using Solrovex.ActionProcessor;
using Solrovex.ApplicationBackend;
using Solrovex.ApplicationDocuments;
using Solrovex.Controls;
using Solrovex.Crypto;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.PeerDocuments;
using Solrovex.Serialization;
using Solrovex.Storehouse;

namespace Solrovex.ImBackend
{
    /// <summary>
    /// Represents a model for the vaults.
    /// </summary>
    public class VaultsModel : BaseModel
    {
        #region Private fields
        /// <summary>
        /// Backing list; stays null until the first read of Vaults fills it.
        /// </summary>
        private VaultSpeckles _Vaults;
        /// <summary>
        /// Selected vault; null means nothing is selected.
        /// </summary>
        private VaultSpeckle _CurrentVault;
        #endregion
        #region Protected constructors
        /// <summary>
        /// Creates an instance for the <see cref="IDocument"/> interface.
        /// </summary>
        protected VaultsModel() 
        {
        }
        #endregion
        #region Public constructors
        /// <summary>
        /// Creates an instance with the <see cref="ApplicationModel"/>.
        /// </summary>
        /// <param name="applicationModel">The application model.</param>
        public VaultsModel(ApplicationModel applicationModel)
            : base(applicationModel)
        {
        }
        #endregion
        #region Public properties
        /// <summary>
        /// Gets or sets the vaults.
        /// </summary>
        public VaultSpeckles Vaults
        {
            get
            {
                // The first read calls CollectVaults, which assigns through the setter and fills
                // the cache.
                if (_Vaults != null)
                    return _Vaults;
                CollectVaults();
                return _Vaults;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Vaults));
                _Vaults = value;
                OnPropertyChanged(nameof(Vaults));
                // A new list makes the old selection stale, so it is cleared; CollectVaults
                // restores it by key afterwards.
                CurrentVault = null;
            }
        }
        
        /// <summary>
        /// Gets or sets the current vault.
        /// </summary>
        public VaultSpeckle CurrentVault
        {
            get
            {
                return _CurrentVault;
            }
            set
            {
                _CurrentVault = value;
                OnPropertyChanged(nameof(CurrentVault));
                OnPropertyChanged(nameof(HasCurrentVault));
                // EntityName is derived from the selection, so its change is raised here as well.
                OnPropertyChanged(nameof(EntityName));
            }
        }

        /// <summary>
        /// Gets whether there is a current vault.
        /// </summary>
        public bool HasCurrentVault
        {
            get
            {
                return CurrentVault != null;
            }
        }

        /// <summary>
        /// Gets the vault name.
        /// </summary>
        public string EntityName
        {
            get
            {
                // Null when no vault is selected.
                return CurrentVault?.EntityName;
            }
        }
        #endregion
        #region Private methods
        /// <summary>
        /// Queues a <see cref="Push Update Presenter"/> server action and pushes its request.
        /// </summary>
        /// <param name="vaultLocator">The vault locator.</param>
        private void QueuePushUpdatePresenter(Locator vaultLocator)
        {
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            // The engine is created with the vault locator, the algorithm pool and the action
            // client manager; the instance is not kept and no method is called on it here.
            new QueuePushUpdatePresenterEngine(storehouseModel.StorehouseProvider, vaultLocator,
                ApplicationModel.AlgorithmPool, storehouseModel.ActionClientManager);
        }
        #endregion
        #region Public methods
        /// <summary>
        /// Collects all the vaults.
        /// </summary>
        public void CollectVaults()
        {
            // Saved by key because assigning Vaults clears CurrentVault; the new list is then
            // searched for the same key.
            Locator prevCurrentVaultStorehouseKey = CurrentVault?.StorehouseKey;
            Vaults = ApplicationBackendStorehouse.CollectVaultSpeckles(ApplicationModel
                .StorehouseModel.StorehouseProvider);
            if (prevCurrentVaultStorehouseKey != null)
                CurrentVault = Vaults.FindByStorehouseKey(prevCurrentVaultStorehouseKey);
        }

        /// <summary>
        /// Adds a vault with the <paramref name="algorithmSecurityLevel"/>.
        /// </summary>
        /// <param name="algorithmSecurityLevel">The <see cref="Solrovex.Kernel.AlgorithmSecurityLevel"/>.
        /// </param>
        public void AddVault(AlgorithmSecurityLevel algorithmSecurityLevel)
        {
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            // A null speckle means no vault was added, so the list is left unchanged.
            VaultSpeckle vaultSpeckle = ImBackendStorehouse.AddVault(storehouseModel.StorehouseProvider,
                ApplicationModel.AlgorithmPool, algorithmSecurityLevel);
            if (vaultSpeckle == null)
                return;
            // The new vault is appended and selected before the storehouse model restarts.
            Vaults.Add(vaultSpeckle);
            CurrentVault = vaultSpeckle;
            storehouseModel.Restart(false);
        }

        /// <summary>
        /// Edits the current vault.
        /// </summary>
        public void EditVault()
        {
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            if (!HasCurrentVault)
                return;
            // The out flag reports whether the sequence stack length changed, which is the only
            // edit case that triggers a restart below.
            VaultSpeckle vaultSpeckle = ImBackendStorehouse.EditVault(storehouseModel.StorehouseProvider,
                CurrentVault.StorehouseKey, out bool sequenceStacksLengthChanged);
            if (vaultSpeckle == null)
                return;
            // Replaces the old entry and selects the new one; accounts and letters are then
            // recollected, and the per-account models tied to this vault are refreshed.
            Vaults.AddOrReplace(CurrentVault, vaultSpeckle);
            CurrentVault = vaultSpeckle;
            storehouseModel.AccountsModel.CollectAccounts();
            storehouseModel.LettersModel.CollectLettersWithCurrentFlag(false);
            storehouseModel.UpdateAccountModelForVaultLocator(vaultSpeckle.StorehouseKey, false);
            if (sequenceStacksLengthChanged)
                storehouseModel.Restart(false);
            // Runs after every successful edit, whether or not a restart happened.
            QueuePushUpdatePresenter(vaultSpeckle.StorehouseKey);
        }

        /// <summary>
        /// Deletes the current vault.
        /// </summary>
        public void DeleteVault()
        {
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            if (!HasCurrentVault)
                return;
            VaultSpeckle prevVaultSpeckle = CurrentVault;
            // The name is read from the storehouse and used both in the dialogs and as the text
            // the user must retype.
            string viewEntityName = ApplicationBackendStorehouse.GetVaultEntityName(storehouseModel
                .StorehouseProvider, prevVaultSpeckle.StorehouseKey);
            if (MessageWindow.ShowDialog($"Do you want to delete the vault with the name \"{viewEntityName}\"?",
                MessageWindowModes.YesNo) != QueryMessageResults.Yes)
                return;
            // Example: a vault named "Home" gives the expected text "home"; a cancelled text
            // dialog returns null and stops the deletion.
            string expectedText = $"{viewEntityName.ToLowerInvariant()}";
            string textToType = $"Deleting the vault will make it impossible for you to talk to anyone to whom you have given its UPN. Type \"{expectedText}\" if you still want to delete it.";
            string text = EditSingleLineNoteWindow.ShowDialog(null,
                textToType, null, false, TextValidations.NonWhitespaceOnly, true, 100);
            if (text == null || !TextUtils.Equals(text, expectedText))
                return;
            // The neighbour is found before removal so the selection can move to it.
            VaultSpeckle nextVaultSpeckle = Vaults.FindNext(prevVaultSpeckle, false);
            DeleteVaultWindow deleteVaultWindow = new DeleteVaultWindow(ApplicationModel,
                prevVaultSpeckle.StorehouseKey, storehouseModel.ActionServiceManager,
                storehouseModel.ActionClientManager);
            // Deletion runs in a progress window; a false result leaves the list and selection
            // untouched.
            if (!deleteVaultWindow.ShowProgressDialog())
                return;
            Vaults.RemoveItem(prevVaultSpeckle);
            // The accounts and letters models are each recollected only if they exist.
            if (storehouseModel.AccountsModel != null)
                storehouseModel.AccountsModel.CollectAccounts();
            if (storehouseModel.LettersModel != null)
                storehouseModel.LettersModel.CollectLettersWithCurrentFlag(true);
            storehouseModel.UpdateAccountModelForVaultLocator(prevVaultSpeckle.StorehouseKey, false);
            CurrentVault = nextVaultSpeckle;
            // The restart comes after the selection has moved and the dependent lists have been
            // rebuilt.
            storehouseModel.Restart(false);
            TooltipWindow.ShowTooltip($"The vault with the name \"{viewEntityName}\" has been deleted.",
                TooltipWindowModes.Information);
        }

        /// <summary>
        /// Exports the presenter of the current vault and saves it as an external file.
        /// </summary>
        public void ExportPresenter()
        {
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            ApplicationBackend.AlgorithmPool algorithmPool = ApplicationModel.AlgorithmPool;
            if (!HasCurrentVault)
                return;
            // Passes the export serializer together with the MAC, signing padding and hash
            // serializer taken from the pool.
            ApplicationBackendStorehouse.ExportPresenter(storehouseModel.StorehouseProvider, 
                CurrentVault.StorehouseKey, algorithmPool.GetMacAlg(), algorithmPool
                .GetAsymmSigningPadding(), algorithmPool.GetHashSerializer(false), algorithmPool
                .GetSerializerForExport());
        }

        /// <summary>
        /// Queues a <see cref="Create Account With UPN"/> server action on the current vault.
        /// </summary>
        public void QueueCreateAccountWithUpn()
        {
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            ApplicationBackend.AlgorithmPool algorithmPool = ApplicationModel.AlgorithmPool;
            if (!HasCurrentVault)
                return;
            // Null means no action was queued, and nothing else happens.
            Locator serverActionLocator = ImBackendStorehouse.QueueCreateAccountWithUpn(storehouseModel
                .StorehouseProvider, CurrentVault.StorehouseKey, algorithmPool.GetMacAlg(), algorithmPool
                .GetAsymmSigningPadding(), algorithmPool.GetHashSerializer(false));
            if (serverActionLocator == null)
                return;
            AccountOrRequestSpeckle accountSpeckle = ApplicationBackendStorehouse
                .LoadAccountOrRequestSpeckle(storehouseModel.StorehouseProvider, serverActionLocator);
            // The new request entry goes into the accounts list, which loads on demand if it was
            // never read, before the action client manager is given the locator.
            storehouseModel.AccountsModel.Accounts.AddOrUpdate(accountSpeckle);
            TooltipWindow.ShowTooltip($"An account was queued to be created between the remote peer \"{accountSpeckle.RemoteEntityName}\" and the local peer \"{accountSpeckle.LocalEntityName}\", with the \"{accountSpeckle.Approval}\" approval.", TooltipWindowModes.Information);
            storehouseModel.ActionClientManager.Add(serverActionLocator, true);
        }

        /// <summary>
        /// Adds an account with a file on the current vault.
        /// </summary>
        public void AddAccountWithFile()
        {
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            if (!HasCurrentVault)
                return;
            // Unlike the queued path, this creates the account directly from the file, so no
            // action goes to the action client manager; null means nothing was added.
            Locator accountCertificateLocator = ApplicationBackendStorehouse.AddAccountWithFile(
                storehouseModel.StorehouseProvider, CurrentVault.StorehouseKey);
            if (accountCertificateLocator == null)
                return;
            AccountOrRequestSpeckle accountSpeckle = ApplicationBackendStorehouse
                .LoadAccountOrRequestSpeckle(storehouseModel.StorehouseProvider,
                accountCertificateLocator);
            storehouseModel.AccountsModel.Accounts.AddOrUpdate(accountSpeckle);
            TooltipWindow.ShowTooltip($"An account was created between the remote peer \"{accountSpeckle.RemoteEntityName}\" and the local peer \"{accountSpeckle.LocalEntityName}\", with the \"{accountSpeckle.Approval}\" approval.",
                TooltipWindowModes.Information);
        }
        
        /// <summary>
        /// Creates an attesting document of the current vault.
        /// </summary>
        public void CreateAttestingDocument()
        {
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            if (!HasCurrentVault)
                return;
            // Creating the document needs the algorithm pool; the verification below needs only
            // the storehouse and the vault key.
            ImBackendStorehouse.CreateAttestingDocument(storehouseModel.StorehouseProvider,
                ApplicationModel.AlgorithmPool, CurrentVault.StorehouseKey);
        }

        /// <summary>
        /// Verifies the attesting document of the current vault. 
        /// </summary>
        public void VerifyAttestingDocument()
        {
            StorehouseModel storehouseModel = ApplicationModel.StorehouseModel;
            if (!HasCurrentVault)
                return;
            ImBackendStorehouse.VerifyAttestingDocumentWithVault(storehouseModel.StorehouseProvider,
                CurrentVault.StorehouseKey);
        }
        #endregion
    }
}
