/*
 * Static helpers that read and change storehouse data about vaults, presenters, tallies, accounts,
 * photos and ephemerids, mostly by filtering on UPN fingerprints. AddAccountFromPresenter does the
 * main work: it checks a received presenter against local data, then stores or replaces the
 * presenter, photo, tally, account and a fingerprint reservation in one transaction. The methods
 * that take an IStorehouseProvider open their own transaction, commit on success, and on any
 * exception roll back and rethrow with the stack trace preserved; those that take a transaction
 * leave commit and rollback to the caller. GetPresenter decides what to include from the tally
 * approval level, and UpdateTallyIfRevokedServiceVault lowers a tally's approval.
 */
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.Serialization;
using Solrovex.Storehouse;
using static Solrovex.Storehouse.StorehouseRealms;
using System;

namespace Solrovex.ActionProcessor
{
    public static class ActionProcessorStorehouseUtils
    {
        /// <summary>
        /// Finds the first speckle of any Vault-derived type in ProcessingIdentityContainers whose
        /// indexed ProcessingIdentityUpnFingerprint equals the UPN's fingerprint. Only existence
        /// matters, so no sheaf is loaded, and it runs inside whatever transaction the caller
        /// holds.
        /// </summary>
        public static bool HasVaultWithUpn(
            IStorehouseTransaction transaction, 
            Upn upn)
        {
            ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
            ValidationUtils.ObjectHasContent(upn, nameof(upn));

            SpeckleFilter searchFilterA = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", upn.Fingerprint);
            Speckle vault = transaction.CollectFirstSpeckle(
                PortableTypes.FindAllDerived(typeof(Vault), false),
                new SpeckleFilters(searchFilterA),
                nameof(ProcessingIdentityContainers));

            return vault != null;
        }


        /// <summary>
        /// Builds a presenter from a local vault, with its content set by the peer's approval. The
        /// comparisons use the numeric order of TallyApprovals: a level at or above Cordial adds
        /// the vault's photo, and a level at or above Trustworthy adds the known remote
        /// communication ticket.
        /// </summary>
        public static Presenter GetPresenter(
            IStorehouseTransaction transaction,
            MacAlg macAlg, IAsymmSigningPaddingAlg asymmSigningPaddingAlg,
            Vault vault, TallyApprovals tallyApproval,
            IHashSerializer hashSerializer)
        {
            ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
            ValidationUtils.ObjectHasContent(vault, nameof(vault));
            ValidationUtils.ObjectHasContent(hashSerializer, nameof(hashSerializer));

            // This check comes before any storehouse read, so a blocked peer causes no lookups;
            // the exception carries the vault locator.
            if (tallyApproval.IsBlockedPeer())
            {
                throw new FatalCrossServiceException(
                    "Can't get the presenter for the vault because the approval indicates that the remote peer is blocked.",
                    null,
                    new ExceptionDetail("Vault locator", vault.InstanceLocator));
            }

            Photo photo = null;
            IDeserializer photoHasher = null;
            // Below Cordial the photo stays null and is passed that way. At Cordial or above it
            // can still be null when no photo matches the vault's LocalUpnFingerprint.
            if (tallyApproval >= TallyApprovals.Cordial)
            {
                SpeckleFilter searchFilterA = new SpeckleFilter("Photo.CreatorUpnFingerprint#4", vault.LocalUpnFingerprint);
                photo = transaction.CollectFirstSheaf(
                    PortableTypes.FindAllDerived(typeof(Photo), false),
                    new SpeckleFilters(searchFilterA),
                    nameof(Photos),
                    SheafLocks.TakeNoLocks,
                    out photoHasher) as Photo;
            }

            bool includeKnownRemoteCommunicationTicket = tallyApproval >= TallyApprovals.Trustworthy;
            Presenter presenter = vault.GetPresenter(CryptoUtils.GetLocator(), macAlg, asymmSigningPaddingAlg, photo, includeKnownRemoteCommunicationTicket, hashSerializer);

            return presenter;
        }

