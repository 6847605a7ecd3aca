using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Solrovex.ActionProcessor;
using Solrovex.ApplicationBackend;
using Solrovex.ApplicationDocuments;
using Solrovex.Controls;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Symmetric;
using Solrovex.ImDocuments;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.Serialization;
using Solrovex.StarkDocuments;
using Solrovex.Storehouse;

namespace Solrovex.ImBackend
{
    /// <summary>
    /// The storehouse operations of the Im application, each with its dialogs. The dialogs only ask; the
    /// work is done by the methods without dialogs, which the dialogs call.
    /// </summary>
    public static class ImBackendStorehouse
    {
        #region Constants

        /// <summary>
        /// The name a new vault has until the user gives it one.
        /// </summary>
        public const string NewVaultEntityName = "New Vault";

        /// <summary>
        /// {0} is the entity name of a signer and {1} the local time it signed.
        /// </summary>
        public const string SigningEntityNameTemplate = "\"{0}\" on {1}";

        #endregion

        #region Storehouse

        /// <summary>
        /// Asks for the file and the password of a new storehouse, and creates it. Returns null when the
        /// user cancels.
        /// </summary>
        public static IStorehouseProvider CreateStorehouse(AlgorithmPool algorithmPool, IStorehouseAccess storehouseAccess, ActionServiceListenerConfiguration actionServiceListenerTemplate,
            string initialFolder, string currentFileName)
        {
            string fileName;
            if (!ControlsUtils.ShowSaveFileDialog("Create Storehouse", FileExtensions.Storehouse, FileExtensions.StorehouseFilter, initialFolder, null, true, out fileName))
                return null;

            // The provider deletes the file it creates over, which must not be the open storehouse.
            if (TextUtils.HasContent(currentFileName) && TextUtils.Equals(Path.GetFullPath(fileName), Path.GetFullPath(currentFileName)))
                throw new ValidationException("The storehouse is open, so it can't be replaced by a new one.", null, null, new ExceptionDetail("File name", fileName));

            PasswordWindow passwordWindow = new PasswordWindow("Create Storehouse", Path.GetFileName(fileName), null, true);
            if (!ControlsUtils.ShowDialog(passwordWindow))
                return null;

            return CreateStorehouse(storehouseAccess, fileName, passwordWindow.Password, algorithmPool, actionServiceListenerTemplate);
        }

        /// <summary>
        /// Creates the storehouse file with the header, entropy and serializer of the algorithm pool, and a
        /// configuration whose only listener is the template, and returns it open.
        /// </summary>
        public static IStorehouseProvider CreateStorehouse(IStorehouseAccess storehouseAccess, string fileName, string password, AlgorithmPool algorithmPool,
            ActionServiceListenerConfiguration actionServiceListenerTemplate)
        {
            ValidationUtils.ObjectHasContent(storehouseAccess, nameof(storehouseAccess));
            ValidationUtils.ObjectHasContent(algorithmPool, nameof(algorithmPool));
            ValidationUtils.ObjectHasContent(actionServiceListenerTemplate, nameof(actionServiceListenerTemplate));

            IStorehouseProvider storehouseProvider = StorehouseUtils.CreateStorehouseProvider(storehouseAccess.StorehouseProviderTypeName, storehouseAccess, fileName, password,
                algorithmPool.GetStorehouseHeader(), algorithmPool.GetSerializer());
            ActionServiceListenerConfigurations actionServiceListeners = new ActionServiceListenerConfigurations();
            actionServiceListeners.Add(actionServiceListenerTemplate);
            StorehouseUtils.CreateStorehouse(storehouseProvider, null, new StorehouseEntropy(algorithmPool.GetEntropyAlg()), new ImStorehouseConfiguration(actionServiceListeners));
            return storehouseProvider;
        }

