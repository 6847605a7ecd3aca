using System;
using System.Collections.Generic;

using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
    public interface IPublicProcessingIdentitySheaf : ISheaf
    {
        /// <summary>
        /// Implementations add to the two dictionaries passed in, both keyed by locator, rather
        /// than returning new ones.
        /// </summary>
        void CollectIdentities(Dictionary<Locator, IIdentityPublisher> identityPublishers, Dictionary<Locator, PublicIdentity> identities);
    }

    /// <summary>
    /// An identity that the local user names, such as an own vault or a contact's tally.
    /// </summary>
    public interface ILocallyNamedIdentity
    {
    }

    /// <summary>
    /// A document that an <see cref="EncryptedEnvelope"/> can carry encrypted.
    /// </summary>
    public interface IEncryptableDocument : IDocument
    {
    }

    /// <summary>
    /// The clear-text document an <see cref="EncryptedEnvelope"/> can carry beside the encrypted one.
    /// </summary>
    public interface IUnencryptedDocument : IDocument
    {
    }

    public interface ILocallyNamedPublicProcessingIdentitySheaf : IPublicProcessingIdentitySheaf, ILocallyNamedIdentity
    {
    }

    public interface ILocallyNamedPrivateProcessingIdentitySheaf : ILocallyNamedPublicProcessingIdentitySheaf
    {
        /// <summary>
        /// Private identities are collected separately from the public ones, into a dictionary the
        /// caller supplies.
        /// </summary>
        void CollectPrivateIdentities(Dictionary<Locator, PrivateIdentity> identities);
    }

    /// <summary>
    /// Publishes identities under one UPN. A group reports the decryptors and signers it still
    /// lacks.
    /// </summary>
    public interface IIdentityPublisher : IExpirableAlgorithm, IDocument
    {
        UpnAlg UpnAlg { get; }
        Upn Upn { get; }

        Locator GroupUpnFingerprint { get; }
        bool IsGroup { get; }

        int IdentityCount { get; }
        SolitaryIdentityPublishers Identities { get; }

        bool EncryptToGroup { get; }
        int MissingGroupDecryptorCount { get; }
        int MissingGroupSignerCount { get; }
        SolitaryIdentityPublisher Find(Locator upnFingerprint);
    }

    /// <summary>
    /// Supplies the raw bytes that GenerateBody hashes together with the seeds.
    /// </summary>
    public interface IUpnBodySource
    {
        byte[] GetUpnBodySource();
    }

    public interface INamedEntity
    {
        string EntityName{ get; }
    }

    /// <summary>
    /// A stored record with a lock, an update version, and creation and update times.
    /// </summary>
    public interface ISheaf : ILocatable, IDocument, IEncryptableDocument, IExpirableAlgorithm
    {
        SheafLocks StorehouseLock { get; }
        byte[] SheafUpdateVersion { get; }
        DateTime CreationTime { get; }

        DateTime UpdateTime { get; set; }
        bool Visible { get; set; }

        /// <summary>
        /// Sets the lock and the update version in one call.
        /// </summary>
        void SetLockAndUpdateVersion(SheafLocks storehouseLock, byte[] sheafUpdateVersion);
        void SetLock(SheafLocks storehouseLock);
        void SetUpdateVersion(byte[] sheafUpdateVersion);

        void PrepareToUpdate(ISheaf sheaf);
        void PrepareToUpdate(Speckle speckle);
        SpeckleFilters CollectSpeckleFilters();
    }

    public interface ICreatorUpnFingerprintContainer
    {
        Locator CreatorUpnFingerprint { get; }
    }

    public interface ILocalUpnFingerprintContainer
    {
        Locator LocalUpnFingerprint { get; }
    }

    public interface IRecipientUpnFingerprintContainer
    {
        Locator RecipientUpnFingerprint { get; }
    }

    public interface IRemoteUpnFingerprintContainer
    {
        Locator RemoteUpnFingerprint { get; }
    }

    public interface IInitiatorUpnFingerprintContainer
    {
        Locator InitiatorUpnFingerprint { get; }
    }

    /// <summary>
    /// Storehouse lock modes a sheaf can hold.
    /// </summary>
    public enum SheafLocks
    {
        Shared, Update, Exclusive,

        // The names callers use: reads take the shared lock, reads meant for a later write the
        // update lock, and writes the exclusive lock.
        SharedLock = Shared, None = Shared, Read = Shared, Share = Shared, TakeNoLocks = Shared,
        UpdateLock = Update, TakeReadWriteLocks = Update, PreventRemoval = Update, SelfRead = Update, Unchanged = Update,
        ExclusiveLock = Exclusive, Write = Exclusive, SelfWrite = Exclusive, X = Exclusive
    }
}