        /// <summary>
        /// Turns a presenter received from a remote peer into a local account tied to the given
        /// vault, doing every read and write in the caller's transaction. When an account already
        /// links the vault's local fingerprint to the presenter's creator fingerprint, that
        /// account's key is returned, so repeating the import returns the same key and adds no
        /// second account.
        /// </summary>
        public static Locator AddAccountFromPresenter(
            IStorehouseTransaction transaction,
            Locator vaultLocator, Presenter presenter,
            string tallyEntityName, TallyApprovals approval, AlternativePeerAddress alternativePeerAddress)
        {
            ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
            ValidationUtils.ObjectHasContent(vaultLocator, nameof(vaultLocator));
            ValidationUtils.ObjectHasContent(presenter, nameof(presenter));
            // tallyEntityName may be null; when given, it must not start or end with white space.
            // It only names a new tally, as traced where the tally name is chosen below.
            ValidationUtils.Text(tallyEntityName, -2, -1, TextValidations.NoLeadingWhiteSpace | TextValidations.NoTrailingWhiteSpace, nameof(tallyEntityName), allowNull: true);

            // The presenter's own signature is checked first, so a tampered presenter fails before
            // any storehouse lookup or write.
            presenter.VerifySelfSignature();

            // If there is data that would obviously conflict, tell the user now.
            foreach (SolitaryIdentityPublisher item in presenter.ProcessingIdentity.Identities)
            {
                // An identity in the presenter whose UPN already belongs to a local vault stops
                // the import, so a presenter carrying a locally held identity cannot become an
                // account.
                if (HasVaultWithUpn(transaction, item.Identity.Upn))
                {
                    throw new ValidationException(
                        "Can't add an account because a vault with the same UPN exists.",
                        null,
                        null,
                        new ExceptionDetail("UPN", item.Identity.Upn.ToString()));
                }
            }

            IDeserializer vaultHasher = null;
            Vault vault = transaction.LoadSheaf(vaultLocator, nameof(ProcessingIdentityContainers), typeof(Vault), SheafLocks.TakeNoLocks, out vaultHasher) as Vault;
            if (vault == null)
            {
                throw new ValidationException(
                    "The vault is missing.",
                    null,
                    null,
                    new ExceptionDetail("Vault locator", vaultLocator));
            }

            Locator _remoteUpnFingerprint = presenter.CreatorUpnFingerprint;

            // If the vault's own fingerprint equals the presenter's creator fingerprint, the
            // account would link the vault to itself, so the import is rejected.
            if (vault.LocalUpnFingerprint.Equals(_remoteUpnFingerprint))
            {
                throw new ValidationException(
                    "The UPN fingerprint is both local and remote, so you are probably trying to create an account between a presenter and the vault from which the presenter was exported.",
                    null,
                    null,
                    new ExceptionDetail("UPN fingerprint", _remoteUpnFingerprint));
            }


            // Check to see if the presenter is already being used.
            SheafExistenceModes presenterExistence = transaction.SheafExists(presenter, nameof(ProcessingIdentityContainers));
            // Only SheafExistenceModes.None lets the import continue. Bad and Different both stop
            // it with a fatal exception, and any other value reaches ValidationUtils.Unhandled.
            switch (presenterExistence)
            {
                case SheafExistenceModes.Bad: throw new FatalCrossServiceException($"The presenter with the locator \"{presenter.InstanceLocator}\" already exists, so it may have already been used to create an account.");
                case SheafExistenceModes.Different: throw new FatalCrossServiceException(
                    "A different sheaf with the presenter's locator already exists.",
                    null,
                    null,
                    new ExceptionDetail("Presenter locator", presenter.InstanceLocator));
                case SheafExistenceModes.None:
                    {
                        // Load UPN fingerprint reservation (used to segregration the namespace; might be the first account for this remote UPN fingerprint).
                        Speckle upnFingerprintReservation = transaction.LoadSpeckle(
                            _remoteUpnFingerprint,
                            nameof(UpnFingerprintReservations));

                        // Load old preseter (used to verify signature).
                        SpeckleFilter searchFilterA = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", _remoteUpnFingerprint);
                        // The previous presenter for this remote fingerprint is read with
                        // read-write locks because it is deleted further down. When one exists,
                        // the new presenter must verify against the old presenter's
                        // ProcessingIdentity, so only that identity can replace its own presenter.
                        Presenter oldPresenter = transaction.CollectFirstSheaf(
                            PortableTypes.FindAllDerived(typeof(Presenter), false),
                            new SpeckleFilters(searchFilterA),
                            nameof(ProcessingIdentityContainers),
                            SheafLocks.TakeReadWriteLocks,
                            out vaultHasher) as Presenter;

                        if (oldPresenter != null)
                        {
                            presenter.VerifySignature(oldPresenter.ProcessingIdentity);
                        }


                        // Load speckle photo (used to update the photo).
                        SpeckleFilter searchFilterB = new SpeckleFilter("Photo.CreatorUpnFingerprint#4", _remoteUpnFingerprint);
                        Speckle photoSpeckle = transaction.CollectFirstSpeckle(
                            PortableTypes.FindAllDerived(typeof(Photo), false),
                            new SpeckleFilters(searchFilterB),
                            nameof(Photos),
                            SheafLocks.TakeReadWriteLocks);

                        // An existing photo speckle keeps its storehouse key, so the later write
                        // updates it in place; otherwise a locator from CryptoUtils.GetLocator
                        // becomes the new photo's key.
                        Locator photoKey = photoSpeckle == null
                            ? CryptoUtils.GetLocator()
                            : photoSpeckle.StorehouseKey;

                        // Load speckle tally (used to find out if an account already exists).
                        SpeckleFilter searchFilterC = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", _remoteUpnFingerprint);
                        // Requesting the Tally.EntityName#4 filter identifier loads that value
                        // onto the speckle. GetLoadedSpeckleFilter can then read the existing
                        // tally name below without loading the full tally.
                        Speckle tallySpeckle = transaction.CollectFirstSpeckle(
                            PortableTypes.FindAllDerived(typeof(Tally), false),
                            new SpeckleFilters(searchFilterC),
                            nameof(ProcessingIdentityContainers),
                            SheafLocks.TakeReadWriteLocks,
                            null,
                            new SpeckleFilterIdentifiers("Tally.EntityName#4"));

                        // Load speckle account (used to avoid creating a duplicate account).
                        SpeckleFilter searchFilterD = new SpeckleFilter("Account.LocalUpnFingerprint#4", vault.LocalUpnFingerprint);
                        SpeckleFilter searchFilterE = new SpeckleFilter("Account.RemoteUpnFingerprint#5", _remoteUpnFingerprint);
                        // Both fingerprints must match, so an account is unique per pair of local
                        // vault and remote peer; the same remote peer can still have accounts with
                        // other local vaults.
                        Speckle accountSpeckle = transaction.CollectFirstSpeckle(
                            PortableTypes.FindAllDerived(typeof(Account), false),
                            new SpeckleFilters(searchFilterD, searchFilterE),
                            nameof(Accounts),
                            SheafLocks.TakeReadWriteLocks);

                        Locator accountKey = accountSpeckle == null ? CryptoUtils.GetLocator() : accountSpeckle.StorehouseKey;

                        // Save the data.
                        if (upnFingerprintReservation == null)
                        {
                            // The reservation is keyed by the remote fingerprint itself and is
                            // added only on the first import for that fingerprint.
                            transaction.AddSpeckle(_remoteUpnFingerprint, nameof(UpnFingerprintReservations), typeof(ReservedUpnFingerprintSheaf));
                        }
                        // The new presenter is added before the old one is deleted, and both
                        // happen in the same transaction, so a rollback leaves the old presenter
                        // in place.
                        transaction.AddSheaf(presenter, nameof(ProcessingIdentityContainers));
                        if (oldPresenter != null)
                        {
                            transaction.DeleteSheaf(oldPresenter.InstanceLocator, nameof(ProcessingIdentityContainers));
                        }
                        if (presenter.Photo != null && presenter.Photo.Image != null) // Don't save a null image.
                        {
                            // The stored photo records the remote fingerprint as its creator and
                            // copies only the image, under the photoKey chosen above. For an
                            // update, PrepareToUpdate receives the loaded speckle before
                            // UpdateSheaf is called.
                            Photo photo = new Photo(photoKey, _remoteUpnFingerprint, presenter.Photo.Image);
                            if (photoSpeckle == null)
                            {
                                transaction.AddSheaf(photo, nameof(Photos));
                            }
                            else
                            {
                                photo.PrepareToUpdate(photoSpeckle);
                                transaction.UpdateSheaf(photo, nameof(Photos));
                            }
                        }

                        // Make sure the tally exists in any case.
                        string peersTallyEntityName = tallySpeckle != null
                            ? tallySpeckle.GetLoadedSpeckleFilter<string>("Tally.EntityName#4")
                            : tallyEntityName.HasContent()
                                ? tallyEntityName
                                : presenter.EntityName;
                        // The tally name is chosen in this order: the existing tally's stored
                        // name, then tallyEntityName if it has content, then presenter.EntityName.
                        // For example, with no existing tally, tallyEntityName null and
                        // presenter.EntityName "Office", the new tally and the account alias use
                        // "Office". Once a tally exists, a later import with tallyEntityName
                        // "Home" still uses "Office".
                        if (tallySpeckle == null)
                        {
                            Tally tally = new Tally(
                                CryptoUtils.GetLocator(),
                                presenter.ProcessingIdentity, presenter.Appendix.ActionRequestValidity,
                                peersTallyEntityName);
                            tally.Approval = approval;
                            // A new tally takes the approval passed in and the given alternative
                            // address, or an empty AlternativePeerAddress when none is given, so
                            // the property is not null on a newly created tally.
                            tally.AlternativePeerAddress = alternativePeerAddress != null ? alternativePeerAddress : new AlternativePeerAddress();

                            transaction.AddSheaf(tally, nameof(ProcessingIdentityContainers));
                        }
                        else
                        {
                            Tally tally = transaction.LoadSheaf(
                                tallySpeckle.StorehouseKey,
                                nameof(ProcessingIdentityContainers),
                                typeof(Tally),
                                SheafLocks.TakeReadWriteLocks,
                                out vaultHasher) as Tally;
                            // For an existing tally only the action request validity and the
                            // alternative address change; the approval argument is not applied, so
                            // this path leaves a known peer's approval as it was.
                            tally.ActionRequestValidity = presenter.Appendix.ActionRequestValidity;
                            tally.AlternativePeerAddress.UpdateOverridingData(alternativePeerAddress);
                            transaction.UpdateSheaf(tally, nameof(ProcessingIdentityContainers));
                        }

                        // Make sure the account exists in any case.
                        if (accountSpeckle == null)
                        {
                            // The alias combines the local vault's entity name with the peer's
                            // tally name chosen above, and an account is created only when none
                            // matched both fingerprints.
                            AccountAlias localEntityAlias = AccountAlias.FromLocalAndRemoteEntityNames(
                                vault.EntityName,
                                peersTallyEntityName);
                            Account account = new Account(
                                accountKey,
                                vault.LocalUpn, presenter.CreatorUpn,
                                localEntityAlias);
                            transaction.AddSheaf(account, nameof(Accounts));
                        }

                        // Returns the existing or the new account key; on either path the
                        // presenter, the tally and any photo have already been written.
                        return accountKey;
                    }
                default: throw ValidationUtils.Unhandled(presenterExistence, "presenterExistence");
            }
        }