        /// <summary>
        /// Opens the last storehouse, or the one the user picks when asked to browse or when the last one
        /// is gone. A given password is tried first (the default one when the storehouse opens with the
        /// application); when it is missing or fails, the password is asked for. Returns null when the
        /// user cancels.
        /// </summary>
        public static IStorehouseProvider OpenStorehouse(IStorehouseAccess storehouseAccess, string lastFileName, bool browseStorehouseFile, string storehousePassword, ISerializer serializer)
        {
            string fileName = lastFileName;
            if (browseStorehouseFile || TextUtils.NoContent(fileName) || !File.Exists(fileName))
            {
                string initialFolder = TextUtils.HasContent(lastFileName) ? Path.GetDirectoryName(lastFileName) : null;
                if (!ShowOpenFileDialog("Open Storehouse", FileExtensions.StorehouseFilter, initialFolder, out fileName))
                    return null;
            }

            if (TextUtils.HasContent(storehousePassword))
            {
                try
                {
                    return OpenStorehouse(storehouseAccess, fileName, storehousePassword, serializer);
                }
                catch (Exception exception)
                {
                    if (ExceptionUtils.IsCritical(exception))
                        throw ExceptionUtils.PreserveStackTrace(exception);

                    LogManager.Add(exception);
                }
            }

            PasswordWindow passwordWindow = new PasswordWindow("Open Storehouse", Path.GetFileName(fileName), null, false);
            if (!ControlsUtils.ShowDialog(passwordWindow))
                return null;

            return OpenStorehouse(storehouseAccess, fileName, passwordWindow.Password, serializer);
        }

        /// <summary>
        /// Opens the storehouse file with its password; a wrong password throws.
        /// </summary>
        public static IStorehouseProvider OpenStorehouse(IStorehouseAccess storehouseAccess, string fileName, string password, ISerializer serializer)
        {
            ValidationUtils.ObjectHasContent(storehouseAccess, nameof(storehouseAccess));

            return StorehouseUtils.OpenStorehouse(storehouseAccess.StorehouseProviderTypeName, storehouseAccess, fileName, password, serializer);
        }