        /// <summary>
        /// Wraps the transaction overload in its own transaction. On success it commits. On any
        /// exception, including validation failures, it rolls back, so none of the reservation,
        /// presenter, photo, tally or account writes persist, and then rethrows.
        /// </summary>
        public static Locator AddAccountFromPresenter(
            IStorehouseProvider storehouseProvider,
            Locator vaultLocator, Presenter presenter,
            string tallyEntityName, TallyApprovals approval, AlternativePeerAddress alternativePeerAddress)
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
            ValidationUtils.ObjectHasContent(vaultLocator, nameof(vaultLocator));
            ValidationUtils.ObjectHasContent(presenter, nameof(presenter));

            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
            try
            {
                Locator accountKey = AddAccountFromPresenter(transaction, vaultLocator, presenter, tallyEntityName, approval, alternativePeerAddress);

                transaction.Commit();
                return accountKey;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw ex.PreserveStackTrace();
            }
        }


        /// <summary>
        /// Reads the ephemerid for a remote fingerprint without locks and commits the read-only
        /// transaction; it returns null when none is stored.
        /// </summary>
        public static Ephemerid LoadEphemerid(IStorehouseProvider storehouseProvider, Locator remoteUpnFingerprint)
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
            ValidationUtils.ObjectHasContent(remoteUpnFingerprint, "initiatorUpnFingerprint");

            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
            IDeserializer hasher = null;
            try
            {
                SpeckleFilter searchFilter = new SpeckleFilter("Ephemerid.RemoteUpnFingerprint#4", remoteUpnFingerprint);

                Ephemerid ephemerid = transaction.CollectFirstSheaf(
                    PortableTypes.FindAllDerived(typeof(Ephemerid), false),
                    new SpeckleFilters(searchFilter),
                    nameof(Ephemerids),
                    SheafLocks.TakeNoLocks,
                    out hasher) as Ephemerid;

                transaction.Commit();

                return ephemerid;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw ex.PreserveStackTrace();
            }
        }

        public static void UpdateEphemerid(IStorehouseProvider storehouseProvider, Locator remoteUpnFingerprint, byte[] ipAddress, ActionRequest actionRequest)
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
            ValidationUtils.ObjectHasContent(remoteUpnFingerprint, "initiatorUpnFingerprint");
            ValidationUtils.ObjectHasContent(actionRequest, nameof(actionRequest));

            // Other request types return before a transaction is created, so no ephemerid is kept
            // for them.
            if (!(actionRequest is ActionRequestWithInitiator
                || actionRequest is AnonymousActionRequestWithMutualKnowledge))
            {
                return;
            }

            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
            IDeserializer hasher = null;
            try
            {
                SpeckleFilter searchFilter = new SpeckleFilter("Ephemerid.RemoteUpnFingerprint#4", remoteUpnFingerprint);

                Ephemerid ephemerid = transaction.CollectFirstSheaf(
                    PortableTypes.FindAllDerived(typeof(Ephemerid), false),
                    new SpeckleFilters(searchFilter),
                    nameof(Ephemerids),
                    SheafLocks.TakeReadWriteLocks,
                    out hasher) as Ephemerid;
                bool exists = ephemerid != null;
                if (!exists)
                {
                    // A missing ephemerid is built in memory with a new locator; it is stored only
                    // if the address check below finds a change.
                    ephemerid = new Ephemerid(CryptoUtils.GetLocator(), remoteUpnFingerprint);
                }

                PeerIpAddress prepIpAddress = ephemerid.IpAddress;
                // An ipAddress without content leaves the current address unchanged.
                if (ipAddress.HasContent())
                {
                    ephemerid.IpAddress = new PeerIpAddress(ipAddress);
                }
                // The address read before the assignment is compared with the current one. The
                // sheaf is added or updated only when they differ, and the transaction is
                // committed either way.
                if (!PeerIpAddress.Equals(prepIpAddress, ephemerid.IpAddress))
                {
                    if (!exists)
                    {
                        transaction.AddSheaf(ephemerid, nameof(Ephemerids));
                    }
                    else
                    {
                        transaction.UpdateSheaf(ephemerid, nameof(Ephemerids));
                    }
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw ex.PreserveStackTrace();
            }
        }


        /// <summary>
        /// Reacts to a failed request: when the exception reports a RevokedVaultException and the
        /// request names an initiator, the recipient's tally is set to Mischievous and true is
        /// returned. Any other exception or request type returns false without opening a
        /// transaction.
        /// </summary>
        public static bool UpdateTallyIfRevokedServiceVault(IStorehouseProvider storehouseProvider, ActionRequest actionRequest, Exception exception)
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
            ValidationUtils.ObjectHasContent(actionRequest, nameof(actionRequest));
            ValidationUtils.ObjectHasContent(exception, nameof(exception));

            if (!exception.HasException<RevokedVaultException>())
            {
                return false;
            }

            ActionRequestWithInitiator withInitiator = actionRequest as ActionRequestWithInitiator;
            if (withInitiator == null)
            {
                return false;
            }

            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
            Locator _upnFingerprint;

            try
            {
                // The tally is found by the request's RecipientUpnFingerprint; a missing tally
                // throws from ObjectHasContent, and the transaction is rolled back.
                _upnFingerprint = withInitiator.RecipientUpnFingerprint;
                SpeckleFilter searchFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", _upnFingerprint);

                IDeserializer hasher = null;
                Tally tally = transaction.CollectFirstSheaf(
                    PortableTypes.FindAllDerived(typeof(Tally), false),
                    new SpeckleFilters(searchFilter),
                    nameof(ProcessingIdentityContainers),
                    SheafLocks.TakeReadWriteLocks,
                    out hasher) as Tally;
                ValidationUtils.ObjectHasContent(tally, nameof(tally));
                // HasExpired is checked against the tally's validity before the approval changes;
                // its return value is not used, so it affects the flow only by throwing.
                actionRequest.HasExpired(tally.ActionRequestValidity, true);

                // The peer is marked mischievous, which leaves it only anonymous requests.
                tally.Approval = TallyApprovals.Mischievous;

                transaction.UpdateSheaf(tally, nameof(ProcessingIdentityContainers));

                transaction.Commit();

                return true;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw ex.PreserveStackTrace();
            }
        }
    }
}