        /// <summary>
        /// Keeps the draft letter message in the storehouse configuration.
        /// </summary>
        public static void SaveDraftLetterMessage(IStorehouseProvider storehouseProvider, string draftLetterMessage)
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));

            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
            try
            {
                ImStorehouseConfiguration configuration = (ImStorehouseConfiguration)transaction.LoadConfiguration(SheafLocks.UpdateLock);
                configuration.DraftLetterMessage = draftLetterMessage;
                transaction.UpdateConfiguration(configuration);
                transaction.Commit();
            }
            catch (Exception exception)
            {
                transaction.Rollback();
                throw ExceptionUtils.PreserveStackTrace(exception);
            }
        }

        #endregion

        #region Vaults

        /// <summary>
        /// Generates an identity at the security level, listening on the storehouse's most recent
        /// processing port, lets the user describe the new vault, and adds it. Returns null when the user
        /// cancels.
        /// </summary>
        public static VaultSpeckle AddVault(IStorehouseProvider storehouseProvider, AlgorithmPool algorithmPool, AlgorithmSecurityLevel algorithmSecurityLevel)
        {
            ImStorehouseConfiguration configuration = StorehouseUtils.LoadConfiguration<ImStorehouseConfiguration>(storehouseProvider);
            ushort processingPort = configuration.ActionServiceListeners.GetMostRecent().ProcessingPort;

            GenerateIdentityWindow generateIdentityWindow = new GenerateIdentityWindow(algorithmPool.GetUpnAlg(algorithmSecurityLevel), processingPort,
                algorithmPool.GetAsymmAlg(algorithmSecurityLevel), algorithmPool.GetAsymmAlg(algorithmSecurityLevel), algorithmSecurityLevel);
            if (!generateIdentityWindow.ShowProgressDialog() || generateIdentityWindow.GeneratedIdentity == null)
                return null;

            Vault vault = NewVault(generateIdentityWindow.GeneratedIdentity);
            Photo photo = new Photo(CryptoUtils.GetLocator(0), vault.LocalUpnFingerprint);
            if (!ControlsUtils.ShowDialog(new EditVaultWindow(vault, photo)))
                return null;

            return AddVault(storehouseProvider, vault, photo);
        }

        /// <summary>
        /// A vault of the identity, with a person's empty virtual identity for the user to fill in.
        /// </summary>
        public static Vault NewVault(PrivateIdentity processingIdentity)
        {
            Appendix appendix = new Appendix(NewVaultEntityName);
            appendix.VirtualIdentity = new PersonVirtualIdentity();
            return new Vault(CryptoUtils.GetLocator(0), 0, processingIdentity, appendix);
        }

        /// <summary>
        /// Stores the vault, the reservation of its UPN fingerprint, and its photo when it has an image. A
        /// fingerprint already reserved, or a port whose vaults use other UPN algorithms, is refused.
        /// </summary>
        public static VaultSpeckle AddVault(IStorehouseProvider storehouseProvider, Vault vault, Photo photo)
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
            ValidationUtils.ObjectHasContent(vault, nameof(vault));
            ValidationUtils.ObjectHasContent(photo, nameof(photo));

            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
            try
            {
                if (transaction.LoadSpeckle(vault.LocalUpnFingerprint, StorehouseRealms.UpnFingerprintReservations) != null)
                    throw new ValidationException("The UPN fingerprint of the vault is already used in the storehouse.", null, null, new ExceptionDetail("UPN fingerprint", vault.LocalUpnFingerprint));
                if (!ApplicationBackendStorehouse.SameUpnAlgorithmsPerPort(transaction, vault.LocalUpn.Port, vault.LocalUpn.UpnAlg.CommunicationFrameAlg))
                    throw new ValidationException("Another vault listens on the same processing port with other UPN algorithms.", null, null, new ExceptionDetail("Processing port", vault.LocalUpn.Port.ToString()));

                transaction.AddSpeckle(vault.LocalUpnFingerprint, StorehouseRealms.UpnFingerprintReservations, typeof(ReservedUpnFingerprintSheaf));
                transaction.AddSheaf(vault, StorehouseRealms.ProcessingIdentityContainers);
                SavePhoto(transaction, photo);
                VaultSpeckle vaultSpeckle = LoadVaultSpeckle(transaction, vault.InstanceLocator);
                transaction.Commit();
                return vaultSpeckle;
            }
            catch (Exception exception)
            {
                transaction.Rollback();
                throw ExceptionUtils.PreserveStackTrace(exception);
            }
        }

        /// <summary>
        /// Lets the user edit the vault and its photo, and stores them. Returns null when the user cancels.
        /// </summary>
        public static VaultSpeckle EditVault(IStorehouseProvider storehouseProvider, Locator vaultLocator, out bool sequenceStacksLengthChanged)
        {
            sequenceStacksLengthChanged = false;
            Photo photo;
            Vault vault = LoadVault(storehouseProvider, vaultLocator, out photo);
            EditVaultWindow editVaultWindow = new EditVaultWindow(vault, photo);
            if (!ControlsUtils.ShowDialog(editVaultWindow))
                return null;

            sequenceStacksLengthChanged = editVaultWindow.UpnsHaveChanged;
            return UpdateVault(storehouseProvider, vault, photo);
        }

        /// <summary>
        /// Loads the vault and its photo to be edited and updated. A vault without a photo gets a new one
        /// without an image, and one without a virtual identity an empty person's one.
        /// </summary>
        public static Vault LoadVault(IStorehouseProvider storehouseProvider, Locator vaultLocator, out Photo photo)
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
            ValidationUtils.ObjectHasContent(vaultLocator, nameof(vaultLocator));

            Vault vault;
            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
            try
            {
                IDeserializer deserializer;
                vault = transaction.LoadSheaf(vaultLocator, StorehouseRealms.ProcessingIdentityContainers, typeof(Vault), SheafLocks.UpdateLock, out deserializer) as Vault;
                if (vault == null)
                    throw new ValidationException("The vault is missing.", null, null, new ExceptionDetail("Vault locator", vaultLocator));

                SpeckleFilter creatorUpnFingerprintFilter = new SpeckleFilter(Photo.CreatorUpnFingerprintFilterIdentifier, vault.LocalUpnFingerprint);
                photo = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Photo)), new SpeckleFilters(creatorUpnFingerprintFilter), StorehouseRealms.Photos,
                    SheafLocks.UpdateLock, out deserializer) as Photo;
                transaction.Commit();
            }
            catch (Exception exception)
            {
                transaction.Rollback();
                throw ExceptionUtils.PreserveStackTrace(exception);
            }

            if (photo == null)
                photo = new Photo(CryptoUtils.GetLocator(0), vault.LocalUpnFingerprint);
            if (vault.Appendix.VirtualIdentity == null)
                vault.Appendix.VirtualIdentity = new PersonVirtualIdentity();
            return vault;
        }

        /// <summary>
        /// Stores the edited vault, and its photo: added, updated, or deleted when its image was removed.
        /// </summary>
        public static VaultSpeckle UpdateVault(IStorehouseProvider storehouseProvider, Vault vault, Photo photo)
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
            ValidationUtils.ObjectHasContent(vault, nameof(vault));
            ValidationUtils.ObjectHasContent(photo, nameof(photo));

            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
            try
            {
                transaction.UpdateSheaf(vault, StorehouseRealms.ProcessingIdentityContainers);
                SavePhoto(transaction, photo);
                VaultSpeckle vaultSpeckle = LoadVaultSpeckle(transaction, vault.InstanceLocator);
                transaction.Commit();
                return vaultSpeckle;
            }
            catch (Exception exception)
            {
                transaction.Rollback();
                throw ExceptionUtils.PreserveStackTrace(exception);
            }
        }

        /// <summary>
        /// Asks for the UPN of a contact and the tally to keep of it, and queues the request that creates
        /// the account between the vault and the contact. Returns the request's locator, or null when the
        /// user cancels.
        /// </summary>
        public static Locator QueueCreateAccountWithUpn(IStorehouseProvider storehouseProvider, Locator vaultLocator, MacAlg macAlg, IAsymmSigningPaddingAlg asymmSigningPaddingAlg,
            IHashSerializer hashSerializer)
        {
            QueueCreateAccountWithUpnWindow window = new QueueCreateAccountWithUpnWindow();
            if (!ControlsUtils.ShowDialog(window))
                return null;

            Vault vault = ApplicationBackendStorehouse.LoadVault(storehouseProvider, vaultLocator);
            ValidationUtils.ObjectHasContent(vault, nameof(vault));
            return ApplicationBackendStorehouse.QueueCreateAccount(storehouseProvider, vault.ProcessingIdentity, window.Upn, window.TallyEntityName, window.Approval,
                window.AlternativePeerAddress, macAlg, asymmSigningPaddingAlg, hashSerializer);
        }

        #endregion

        #region Accounts

        /// <summary>
        /// Lets the user edit the account and its tally, and stores them. The presenter is to be pushed
        /// again when the approval changed, since the approval decides what it holds, and sending is to be
        /// retried at once when the alternative address changed while sends to the contact wait for a
        /// retry. Returns null when the user cancels.
        /// </summary>
        public static AccountOrRequestSpeckle EditAccount(IStorehouseProvider storehouseProvider, Locator accountLocator, IRecipientAccessStatesManager recipientAccessStatesManager,
            out bool resetAccountModel, out bool retrySendingToRemoteUpn)
        {
            ValidationUtils.ObjectHasContent(recipientAccessStatesManager, nameof(recipientAccessStatesManager));

            resetAccountModel = false;
            retrySendingToRemoteUpn = false;
            AccountContext accountContext = LoadAccountContext(storehouseProvider, accountLocator, SheafLocks.UpdateLock);
            EditAccountWindow editAccountWindow = new EditAccountWindow(accountContext);
            if (!ControlsUtils.ShowDialog(editAccountWindow))
                return null;

            AccountOrRequestSpeckle accountSpeckle = UpdateAccount(storehouseProvider, accountContext);
            resetAccountModel = editAccountWindow.ChangedApproval;
            retrySendingToRemoteUpn = editAccountWindow.ChangedAlternativePeerAddress &&
                recipientAccessStatesManager.GetNextProcessingAttempt(accountContext.Tally.RemoteUpnFingerprint, ActionProcessingStates.MustRetry) != null;
            return accountSpeckle;
        }

        /// <summary>
        /// Loads the account with its vault, tally, presenter and photos; the account and the tally with
        /// the lock given, e.g. an update lock to update them later.
        /// </summary>
        public static AccountContext LoadAccountContext(IStorehouseProvider storehouseProvider, Locator accountLocator, SheafLocks sheafLock)
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));

            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
            try
            {
                AccountContext accountContext = ApplicationBackendStorehouse.LoadAccountContext(transaction, accountLocator, sheafLock, sheafLock, true);
                transaction.Commit();
                return accountContext;
            }
            catch (Exception exception)
            {
                transaction.Rollback();
                throw ExceptionUtils.PreserveStackTrace(exception);
            }
        }

        /// <summary>
        /// Stores the edited account and tally of an account context loaded with an update lock.
        /// </summary>
        public static AccountOrRequestSpeckle UpdateAccount(IStorehouseProvider storehouseProvider, AccountContext accountContext)
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
            ValidationUtils.ObjectHasContent(accountContext, nameof(accountContext));

            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
            try
            {
                transaction.UpdateSheaf(accountContext.Account, StorehouseRealms.Accounts);
                transaction.UpdateSheaf(accountContext.Tally, StorehouseRealms.ProcessingIdentityContainers);
                AccountOrRequestSpeckle accountSpeckle = ApplicationBackendStorehouse.LoadAccountOrRequestSpeckle(transaction, accountContext.AccountLocator);
                transaction.Commit();
                return accountSpeckle;
            }
            catch (Exception exception)
            {
                transaction.Rollback();
                throw ExceptionUtils.PreserveStackTrace(exception);
            }
        }

        #endregion

        #region Attesting documents

        /// <summary>
        /// Asks for a file and where to save its attesting document, computes the file's MAC and saves the
        /// document signed by the vault.
        /// </summary>
        public static void CreateAttestingDocument(IStorehouseProvider storehouseProvider, AlgorithmPool algorithmPool, Locator vaultLocator)
        {
            Vault vault = ApplicationBackendStorehouse.LoadVault(storehouseProvider, vaultLocator);
            ValidationUtils.ObjectHasContent(vault, nameof(vault));

            string fileName, attestingFileName;
            if (!ShowOpenFileDialog("Create Attesting Document", FileExtensions.AllFilesFilter, null, out fileName))
                return;
            if (!ControlsUtils.ShowSaveFileDialog("Save Attesting Document", FileExtensions.AttestingDocument, FileExtensions.AttestingDocumentFilter, Path.GetDirectoryName(fileName),
                Path.GetFileName(fileName) + FileExtensions.AttestingDocument, true, out attestingFileName))
                return;

            AttestingDocument attestingDocument = GetAttestingDocument(algorithmPool, vault);
            ProcessAttestingDocumentWindow window = new ProcessAttestingDocumentWindow("Create attesting document", fileName, attestingDocument);
            if (!window.ShowProgressDialog() || window.MacValue == null)
                return;

            SaveAttestingDocument(attestingDocument, window.MacValue, vault, algorithmPool.GetSerializerForExport(), attestingFileName);
            TooltipWindow.ShowTooltip();
        }

        /// <summary>
        /// Asks for an attesting document and the file it attests, computes the file's MAC, and shows who
        /// signed the document: the identities of the storehouse, the root presenters or the one sheaf, as
        /// asked. A changed file or no valid signature throws.
        /// </summary>
        public static void VerifyAttestingDocument(IStorehouseProvider storehouseProvider, bool includeRootPresenters, Assembly assembly, string rootPresentersResourcePrefix,
            bool includeSheafs, ILocallyNamedPublicProcessingIdentitySheaf signatureVerifierSheaf)
        {
            string attestingFileName;
            if (!ShowOpenFileDialog("Verify Attesting Document", FileExtensions.AttestingDocumentFilter, null, out attestingFileName))
                return;
            AttestingDocument attestingDocument = LoadAttestingDocument(attestingFileName);

            // The attested file is the one the attesting document is named after, or else the one picked.
            string fileName = Path.Combine(Path.GetDirectoryName(attestingFileName), Path.GetFileNameWithoutExtension(attestingFileName));
            if (!File.Exists(fileName) && !ShowOpenFileDialog("Attested File", FileExtensions.AllFilesFilter, Path.GetDirectoryName(attestingFileName), out fileName))
                return;

            ProcessAttestingDocumentWindow window = new ProcessAttestingDocumentWindow("Verify attesting document", fileName, attestingDocument);
            if (!window.ShowProgressDialog() || window.MacValue == null)
                return;

            string signingEntityNames = GetSigningEntityNames(storehouseProvider, attestingDocument, window.MacValue, includeRootPresenters, assembly, rootPresentersResourcePrefix,
                includeSheafs, signatureVerifierSheaf);
            MessageWindow.ShowDialog(string.Format("The file \"{0}\" is attested by:\n\n{1}", fileName, signingEntityNames), MessageWindowModes.Info);
        }

        public static void VerifyAttestingDocumentWithVault(IStorehouseProvider storehouseProvider, Locator vaultLocator)
        {
            Vault vault = ApplicationBackendStorehouse.LoadVault(storehouseProvider, vaultLocator);
            ValidationUtils.ObjectHasContent(vault, nameof(vault));
            VerifyAttestingDocument(storehouseProvider, false, null, null, false, vault);
        }

        public static void VerifyAttestingDocumentWithAccount(IStorehouseProvider storehouseProvider, Locator accountLocator)
        {
            VerifyAttestingDocument(storehouseProvider, false, null, null, false, ApplicationBackendStorehouse.LoadTallyOfAccount(storehouseProvider, accountLocator));
        }

        /// <summary>
        /// A new attesting document of the vault, whose MAC of the attested file is still to be computed.
        /// </summary>
        public static AttestingDocument GetAttestingDocument(AlgorithmPool algorithmPool, Vault vault)
        {
            ValidationUtils.ObjectHasContent(algorithmPool, nameof(algorithmPool));
            ValidationUtils.ObjectHasContent(vault, nameof(vault));

            return new AttestingDocument(CryptoUtils.GetLocator(0), algorithmPool.GetMacAlg(), algorithmPool.GetAsymmSigningPadding(), algorithmPool.GetHashSerializer(false),
                vault.LocalUpnFingerprint);
        }

        /// <summary>
        /// Keeps the MAC of the attested file in the attesting document, signs it with the vault and saves
        /// it.
        /// </summary>
        public static void SaveAttestingDocument(AttestingDocument attestingDocument, byte[] macValue, Vault vault, ISerializer serializer, string fileName)
        {
            ValidationUtils.ObjectHasContent(attestingDocument, nameof(attestingDocument));
            ValidationUtils.ObjectHasContent(vault, nameof(vault));
            ValidationUtils.ObjectHasContent(serializer, nameof(serializer));

            attestingDocument.AttestedMacValue = macValue;
            attestingDocument.Sign(vault.ProcessingIdentity);
            serializer.SaveToFile(attestingDocument, null, fileName);
        }

        public static AttestingDocument LoadAttestingDocument(string fileName)
        {
            IDeserializer deserializer;
            AttestingDocument attestingDocument = SerializationUtils.LoadFromFile(fileName, typeof(AttestingDocument), out deserializer) as AttestingDocument;
            if (attestingDocument == null)
                throw new ValidationException("Failed to load the attesting document.", null, null, new ExceptionDetail("File name", fileName));
            return attestingDocument;
        }

        /// <summary>
        /// The names of those who validly signed the attesting document, one per line with the time, given
        /// the MAC of the attested file. A MAC other than the attested one, or no valid signature, throws.
        /// </summary>
        public static string GetSigningEntityNames(IStorehouseProvider storehouseProvider, AttestingDocument attestingDocument, byte[] macValue, bool includeRootPresenters,
            Assembly assembly, string rootPresentersResourcePrefix, bool includeSheafs, ILocallyNamedPublicProcessingIdentitySheaf signatureVerifierSheaf)
        {
            string signingEntityNames = ApplicationBackendStorehouse.GetSigningEntityNames(storehouseProvider, attestingDocument, macValue, includeRootPresenters, assembly,
                rootPresentersResourcePrefix, includeSheafs, signatureVerifierSheaf, SigningEntityNameTemplate, "\n");
            if (TextUtils.NoContent(signingEntityNames))
                throw new ValidationException("The document has no valid signature of a known signer.", null, null, new ExceptionDetail("Document locator", attestingDocument.InstanceLocator));
            return signingEntityNames;
        }

        #endregion

        #region Securing documents

        /// <summary>
        /// Asks for a file and where to save its securing document, encrypts the file for the contact of
        /// the account into a secure file beside the securing document, and saves the securing document
        /// signed by the vault and encrypted for the contact.
        /// </summary>
        public static void CreateSecuringDocument(IStorehouseProvider storehouseProvider, AlgorithmPool algorithmPool, Locator accountLocator)
        {
            AccountContext accountContext = LoadAccountContext(storehouseProvider, accountLocator, SheafLocks.None);

            string fileName, securingFileName;
            if (!ShowOpenFileDialog("Create Securing Document", FileExtensions.AllFilesFilter, null, out fileName))
                return;
            if (!ControlsUtils.ShowSaveFileDialog("Save Securing Document", FileExtensions.SecuringDocument, FileExtensions.SecuringDocumentFilter, Path.GetDirectoryName(fileName),
                Path.GetFileName(fileName) + FileExtensions.SecuringDocument, true, out securingFileName))
                return;

            SecuringDocument securingDocument = GetSecuringDocument(algorithmPool, accountContext.Vault, accountContext.Tally);
            ProcessSecuringDocumentWindow window = new ProcessSecuringDocumentWindow("Create securing document", fileName, Path.ChangeExtension(securingFileName, FileExtensions.SecureFile),
                securingDocument, true);
            if (!window.ShowProgressDialog() || window.MacValue == null)
                return;

            SaveSecuringDocument(algorithmPool, securingDocument, window.MacValue, accountContext.Vault, accountContext.Tally, securingFileName);
            TooltipWindow.ShowTooltip();
        }

        /// <summary>
        /// Asks for a securing document, decrypts it with a private identity of the storehouse or the one
        /// sheaf, unpacks its secure file where the user says, and shows who signed it.
        /// </summary>
        public static void UnpackSecuringDocument(IStorehouseProvider storehouseProvider, bool includeSheafs, ILocallyNamedPrivateProcessingIdentitySheaf decryptorSheaf,
            ILocallyNamedPublicProcessingIdentitySheaf signatureVerifierSheaf)
        {
            string securingFileName, fileName;
            if (!ShowOpenFileDialog("Unpack Securing Document", FileExtensions.SecuringDocumentFilter, null, out securingFileName))
                return;
            SecuringDocument securingDocument = LoadSecuringDocument(storehouseProvider, securingFileName, includeSheafs, decryptorSheaf);

            string folder = Path.GetDirectoryName(securingFileName);
            string secureFileName = Path.ChangeExtension(securingFileName, FileExtensions.SecureFile);
            if (!File.Exists(secureFileName) && !ShowOpenFileDialog("Secure File", FileExtensions.SecureFileFilter, folder, out secureFileName))
                return;
            if (!ControlsUtils.ShowSaveFileDialog("Save Unpacked File", null, FileExtensions.AllFilesFilter, folder, Path.GetFileNameWithoutExtension(securingFileName), true, out fileName))
                return;

            ProcessSecuringDocumentWindow window = new ProcessSecuringDocumentWindow("Unpack securing document", secureFileName, fileName, securingDocument, false);
            if (!window.ShowProgressDialog() || window.MacValue == null)
                return;

            string signingEntityNames = GetSigningEntityNames(storehouseProvider, securingDocument, window.MacValue, false, null, null, includeSheafs, signatureVerifierSheaf);
            MessageWindow.ShowDialog(string.Format("The file \"{0}\" was unpacked. It was secured by:\n\n{1}", fileName, signingEntityNames), MessageWindowModes.Info);
        }

        /// <summary>
        /// Unpacks a securing document sent to the vault of the account by its contact.
        /// </summary>
        public static void UnpackSecuringDocument(IStorehouseProvider storehouseProvider, Locator accountLocator)
        {
            AccountContext accountContext = LoadAccountContext(storehouseProvider, accountLocator, SheafLocks.None);
            UnpackSecuringDocument(storehouseProvider, false, accountContext.Vault, accountContext.Tally);
        }

        /// <summary>
        /// A new securing document from the vault to the contact of the tally, with a new key, whose MAC of
        /// the secure file is still to be computed.
        /// </summary>
        public static SecuringDocument GetSecuringDocument(AlgorithmPool algorithmPool, Vault vault, Tally tally)
        {
            ValidationUtils.ObjectHasContent(algorithmPool, nameof(algorithmPool));
            ValidationUtils.ObjectHasContent(vault, nameof(vault));
            ValidationUtils.ObjectHasContent(tally, nameof(tally));

            SymmAlg symmAlg = algorithmPool.GetSymmAlg();
            return new SecuringDocument(CryptoUtils.GetLocator(0), algorithmPool.GetMacAlg(), algorithmPool.GetAsymmSigningPadding(), algorithmPool.GetHashSerializer(false),
                vault.LocalUpnFingerprint, tally.RemoteUpnFingerprint, symmAlg, EntropyPool.GetBytes(symmAlg.AlgSizeBytes, true), EntropyPool.GetBytes(symmAlg.AlgSizeBytes, true),
                algorithmPool.GetSecuredDocumentBlockSize());
        }

        /// <summary>
        /// Keeps the MAC of the secure file in the securing document, signs it with the vault, and saves
        /// it encrypted for the contact of the tally alone.
        /// </summary>
        public static void SaveSecuringDocument(AlgorithmPool algorithmPool, SecuringDocument securingDocument, byte[] macValue, Vault vault, Tally tally, string fileName)
        {
            ValidationUtils.ObjectHasContent(algorithmPool, nameof(algorithmPool));
            ValidationUtils.ObjectHasContent(securingDocument, nameof(securingDocument));
            ValidationUtils.ObjectHasContent(vault, nameof(vault));
            ValidationUtils.ObjectHasContent(tally, nameof(tally));

            securingDocument.AttestedMacValue = macValue;
            securingDocument.Sign(vault.ProcessingIdentity);
            AsymmEncryptedEnvelope envelope = algorithmPool.GetAsymmEncryptedEnvelope();
            envelope.EncryptedDocumentBlockSize = algorithmPool.GetExportedDocumentEnvelopeEncryptedDocumentBlockSize();
            envelope.EncryptableDocument = securingDocument;
            envelope.SaveToFile(fileName, null, tally.ProcessingIdentity, algorithmPool.GetSerializerForExport());
        }

        /// <summary>
        /// Decrypts the securing document with a private identity of the storehouse or the one sheaf.
        /// </summary>
        public static SecuringDocument LoadSecuringDocument(IStorehouseProvider storehouseProvider, string fileName, bool includeSheafs, ILocallyNamedPrivateProcessingIdentitySheaf decryptorSheaf)
        {
            return (SecuringDocument)ApplicationBackendStorehouse.LoadAsymmEncryptedDocument(storehouseProvider, fileName, includeSheafs, decryptorSheaf, typeof(SecuringDocument));
        }

        #endregion

        #region Helpers

        private static bool ShowOpenFileDialog(string title, string filter, string initialFolder, out string fileName)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = title;
            openFileDialog.Filter = filter;
            openFileDialog.InitialDirectory = initialFolder;
            openFileDialog.CheckFileExists = true;
            fileName = ControlsUtils.ShowDialog(openFileDialog) ? openFileDialog.FileName : null;
            return fileName != null;
        }

        private static VaultSpeckle LoadVaultSpeckle(IStorehouseTransaction transaction, Locator vaultLocator)
        {
            return (VaultSpeckle)transaction.LoadSpeckle(vaultLocator, StorehouseRealms.ProcessingIdentityContainers, SheafLocks.None, typeof(VaultSpeckle),
                Sheaf.CollectSpeckleFilterIdentifiers(typeof(Vault)));
        }

        /// <summary>
        /// Adds or updates a photo with an image, and deletes a stored one whose image was removed.
        /// </summary>
        private static void SavePhoto(IStorehouseTransaction transaction, Photo photo)
        {
            bool isStored = transaction.LoadSpeckle(photo.InstanceLocator, StorehouseRealms.Photos) != null;
            if (photo.Image == null)
            {
                if (isStored)
                    transaction.DeleteSheaf(photo.InstanceLocator, StorehouseRealms.Photos);
            }
            else if (isStored)
                transaction.UpdateSheaf(photo, StorehouseRealms.Photos);
            else
                transaction.AddSheaf(photo, StorehouseRealms.Photos);
        }

        #endregion
    }
}
