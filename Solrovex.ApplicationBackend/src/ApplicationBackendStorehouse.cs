/*
 * Static storehouse helpers for the application's vault, account, letter and presenter work. They
 * read or write sheafs and lighter speckles in named collections such as Accounts, Posts,
 * ProcessingIdentityContainers, ActionRequestsToSend and ActionProgresses. Most public methods
 * that take an IStorehouseProvider open their own transaction, hand it to an overload or helper
 * that takes an IStorehouseTransaction, then commit, or roll back and rethrow, in some places
 * turning a storehouse timeout into a retry message. Fingerprints link the records: vaults and
 * tallies are found by processing UPN fingerprint, accounts pair a local and a remote one, and
 * requests, progresses and letters carry an initiator and a recipient. Deletion cascades from
 * vault to accounts to everything exchanged with each peer, and bulk letter work runs in batches,
 * each in its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Reflection;
using System.Collections;
using Solrovex.Crypto;
using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Symmetric;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;
using Solrovex.CoreDocuments;
using Solrovex.Storehouse;
using Solrovex.PeerDocuments;
using Solrovex.Cloning;
using Solrovex.DatabaseStorehouse;
using Solrovex.Controls;
using Solrovex.XmlSerialization;
using Solrovex.BinarySerialization;
using Solrovex.ActionProcessor;
using Solrovex.ApplicationDocuments;
using Solrovex.StarkDocuments;
using Microsoft.Win32;
using TimeoutException = Solrovex.Kernel.TimeoutException;

namespace Solrovex.ApplicationBackend
{
   public static partial class ApplicationBackendStorehouse
   {
      /// <summary>
      /// A SQL Server connection string for the master database on the local server with Windows
      /// integrated authentication. Enlist=False keeps connections opened with it out of any
      /// ambient System.Transactions transaction, so they are not promoted or committed with one.
      /// </summary>
      public const string AdminConnectionStringDef = "Server=(local); database=master; Integrated security=SSPI; Enlist=False;";

      /// <summary>
      /// This is the batch size used by UpdatePostsFlag for each transaction.
      /// </summary>
      public const int UpdatePostsFlagBatchSize = 50;

      /// <summary>
      /// This is the batch size used by DeleteLetters and DeleteTransientLetters for each
      /// transaction.
      /// </summary>
      public const int DeleteLettersBatchSize = 20;

      /// <summary>
      /// Page size for each batch that GetLettersAsText asks CollectLetterSpeckles for. Unlike the
      /// update and delete loops, these batches move the paging offset forward, because reading
      /// letters does not take them out of the flag filter.
      /// </summary>
      public const int GetLettersAsTextFlagBatchSize = 100;

      /// <summary>
      /// This many files are imported per transaction. A failure rolls back only the current batch.
      /// </summary>
      public const int ImportLettersBatchSize = 20;

      /// <summary>
      /// The placeholders are: {0} number, {1} time, {2} initiator, {3} recipient, {4} account
      /// alias, {5} message.
      /// </summary>
      public const string GetLettersAsTextTemplate = "#{0}, {1}: {2} -> {3} ({4})\n{5}\n\n";

      /// <summary>
      /// Two placeholders joined by a hyphen. ExportLetter puts the local export time first and a
      /// text form of the letter locator second, and passes the result to the save dialog as the
      /// suggested name.
      /// </summary>
      public const string ExportedLetterFileNameTemplate = "{0}-{1}";

      /// <summary>
      /// This reports whether any account still points at the remote fingerprint. Shared remote
      /// data is kept while one does.
      /// </summary>
      private static bool AccountExistsForRemotePeer(IStorehouseTransaction transaction, Locator remoteUpnFingerprint)
      {
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
         ValidationUtils.ObjectHasContent(remoteUpnFingerprint, nameof(remoteUpnFingerprint));

         // Only the remote fingerprint is filtered, so an account under any local vault counts.
         // DeleteAccountSheafs calls this after deleting its own account sheaf in the same
         // transaction, so that account no longer counts and only other accounts can keep the
         // shared remote data alive.
         SpeckleFilter remoteFingerprintFilter = new SpeckleFilter("Account.RemoteUpnFingerprint#5", remoteUpnFingerprint);
         // The returned speckle is only compared with null, and no lock is taken, so no field of
         // the match is read. The type list covers Account and every type derived from it.
         return transaction.CollectFirstSpeckle(PortableTypes.FindAllDerived(typeof(Account)), new SpeckleFilters(remoteFingerprintFilter), "Accounts", SheafLocks.None, null, null) != null;
      }

      /// <summary>
      /// The vault's accounts are deleted first, each one through DeleteAccountSheafs, and then the
      /// vault's own requests, progresses, posts and photo. The UPN reservation goes last.
      /// </summary>
      private static void DeleteVaultSheafs(IStorehouseTransaction transaction, Locator vaultLocator, IActionServiceManager serviceManager, IActionClientManager clientManager, LongOperationProgress lop)
      {
         // The progress object is optional, but the transaction, locator and both managers are
         // checked, since every account deletion below stops running requests through both
         // managers.
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
         ValidationUtils.ObjectHasContent(vaultLocator, nameof(vaultLocator));
         ValidationUtils.ObjectHasContent(serviceManager, nameof(serviceManager));
         ValidationUtils.ObjectHasContent(clientManager, nameof(clientManager));

         // Every progress call in this method passes 0.0. DeleteVault reports 0.0 before calling
         // this and 1.0 after it returns, so the reported fraction only moves once the whole
         // cascade has run.
         if (lop != null)lop.Progress(0.0, null);

         // A write lock on the vault keeps other work away while its dependent sheafs are removed.
         // A vault that is already gone makes the call a no-op.
         Speckle vaultSpeckle = transaction.LoadSpeckle(vaultLocator, "ProcessingIdentityContainers", SheafLocks.SelfWrite, null, Sheaf.CollectSpeckleFilterIdentifiers(typeof(Vault)));
         if (vaultSpeckle == null)
         {
            return;
         }
         // The vault's processing UPN fingerprint is the key that ties it to its accounts,
         // requests, progresses, posts, photo and reservation in every filter below.
         Locator vaultUpnFingerprint = vaultSpeckle.GetLoadedSpeckleFilter<Locator>("Sheaf.ProcessingIdentityUpnFingerprint#3");

         // Account sheafs
         SpeckleFilter localFingerprintFilter = new SpeckleFilter("Account.LocalUpnFingerprint#4", vaultUpnFingerprint);
         // Accounts are matched by their local fingerprint, so this finds every account that
         // belongs to this vault. All of them are deleted in the caller's transaction, so one
         // failure lets DeleteVault roll back the entire vault deletion, including accounts
         // already processed.
         foreach (Locator accountLocator in (Locators)transaction.CollectKeys(PortableTypes.FindAllDerived(typeof(Account)), new SpeckleFilters(localFingerprintFilter), "Accounts", null, null, null))
         {
            // DeleteAccountSheafs throws a ValidationException when the account's remote peer is
            // itself a local vault, and that exception aborts the vault deletion as well.
            DeleteAccountSheafs(transaction, accountLocator, serviceManager, clientManager, lop);
         }

         if (lop != null)lop.Progress(0.0f, null);

         // Action request sheafs
         SpeckleFilter initiatorFingerprintFilter = new SpeckleFilter("ActionRequest.InitiatorUpnFingerprint#4", vaultUpnFingerprint);
         // These are the vault's outgoing requests, matched only by initiator. Requests between
         // this vault and each remote peer were already handled per account above.
         transaction.DeleteSheafs(PortableTypes.FindAllDerived(typeof(ActionRequest)), new SpeckleFilters(initiatorFingerprintFilter), "ActionRequestsToSend");

         if (lop != null)lop.Progress(0.0, null);

         // Action progress sheafs
         SpeckleFilter initiatorFingerprintFilter2 = new SpeckleFilter("ActionProgress.InitiatorUpnFingerprint#4", vaultUpnFingerprint);
         // Progresses are matched here by initiator only, whatever their recipient.
         transaction.DeleteSheafs(PortableTypes.FindAllDerived(typeof(ActionProgress)), new SpeckleFilters(initiatorFingerprintFilter2), "ActionProgresses");

         if (lop != null)lop.Progress(0.0, null);

         // Post sheafs
         SpeckleFilter creatorFingerprintFilter = new SpeckleFilter("Post.InitiatorUpnFingerprint#4", vaultUpnFingerprint);
         // The filter variable is named for a creator, but it matches
         // Post.InitiatorUpnFingerprint, so posts of every type that this vault initiated are
         // removed, letters included.
         transaction.DeleteSheafs(PortableTypes.FindAllDerived(typeof(Post)), new SpeckleFilters(creatorFingerprintFilter), "Posts");

         if (lop != null)lop.Progress(0.0, null);

         // Photo sheafs
         SpeckleFilter localFingerprintFilter2 = new SpeckleFilter("Photo.CreatorUpnFingerprint#4", vaultUpnFingerprint);
         // Only the first matching photo is targeted. This fits LoadPhoto and LoadAccountContext,
         // which also read just the first photo for a creator fingerprint.
         transaction.DeleteFirstSheaf(PortableTypes.FindAllDerived(typeof(Photo)), new SpeckleFilters(localFingerprintFilter2), "Photos");

         // Vault sheaf
         transaction.DeleteSheaf(vaultLocator, "ProcessingIdentityContainers");

         // Upn reservation sheaf for the vault
         transaction.DeleteSheaf(vaultUpnFingerprint, "UpnFingerprintReservations");

         if (lop != null)lop.Progress(0.0, null);
      }

      /// <summary>
      /// Everything exchanged between the local and remote fingerprints is deleted, in both
      /// directions. The remote peer's tally, presenter, photo, ephemerid and reservation are
      /// deleted only when no other account still refers to them.
      /// </summary>
      private static void DeleteAccountSheafs(IStorehouseTransaction transaction, Locator accountLocator, IActionServiceManager serviceManager, IActionClientManager clientManager, LongOperationProgress lop)
      {
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
         ValidationUtils.ObjectHasContent(accountLocator, nameof(accountLocator));
         ValidationUtils.ObjectHasContent(serviceManager, nameof(serviceManager));
         ValidationUtils.ObjectHasContent(clientManager, nameof(clientManager));

         if (lop != null)lop.Progress(0.0, null);

         // The account row is write-locked and only its filter fields are loaded. A missing
         // account makes the whole cascade return without deleting anything, which is also what
         // happens when DeleteVault meets an account that has already gone.
         Speckle accountSpeckle = transaction.LoadSpeckle(accountLocator, "Accounts", SheafLocks.SelfWrite, null, Sheaf.CollectSpeckleFilterIdentifiers(typeof(Account)));
         if (accountSpeckle == null)
         {
            return;
         }
         // These two fingerprints drive every filter below. Each kind of exchange appears twice
         // where it can flow both ways: once from local to remote and once from remote to local,
         // because one filter pair matches only one direction.
         Locator localUpnFingerprint = accountSpeckle.GetLoadedSpeckleFilter<Locator>("Account.LocalUpnFingerprint#4");
         Locator remoteUpnFingerprint = accountSpeckle.GetLoadedSpeckleFilter<Locator>("Account.RemoteUpnFingerprint#5");

         SpeckleFilter remoteFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", remoteUpnFingerprint);
         // An account whose remote fingerprint is also a local vault is the local peer talking to
         // itself. Deleting it would remove the vault's own data, so it is refused.
         if (transaction.CollectFirstSpeckle(PortableTypes.FindAllDerived(typeof(Vault)), new SpeckleFilters(remoteFilter), "ProcessingIdentityContainers", SheafLocks.None, null, new SpeckleFilterIdentifiers("Vault.EntityName#4")) != null)
         {
            throw new ValidationException("Can't delete the account because there is a vault with the same UPN fingerprint, which means that the account's remote peer is actually the local peer.",
               null, null,
               new ExceptionDetail("Account locator", accountLocator));
         }

         // Action request sheafs
         SpeckleFilter initiatorFingerprintFilter = new SpeckleFilter("ActionRequest.InitiatorUpnFingerprint#4", remoteUpnFingerprint);
         SpeckleFilter recipientFingerprintFilter = new SpeckleFilter("ActionRequest.RecipientUpnFingerprint#5", localUpnFingerprint);
         // Requests that the local service received from the remote peer: initiator remote,
         // recipient local. They live in their own collection, separate from the requests waiting
         // to be sent.
         transaction.DeleteSheafs(PortableTypes.FindAllDerived(typeof(ActionRequest)), new SpeckleFilters(initiatorFingerprintFilter, recipientFingerprintFilter), "ServiceReceivedActionRequests");

         if (lop != null)lop.Progress(0.0, null);

         // Action response sheafs
         SpeckleFilter initiatorFingerprintFilter2 = new SpeckleFilter("ActionResponse.InitiatorUpnFingerprint#4", localUpnFingerprint);
         SpeckleFilter recipientFingerprintFilter2 = new SpeckleFilter("ActionResponse.RecipientUpnFingerprint#5", remoteUpnFingerprint);
         // Responses that the local service sent back to the remote peer, the reverse pairing of
         // the received requests above.
         transaction.DeleteSheafs(PortableTypes.FindAllDerived(typeof(ActionResponse)), new SpeckleFilters(initiatorFingerprintFilter2, recipientFingerprintFilter2), "ServiceSentActionResponses");

         if (lop != null)lop.Progress(0.0, null);

         // Action request sheafs & client manager
         SpeckleFilter initiatorFingerprintFilter3 = new SpeckleFilter("ActionRequest.InitiatorUpnFingerprint#4", localUpnFingerprint);
         SpeckleFilter recipientFingerprintFilter3 = new SpeckleFilter("ActionRequest.RecipientUpnFingerprint#5", remoteUpnFingerprint);
         // Outgoing requests from local to remote. Their keys are collected first, because
         // StopRequests works on locators and the rows no longer exist once the deletion below has
         // run.
         Locators actionRequestLocators = transaction.CollectKeys(PortableTypes.FindAllDerived(typeof(ActionRequest)), new SpeckleFilters(initiatorFingerprintFilter3, recipientFingerprintFilter3), "ActionRequestsToSend", null, null, null) as Locators;
         // Running requests are stopped before their sheafs are deleted, so the managers don't
         // keep working on removed requests.
         serviceManager.StopRequests(actionRequestLocators);
         clientManager.StopRequests(actionRequestLocators);
         // The same two filters are reused, so the set deleted here is the set whose locators were
         // just passed to both managers.
         transaction.DeleteSheafs(PortableTypes.FindAllDerived(typeof(ActionRequest)), new SpeckleFilters(initiatorFingerprintFilter3, recipientFingerprintFilter3), "ActionRequestsToSend");

         if (lop != null)lop.Progress(0.0, null);

         // Action progress sheafs
         SpeckleFilter initiatorFingerprintFilter4 = new SpeckleFilter("ActionProgress.InitiatorUpnFingerprint#4", localUpnFingerprint);
         SpeckleFilter recipientFingerprintFilter4 = new SpeckleFilter("ActionProgress.RecipientUpnFingerprint#5", remoteUpnFingerprint);
         // Progresses where the local vault initiated and the remote peer received. The reverse
         // direction follows in the next step.
         transaction.DeleteSheafs(PortableTypes.FindAllDerived(typeof(ActionProgress)), new SpeckleFilters(initiatorFingerprintFilter4, recipientFingerprintFilter4), "ActionProgresses");
         if (lop != null)lop.Progress(0.0, null);

         // Action progress sheafs
         SpeckleFilter initiatorFingerprintFilter5 = new SpeckleFilter("ActionProgress.InitiatorUpnFingerprint#4", remoteUpnFingerprint);
         SpeckleFilter recipientFingerprintFilter5 = new SpeckleFilter("ActionProgress.RecipientUpnFingerprint#5", localUpnFingerprint);
         // Progresses started by the remote peer toward the local vault. Without this second pass
         // they would remain after the account is gone.
         transaction.DeleteSheafs(PortableTypes.FindAllDerived(typeof(ActionProgress)), new SpeckleFilters(initiatorFingerprintFilter5, recipientFingerprintFilter5), "ActionProgresses");
         if (lop != null)lop.Progress(0.0, null);

         // Interaction session sheafs
         SpeckleFilter initiatorFingerprintFilter6 = new SpeckleFilter("InteractionSession.InitiatorUpnFingerprint#4", localUpnFingerprint);
         SpeckleFilter recipientFingerprintFilter6 = new SpeckleFilter("InteractionSession.RecipientUpnFingerprint#5", remoteUpnFingerprint);
         // Interaction sessions opened by the local side. A single filter pair can match only one
         // direction, hence the second pass.
         transaction.DeleteSheafs(PortableTypes.FindAllDerived(typeof(InteractionSession)), new SpeckleFilters(initiatorFingerprintFilter6, recipientFingerprintFilter6), "InteractionSessions");
         if (lop != null)lop.Progress(0.0, null);

         // Interaction session sheafs
         SpeckleFilter initiatorFingerprintFilter7 = new SpeckleFilter("InteractionSession.InitiatorUpnFingerprint#4", remoteUpnFingerprint);
         SpeckleFilter recipientFingerprintFilter7 = new SpeckleFilter("InteractionSession.RecipientUpnFingerprint#5", localUpnFingerprint);
         // Sessions opened by the remote peer toward the local vault.
         transaction.DeleteSheafs(PortableTypes.FindAllDerived(typeof(InteractionSession)), new SpeckleFilters(initiatorFingerprintFilter7, recipientFingerprintFilter7), "InteractionSessions");
         if (lop != null)lop.Progress(0.0, null);

         // Letter sheafs
         SpeckleFilter initiatorFingerprintFilter8 = new SpeckleFilter("Post.InitiatorUpnFingerprint#4", localUpnFingerprint);
         SpeckleFilter recipientFingerprintFilter8 = new SpeckleFilter("Letter.RecipientUpnFingerprint#10", remoteUpnFingerprint);
         // A letter's initiator lives in the Post base field and its recipient in a Letter field,
         // so the two filters mix identifiers from both levels. This pass removes letters the
         // local vault sent to the remote peer.
         transaction.DeleteSheafs(PortableTypes.FindAllDerived(typeof(Letter)), new SpeckleFilters(initiatorFingerprintFilter8, recipientFingerprintFilter8), "Posts");
         if (lop != null)lop.Progress(0.0, null);

         // Letter sheafs
         initiatorFingerprintFilter8 = new SpeckleFilter("Post.InitiatorUpnFingerprint#4", remoteUpnFingerprint);
         recipientFingerprintFilter8 = new SpeckleFilter("Letter.RecipientUpnFingerprint#10", localUpnFingerprint);
         // The filter variables are reassigned with swapped fingerprints to remove letters the
         // remote peer sent to the local vault. These letters are deleted directly, not through
         // DeleteLetterSheafs.
         transaction.DeleteSheafs(PortableTypes.FindAllDerived(typeof(Letter)), new SpeckleFilters(initiatorFingerprintFilter8, recipientFingerprintFilter8), "Posts");
         if (lop != null)lop.Progress(0.0, null);

         // Account sheaf
         transaction.DeleteSheaf(accountLocator, "Accounts");

         // Another local vault can have an account with the same remote peer. In that case the
         // peer's shared sheafs must stay.
         if (AccountExistsForRemotePeer(transaction, remoteUpnFingerprint))
         {
            // The account's remote peer UPN fingerprint can still be re-used.
            if (lop != null)lop.Progress(0.0, null);
            return;
         }

         // Ephemerid sheaf
         SpeckleFilter remoteFilter2 = new SpeckleFilter("Ephemerid.RemoteUpnFingerprint#4", remoteUpnFingerprint);
         // From here on the remote peer's shared records are removed, each by a first-match delete
         // on the remote fingerprint. This point is reached only when no other account anywhere
         // still names this remote peer.
         transaction.DeleteFirstSheaf(PortableTypes.FindAllDerived(typeof(Ephemerid)), new SpeckleFilters(remoteFilter2), "Ephemerids");

         // Tally sheaf
         SpeckleFilter remoteFilter3 = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", remoteUpnFingerprint);
         // Tallies and presenters share the ProcessingIdentityContainers collection and the same
         // fingerprint field; only the type list tells them apart.
         transaction.DeleteFirstSheaf(PortableTypes.FindAllDerived(typeof(Tally)), new SpeckleFilters(remoteFilter3), "ProcessingIdentityContainers");

         // Photo sheaf
         SpeckleFilter remoteFilter4 = new SpeckleFilter("Photo.CreatorUpnFingerprint#4", remoteUpnFingerprint);
         transaction.DeleteFirstSheaf(PortableTypes.FindAllDerived(typeof(Photo)), new SpeckleFilters(remoteFilter4), "Photos");

         // Presenter sheaf
         SpeckleFilter remoteFilter5 = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", remoteUpnFingerprint);
         // The same filter as the tally step; the Presenter type list picks the presenter instead
         // of the tally.
         transaction.DeleteFirstSheaf(PortableTypes.FindAllDerived(typeof(Presenter)), new SpeckleFilters(remoteFilter5), "ProcessingIdentityContainers");

         // Upn reservation sheaf for the remote peer
         transaction.DeleteSheaf(remoteUpnFingerprint, "UpnFingerprintReservations");

         if (lop != null)lop.Progress(0.0, null);
      }

      /// <summary>
      /// Both managers may be null here, and then no running request is stopped. The download
      /// request keyed to the letter and the send request carrying it are stopped before they are
      /// deleted.
      /// </summary>
      private static void DeleteLetterSheafs(IStorehouseTransaction transaction, Locator letterLocator, IActionServiceManager serviceManager, IActionClientManager clientManager)
      {
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
         ValidationUtils.ObjectHasContent(letterLocator, nameof(letterLocator));

         // The download request refers to the letter through its access-granter field, so it is
         // found by the letter locator rather than by peer fingerprints.
         SpeckleFilter attachedFilesLocatorFilter = new SpeckleFilter("DownloadFilesActionRequest.AccessGranterLocator#9", letterLocator);
         // It is read with a write lock because it is deleted a few lines below in the same
         // transaction. Only the first match is considered, so one download request per letter is
         // assumed.
         Speckle actionRequestSpeckle = transaction.CollectFirstSpeckle(PortableTypes.FindAllDerived(typeof(DownloadFilesActionRequest)), new SpeckleFilters(attachedFilesLocatorFilter), "ActionRequestsToSend", SheafLocks.SelfWrite, null, null);
         if (actionRequestSpeckle != null)
         {
            // StopRequests takes a Locators set, so the single key is wrapped. A null manager is
            // simply skipped, which lets the batch deleters call this without validating their
            // managers.
            if (serviceManager != null)serviceManager.StopRequests(new Locators(actionRequestSpeckle.StorehouseKey));
            if (clientManager != null)clientManager.StopRequests(new Locators(actionRequestSpeckle.StorehouseKey));
            transaction.DeleteSheaf(actionRequestSpeckle.StorehouseKey, "ActionRequestsToSend");
         }

         // Service progress sheaf
         SpeckleFilter attachedFilesLocatorFilter2 = new SpeckleFilter("ActionProgress.ReferredSheafLocator#6", letterLocator);
         // Both download progress types point at the letter through ReferredSheafLocator, the
         // service side and the client side. The first of each is removed.
         transaction.DeleteFirstSheaf(PortableTypes.FindAllDerived(typeof(DownloadFilesActionServiceProgress)), new SpeckleFilters(attachedFilesLocatorFilter2), "ActionProgresses");
         transaction.DeleteFirstSheaf(PortableTypes.FindAllDerived(typeof(DownloadFilesActionClientProgress)), new SpeckleFilters(attachedFilesLocatorFilter2), "ActionProgresses");

         SpeckleFilter sentLetterFilter = new SpeckleFilter("ActionRequest.TransportedSheafLocator#7", letterLocator);
         // The send request is found by the letter it transports and is read without a lock. Only
         // its key is used here, to stop it; the deletion below is a separate filtered call.
         Speckle actionRequestSpeckle2 = transaction.CollectFirstSpeckle(PortableTypes.FindAllDerived(typeof(SendLetterActionRequest)), new SpeckleFilters(sentLetterFilter), "ActionRequestsToSend", SheafLocks.None, null, null);
         if (actionRequestSpeckle2 != null)
         {
            if (serviceManager != null)serviceManager.StopRequests(new Locators(actionRequestSpeckle2.StorehouseKey));
            if (clientManager != null)clientManager.StopRequests(new Locators(actionRequestSpeckle2.StorehouseKey));
         }
         // This delete runs even when no send request was found above.
         transaction.DeleteFirstSheaf(PortableTypes.FindAllDerived(typeof(SendLetterActionRequest)), new SpeckleFilters(sentLetterFilter), "ActionRequestsToSend");

         // Service progress sheaf
         transaction.DeleteFirstSheaf(PortableTypes.FindAllDerived(typeof(ActionProgress)), new SpeckleFilters(attachedFilesLocatorFilter2), "ActionProgresses");

         // The letter itself goes last, after every request and progress that refers to it has
         // been removed.
         transaction.DeleteSheaf(letterLocator, "Posts");
      }

      /// <summary>
      /// Names are read with the filter identifiers the caller gives, because initiator and
      /// recipient can each come from a tally or a vault.
      /// </summary>
      private static void SetLetterSpeckleInformation(LetterSpeckle letterSpeckle, string initiatorEntityNameFilterIdentifier, string recipientEntityNameFilterIdentifier,
         Speckle initiatorSpeckle, Speckle recipientSpeckle, EmoticonManager emoticonManager)
      {
         ValidationUtils.TextHasContent(initiatorEntityNameFilterIdentifier, nameof(initiatorEntityNameFilterIdentifier));
         ValidationUtils.TextHasContent(recipientEntityNameFilterIdentifier, nameof(recipientEntityNameFilterIdentifier));
         ValidationUtils.ObjectHasContent(initiatorSpeckle, nameof(initiatorSpeckle));
         ValidationUtils.ObjectHasContent(recipientSpeckle, nameof(recipientSpeckle));

         // The entity-name field differs between tallies and vaults, so the caller names it. The
         // speckles come from loads that include these fields: the tally and vault identifier
         // lists in CollectLetterSpeckles, or the full Tally and Vault field lists in
         // LoadLetterSpeckle.
         letterSpeckle.InitiatorEntityName = initiatorSpeckle.GetLoadedSpeckleFilter<string>(initiatorEntityNameFilterIdentifier);
         letterSpeckle.RecipientEntityName = recipientSpeckle.GetLoadedSpeckleFilter<string>(recipientEntityNameFilterIdentifier);
         if (emoticonManager != null)
         {
            // The summary is scanned for emoticon descriptors, limited by the value 7. Without a
            // manager the descriptors are cleared.
            letterSpeckle.EmoticonDescriptors = emoticonManager.GetEmoticonDescriptors(letterSpeckle.MessageSummary, 7);
         }
         else
         {
            letterSpeckle.EmoticonDescriptors = null;
         }
      }

      /// <summary>
      /// This returns false when any vault on the same port uses a different communication frame
      /// algorithm. Algorithms are compared by registered name, not by instance. Without vaults the
      /// answer is true.
      /// </summary>
      public static bool SameUpnAlgorithmsPerPort(IStorehouseTransaction transaction, UInt16 processingPort, ICommunicationFrameAlg communicationFrameAlg)
      {
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
         ValidationUtils.ObjectHasContent(communicationFrameAlg, nameof(communicationFrameAlg));

         IDeserializer dummySerializer;
         // Full vault sheafs are loaded, not speckles, because the comparison needs the UPN
         // algorithm objects inside each vault's processing identity. An empty or null result
         // means no vault can conflict.
         Sheafs sheafs = transaction.CollectSheafs(PortableTypes.FindAllDerived(typeof(Vault)), null, "ProcessingIdentityContainers", null, SheafLocks.None, null, out dummySerializer) as Sheafs; 
         if (ListUtils.NoContent(sheafs))
         {
            return true;
         }

         foreach (ISheaf vaultSheaf in sheafs)
         {
            // The cast relies on the query's type list, which holds only Vault and its derived
            // types.
            Upn upn = ((Vault)vaultSheaf).ProcessingIdentity.Upn;
            ICommunicationFrameAlg curCommunicationFrameAlg = upn.UpnAlg.CommunicationFrameAlg;
            // Vaults on other ports are ignored, so different ports may use different frame
            // algorithms. For example, a vault on port 8000 with algorithm A and one on 8001 with
            // algorithm B give true when checking algorithm B for port 8001, and false for
            // algorithm B on port 8000.
            if (upn.Port != processingPort)
            {
               continue;
            }

            string curAlgName = RegistrableAlgorithmUtils.GetAlgorithmName(upn.UpnAlg.CommunicationFrameAlg);
            string algName = RegistrableAlgorithmUtils.GetAlgorithmName(communicationFrameAlg);
            if (!TextUtils.Equals(curAlgName, algName))
            {
               // The first mismatching vault on the port ends the search.
               return false;
            }
         }

         return true;
      }

      /// <summary>
      /// Reads presenters embedded as resources in the assembly under the given prefix and adds to
      /// sheafs those created by one of the requested fingerprints that have not expired. A
      /// resource that does not load as a Presenter is skipped instead of failing the whole
      /// collection.
      /// </summary>
      public static void CollectRootPresenters(Assembly assembly, string rootPresentersResourcePrefix, Locators onlyRemoteUpnFingerprints, Sheafs sheafs)
      {
         ValidationUtils.TextHasContent(rootPresentersResourcePrefix, nameof(rootPresentersResourcePrefix));
         ValidationUtils.ObjectHasContent(onlyRemoteUpnFingerprints, "onlyUpnFingerprints");
         ValidationUtils.ObjectHasContent(sheafs, nameof(sheafs));

         IEnumerable<string> rootPresenterResourceNames = ResourceUtils.GetEmbeddedNames(assembly, rootPresentersResourcePrefix);
         foreach (string rootPresenterResourceName in rootPresenterResourceNames)
         {
            IDeserializer dummySerializer;
            // Each matching resource is deserialized from its embedded bytes. The deserializer
            // that was used is not needed and is discarded.
            Presenter presenter = SerializationUtils.LoadFromBuffer(ResourceUtils.GetEmbeddedBinary(assembly, rootPresenterResourceName), typeof(Presenter), out dummySerializer) as Presenter;
            if (presenter == null)
            {
               continue;
            }
            // Locators is queried by key here, so membership is a lookup by creator fingerprint.
            if (!onlyRemoteUpnFingerprints.ContainsKey(presenter.CreatorUpnFingerprint))
            {
               continue;
            }
            // Expired root presenters are skipped, and so are presenters whose creator is not
            // among the requested fingerprints.
            if (KernelUtils.HasExpired(presenter, 0, false))
            {
               continue;
            }
            // The second argument is set to true only here, for root presenters.
            sheafs.Add(presenter, true);
         }
      }

      /// <summary>
      /// For each fingerprint, adds the stored identity sheaf that carries it: holders of public
      /// identities when includePublicIdentities is true, otherwise holders of private identities.
      /// A fingerprint with no match, or whose match or tally fails the checks below, adds nothing,
      /// so sheafs can end up shorter than the input.
      /// </summary>
      public static void CollectSheafsWithIdentities(IStorehouseTransaction transaction, Locators identityUpnFingerprints, bool includePublicIdentities, Sheafs sheafs)
      {
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
         ValidationUtils.ObjectHasContent(identityUpnFingerprints, "upnFingerprints");
         ValidationUtils.ObjectHasContent(sheafs, nameof(sheafs));

         foreach (Locator identityUpnFingerprint in identityUpnFingerprints)
         {
            IDeserializer dummySerializer;
            SpeckleFilter vaultFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", identityUpnFingerprint);
            // The type depends only on the flag. Private identity holders are what
            // LoadAsymmEncryptedDocument needs for decryption, and public ones are what
            // GetPotentialSigningIdentities needs for signature checks.
            Type identitySheafType = includePublicIdentities ? typeof(ILocallyNamedPublicProcessingIdentitySheaf) : typeof(ILocallyNamedPrivateProcessingIdentitySheaf);
            // Only the first match per fingerprint is used, and nothing is locked.
            ISheaf identitySheaf = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(identitySheafType), new SpeckleFilters(vaultFilter), "ProcessingIdentityContainers", SheafLocks.None,
               out dummySerializer);
            // With false, HasExpired reports expiry instead of throwing, so an expired identity
            // just skips this fingerprint.
            if (identitySheaf == null || KernelUtils.HasExpired(identitySheaf, 0, false))
            {
               continue;
            }

            // A public or private vault-like sheaf is replaced by the tally for the same
            // fingerprint when one exists. A tally that is not yet accepted, or has expired, drops
            // the identity entirely, instead of falling back to the original sheaf.
            if (!(identitySheaf is Tally))
            {
               Tally tallySheaf = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Tally)), new SpeckleFilters(vaultFilter), "ProcessingIdentityContainers", SheafLocks.None,
                  out dummySerializer) as Tally;
               if (tallySheaf != null)
               {
                  // TallyApprovals is compared by order, so every approval that ranks below
                  // Accepted counts as not accepted.
                  if (tallySheaf.Approval < TallyApprovals.Accepted || KernelUtils.HasExpired(tallySheaf, 0, false))
                  {
                     continue;
                  }
                  identitySheaf = tallySheaf;
               }
            }

            sheafs.Add(identitySheaf);
         }
      }

      /// <summary>
      /// Runs the transaction overload inside its own read transaction. The caller's sheafs
      /// collection is filled before Commit, so it already holds the added sheafs even if the
      /// commit then fails and the exception is rethrown.
      /// </summary>
      public static void CollectSheafsWithIdentities(IStorehouseProvider storehouseProvider, Locators identityUpnFingerprints, bool includePublicIdentities, Sheafs sheafs)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            CollectSheafsWithIdentities(transaction, identityUpnFingerprints, includePublicIdentities, sheafs);
            transaction.Commit();
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Null is returned when either input is empty. Otherwise the result is the quoted names
      /// joined by ", ", for example "A", "B". Every found sheaf must implement INamedEntity, or
      /// the cast throws.
      /// </summary>
      public static string GetEntityNames(Sheafs sheafs, Locators sheafLocators)
      {
         if (ListUtils.NoContent(sheafs) || ListUtils.NoContent(sheafLocators))
         {
            return null;
         }

         StringBuilder entityNames = new StringBuilder();
         foreach (Locator sheafLocator in sheafLocators)
         {
            // A null from the indexer is skipped without adding anything, so locators missing from
            // sheafs leave no gap in the output.
            ISheaf sheaf = sheafs[sheafLocator];
            if (sheaf != null)
            {
               INamedEntity namedEntity = (INamedEntity)sheaf;
               // The builder's length, not the loop position, decides whether a separator comes
               // first, so skipped locators never cause a leading comma. For example, locators A,
               // X, B with X missing give "A", "B".
               if (entityNames.Length <= 0)
               {
                  entityNames.AppendFormat("\"{0}\"", namedEntity.EntityName);
               }
               else
               {
                  entityNames.AppendFormat(", \"{0}\"", namedEntity.EntityName);
               }
            }
         }

         // If no locator matched a sheaf, this returns an empty string, not null. Null comes only
         // from the empty-input check above.
         return entityNames.ToString();
      }

      /// <summary>
      /// Each name is written with lineTemplate, where {0} is the entity name and {1} is the local
      /// time as "yyyy-MM-dd HH:mm:ss". Locators not found in sheafs are skipped.
      /// </summary>
      public static string GetEntityNamesAndTimes(Sheafs sheafs, LocatorTimes sheafLocatorTimes, string lineTemplate, string lineSeparator)
      {
         if (ListUtils.NoContent(sheafs) || ListUtils.NoContent(sheafLocatorTimes))
         {
            return null;
         }

         // The count of the whole input list decides where separators go, not the count of sheafs
         // actually found.
         int sheafLocatorTimesCount = sheafLocatorTimes.Count;
         int curCounter = 1;
         StringBuilder entityNamesAndTimes = new StringBuilder();
         foreach (LocatorTime sheafLocatorTime in sheafLocatorTimes)
         {
            ISheaf sheaf = sheafs[sheafLocatorTime.Locator];
            if (sheaf != null)
            {
               INamedEntity namedEntity = (INamedEntity)sheaf;
               // Times are converted to the machine's local time zone. The quoted literals keep
               // "-" and ":" fixed whatever separators the current culture uses.
               string dateTime = sheafLocatorTime.Time.ToLocalTime().ToString("yyyy'-'MM'-'dd HH':'mm':'ss");
               // lineTemplate may use {0} and {1}. A higher placeholder index makes AppendFormat
               // throw a FormatException.
               entityNamesAndTimes.AppendFormat(lineTemplate, namedEntity.EntityName, dateTime);
               // The separator is based on the position in the full list, so a missing sheaf at
               // the end can leave a trailing separator.
               if (curCounter < sheafLocatorTimesCount)
               {
                  entityNamesAndTimes.Append(lineSeparator);
               }
            }
            // The counter advances for skipped entries too, so it stays equal to the position in
            // the input list. With three entries, the separator is appended after positions 1 and
            // 2 only.
            curCounter = checked(curCounter + 1);
         }

         return entityNamesAndTimes.ToString();
      }

      /// <summary>
      /// Signers can come from stored sheafs, from one verifier sheaf, or from embedded root
      /// presenters. Stored sheafs and a verifier sheaf are mutually exclusive, and when neither
      /// stored sheafs nor root presenters are used, the verifier sheaf is required.
      /// </summary>
      public static bool GetPotentialSigningIdentities(IStorehouseProvider storehouseProvider, AttestingDocument attestingDocument, bool includeRootPresenters, Assembly assembly, string rootPresentersResourcePrefix,
         bool includeSheafs, ILocallyNamedPublicProcessingIdentitySheaf signatureVerifierSheaf,
         out Sheafs signingSheafs, out Dictionary<Locator, IIdentityPublisher> identityPublishers, out Dictionary<Locator, PublicIdentity> identities)
      {
         // The provider is needed only when stored sheafs are searched.
         if (includeSheafs)
         {
            ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         }
         ValidationUtils.ObjectHasContent(attestingDocument, nameof(attestingDocument));
         if (includeRootPresenters)
         {
            ValidationUtils.TextHasContent(rootPresentersResourcePrefix, nameof(rootPresentersResourcePrefix));
         }
         if (!includeRootPresenters && !includeSheafs)
         {
            ValidationUtils.ObjectHasContent(signatureVerifierSheaf, nameof(signatureVerifierSheaf));
         }
         if (includeSheafs && signatureVerifierSheaf != null)
         {
            throw new ValidationException("If the sheafs are used to get the signing entity names, the individual sheaf must be missing.");
         }

         // The document's own list of signing fingerprints drives every source below: the stored
         // search, the verifier sheaf check and the root presenter filter.
         Locators upnFingerprints = attestingDocument.CollectSigningUpnFingerprints();

         signingSheafs = new Sheafs();
         if (includeSheafs)
         {
            // true asks for holders of public identities, which is all that checking signatures
            // requires.
            CollectSheafsWithIdentities(storehouseProvider, upnFingerprints, true, signingSheafs);
         }
         if (signatureVerifierSheaf != null)
         {
            // An expired verifier sheaf is silently left out. When it is the only source, the
            // method then returns false.
            if (!KernelUtils.HasExpired(signatureVerifierSheaf, 0, false))
            {
               // The verifier sheaf is added only if it holds an identity with one of the signing
               // fingerprints.
               if (signatureVerifierSheaf.HasIdentityWithUpnFingerprint(upnFingerprints))
               {
                  signingSheafs.Add(signatureVerifierSheaf);
               }
            }
         }
         if (includeRootPresenters)
         {
            // assembly is passed on without being checked here; CollectRootPresenters reads the
            // embedded resources from it.
            CollectRootPresenters(assembly, rootPresentersResourcePrefix, upnFingerprints, signingSheafs);
         }

         identityPublishers = new Dictionary<Locator, IIdentityPublisher>();
         identities = new Dictionary<Locator, PublicIdentity>();
         // The collected sheafs are split into identity publishers and plain public identities,
         // both keyed by locator. The flag tells CollectIdentities whether root presenters are
         // part of the set.
         signingSheafs.CollectIdentities(includeRootPresenters, identityPublishers, identities);

         // The result is true when at least one publisher or identity was found to check
         // signatures against.
         return ListUtils.HasContent(identityPublishers) || ListUtils.HasContent(identities);
      }

      /// <summary>
      /// Returns one formatted line per signer whose signature CollectValidSignatures accepts for
      /// macValue, built with lineTemplate and joined by lineSeparator. It throws when no candidate
      /// signer exists at all.
      /// </summary>
      public static string GetSigningEntityNames(IStorehouseProvider storehouseProvider, AttestingDocument attestingDocument, byte[] macValue, bool includeRootPresenters, Assembly assembly, string rootPresentersResourcePrefix,
         bool includeSheafs, ILocallyNamedPublicProcessingIdentitySheaf signatureVerifierSheaf, string lineTemplate, string lineSeparator)
      {
         ValidationUtils.ArrayHasContent(macValue, nameof(macValue));

         Sheafs signingSheafs;
         Dictionary<Locator, IIdentityPublisher> identityPublishers;
         Dictionary<Locator, PublicIdentity> identities;
         if (!GetPotentialSigningIdentities(storehouseProvider, attestingDocument, includeRootPresenters, assembly, rootPresentersResourcePrefix,
            includeSheafs, signatureVerifierSheaf, out signingSheafs,
            out identityPublishers, out identities))
         {
            // Having no candidates at all is an error. Candidates whose signatures all fail leave
            // the owner list empty, and then GetEntityNamesAndTimes returns null instead of
            // throwing.
            throw new ValidationException("No potential signers of the attesting document were found.", null, null, new ExceptionDetail("Attesting document locator", attestingDocument.InstanceLocator));
         }

         LocatorTimes ownerLocatorTimes = new LocatorTimes();
         // Valid signatures from both publishers and plain identities are merged into one list of
         // owner times before the names are formatted.
         attestingDocument.CollectValidSignatures(identityPublishers, macValue, ownerLocatorTimes);
         attestingDocument.CollectValidSignatures(identities, macValue, ownerLocatorTimes);
         // Each owner is looked up in signingSheafs by its locator, so an owner that is not in
         // that collection does not appear in the text.
         return GetEntityNamesAndTimes(signingSheafs, ownerLocatorTimes, lineTemplate, lineSeparator);
      }

      /// <summary>
      /// Exactly one source of private identities is used. Either the stored vault sheafs are
      /// searched by the envelope's encrypting fingerprints, or a single decryptor sheaf is given.
      /// </summary>
      public static IDocument LoadAsymmEncryptedDocument(IStorehouseTransaction transaction, byte[] documentBuffer, string originalFileName, bool includeSheafs, ILocallyNamedPrivateProcessingIdentitySheaf decryptorSheaf, Type documentType)
      {
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
         ValidationUtils.ListHasContent(documentBuffer, nameof(documentBuffer));
         if (!includeSheafs)
         {
            ValidationUtils.ObjectHasContent(decryptorSheaf, nameof(decryptorSheaf));
         }
         if (includeSheafs && decryptorSheaf != null)
         {
            throw new ValidationException("If the sheafs are used to get the encrypting and signing documents, the individual sheafs must be missing.");
         }
         ValidationUtils.ObjectHasContent(documentType, nameof(documentType));

         IDeserializer dummySerializer;
         // The buffer must deserialize as an AsymmEncryptedEnvelope. Anything else gives null
         // through the cast and is reported with the file name when one was given.
         AsymmEncryptedEnvelope asymmEncryptedEnvelope = SerializationUtils.LoadFromBuffer(documentBuffer, typeof(AsymmEncryptedEnvelope), out dummySerializer) as AsymmEncryptedEnvelope; 
         if (asymmEncryptedEnvelope == null)
         {
            throw new ValidationException("Failed to load the encrypted document.", null, null, TextUtils.HasContent(originalFileName) ? new ExceptionDetail("File name", originalFileName) : null);
         }

         // The envelope lists the fingerprints it was encrypted to, and these select which stored
         // private identities are worth trying.
         Locators encryptingUpnFingerprints = asymmEncryptedEnvelope.CollectEncryptingUpnFingerprints();

         Sheafs sheafs = new Sheafs();
         if (includeSheafs)
         {
            // false selects holders of private identities, the only kind that can decrypt.
            CollectSheafsWithIdentities(transaction, encryptingUpnFingerprints, false, sheafs);
         }
         if (decryptorSheaf != null)
         {
            if (!KernelUtils.HasExpired(decryptorSheaf))
            {
               sheafs.Add(decryptorSheaf);
            }
         }

         Dictionary<Locator, PrivateIdentity> privateIdentities = new Dictionary<Locator, PrivateIdentity>();
         // Private identities are gathered into a dictionary keyed by locator, and its enumeration
         // order decides which one is tried first.
         sheafs.CollectPrivateIdentities(privateIdentities);
         AsymmDecryptionPassword asymmDecryptionPassword;
         IDeserializer deserializer = null;

         // Each private identity is tried in turn. A failure other than an abort is logged and the
         // next identity is tried, so the final exception only means that none of them worked.
         foreach (KeyValuePair<Locator, PrivateIdentity> privateIdentityPair in privateIdentities)
         {
            try
            {
               asymmDecryptionPassword = new AsymmDecryptionPassword(privateIdentityPair.Value);
               // LoadFromEnvelope fills the envelope's EncryptableDocument in place, which the
               // next line reads. The deserializer variable is overwritten on each attempt and is
               // not returned.
               EncryptedEnvelope.LoadFromEnvelope(asymmEncryptedEnvelope, asymmDecryptionPassword, documentType, out deserializer);
               IDocument document = asymmEncryptedEnvelope.EncryptableDocument;
               // A successful decryption still counts only when the document has the requested
               // type.
               if (document != null && documentType.IsAssignableFrom(document.GetType()))
               {
                  return document;
               }
            }
            catch (Exception e)
            {
               // An abort ends the search at once instead of being logged and skipped, so a
               // cancelled operation is not reported as a decryption failure.
               if (ExceptionUtils.IsAbort(e))
               {
                  throw e.PreserveStackTrace();
               }
               LogManager.Add(e);
            }
         }

         // The sender can't decrypt the document because it is encrypted only to the recipients'
         // identities.
         throw new ValidationException("Failed to decrypt the document. It's possible that you are not the intended recipient. If you have created the encrypted document, you can't decrypt it.", null, null, TextUtils.HasContent(originalFileName) ? new ExceptionDetail("File name", originalFileName) : null);
      }

      /// <summary>
      /// Reads the whole file into memory. The file name is also passed on as the name shown in
      /// error details.
      /// </summary>
      public static IDocument LoadAsymmEncryptedDocument(IStorehouseTransaction transaction, string fileName, bool includeSheafs, ILocallyNamedPrivateProcessingIdentitySheaf decryptorSheaf, Type documentType)
      {
         ValidationUtils.TextHasContent(fileName, nameof(fileName));
         byte[] documentBuffer = FileUtils.Read(fileName, true);
         return LoadAsymmEncryptedDocument(transaction, documentBuffer, fileName, includeSheafs, decryptorSheaf, documentType);
      }

      /// <summary>
      /// Runs the file overload inside a transaction created from the provider, committing after a
      /// successful load and rolling back before rethrowing on any failure.
      /// </summary>
      public static IDocument LoadAsymmEncryptedDocument(IStorehouseProvider storehouseProvider, string fileName, bool includeSheafs, ILocallyNamedPrivateProcessingIdentitySheaf decryptorSheaf, Type documentType)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));

         if (storehouseProvider != null)
         {
            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
            try
            {
               IDocument document = LoadAsymmEncryptedDocument(transaction, fileName, includeSheafs, decryptorSheaf, documentType);
               transaction.Commit();
               return document;
            }
            catch (Exception e)
            {
               transaction.Rollback();
               throw e.PreserveStackTrace();
            }
         }
         else
         {
             return LoadAsymmEncryptedDocument((IStorehouseTransaction)null, fileName, includeSheafs, decryptorSheaf, documentType);
         }
      }

      /// <summary>
      /// The locks on the account and the tally are chosen by the caller. The vault, presenter and
      /// photos are read without locks. Photos may be missing, but a missing vault, presenter or
      /// tally throws.
      /// </summary>
      public static AccountContext LoadAccountContext(IStorehouseTransaction transaction, Locator accountLocator, SheafLocks accountLock, SheafLocks tallyLock, bool throwIfMissing)
      {
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
         ValidationUtils.ObjectHasContent(accountLocator, nameof(accountLocator));

         IDeserializer dummySerializer;
         // throwIfMissing applies only to the account: when it is false, a missing account returns
         // null. Once the account exists, a missing vault, presenter or tally still throws.
         Account account = transaction.LoadSheaf(accountLocator, "Accounts", typeof(Account), accountLock, out dummySerializer) as Account;
         if (account == null)
         {
            if (throwIfMissing)
            {
               throw new ValidationException("The account is missing.",
                  null, null,
                  new ExceptionDetail("Account locator", accountLocator));
            }
            return null;
         }

         SpeckleFilter localFingerprintFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", account.LocalUpnFingerprint);
         // A vault is searched by its UPN fingerprint, while an account stores separate local and
         // remote fingerprints. That is why each lookup goes through the processing identity
         // filter.
         Vault localVault = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Vault)), new SpeckleFilters(localFingerprintFilter), "ProcessingIdentityContainers", SheafLocks.None, out dummySerializer) as Vault;
         if (localVault == null)
         {
            throw new ValidationException("The vault is missing.",
               null, null,
               new ExceptionDetail("Local UPN fingerprint", account.LocalUpnFingerprint));
         }

         SpeckleFilter localFingerprintFilter2 = new SpeckleFilter("Photo.CreatorUpnFingerprint#4", account.LocalUpnFingerprint);
         // The local photo may be missing; the cast then leaves null and AccountContext receives
         // it as is.
         Photo localPhoto = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Photo)), new SpeckleFilters(localFingerprintFilter2), "Photos", SheafLocks.None, out dummySerializer) as Photo;

         SpeckleFilter remoteFingerprintFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", account.RemoteUpnFingerprint);
         Presenter remotePresenter = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Presenter)), new SpeckleFilters(remoteFingerprintFilter), "ProcessingIdentityContainers", SheafLocks.None, out dummySerializer) as Presenter;
         if (remotePresenter == null)
         {
            throw new ValidationException("The presenter is missing.",
               null, null,
               new ExceptionDetail("Remote UPN fingerprint", account.RemoteUpnFingerprint));
         }

         SpeckleFilter remoteFingerprintFilter2 = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", account.RemoteUpnFingerprint);
         // Only the tally lookup uses the caller's tallyLock, so a caller can hold the tally
         // locked while the presenter and photos are read without locks.
         Tally remoteTally = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Tally)), new SpeckleFilters(remoteFingerprintFilter2), "ProcessingIdentityContainers", tallyLock, out dummySerializer) as Tally;
         if (remoteTally == null)
         {
            throw new ValidationException("The tally is missing.",
               null, null,
               new ExceptionDetail("Remote UPN fingerprint", account.RemoteUpnFingerprint));
         }

         SpeckleFilter remoteFingerprintFilter3 = new SpeckleFilter("Photo.CreatorUpnFingerprint#4", account.RemoteUpnFingerprint);
         Photo remotePhoto = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Photo)), new SpeckleFilters(remoteFingerprintFilter3), "Photos", SheafLocks.None, out dummySerializer) as Photo;

         // AccountContext receives the six sheafs in this order: account, local vault, local
         // photo, remote presenter, remote tally, remote photo.
         return new AccountContext(account, localVault, localPhoto, remotePresenter, remoteTally, remotePhoto);
      }

      /// <summary>
      /// Reports whether at least one vault exists, using the first match of a short read
      /// transaction.
      /// </summary>
      public static bool HasVault(IStorehouseProvider storehouseProvider)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            Speckle vaultSpeckle = transaction.CollectFirstSpeckle(PortableTypes.FindAllDerived(typeof(Vault)), null, "ProcessingIdentityContainers", SheafLocks.None, null, null);
            transaction.Commit();
            return vaultSpeckle != null;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Returns a vault's entity name. A missing vault fails the check inside the try, so the
      /// transaction is rolled back before the error propagates.
      /// </summary>
      public static string GetVaultEntityName(IStorehouseProvider storehouseProvider, Locator vaultLocator)
      {
         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            Speckle vaultSpeckle = transaction.LoadSpeckle(vaultLocator, "ProcessingIdentityContainers", SheafLocks.None, null, Sheaf.CollectSpeckleFilterIdentifiers(typeof(Vault)));
            ValidationUtils.ObjectHasContent(vaultSpeckle, nameof(vaultSpeckle));
            transaction.Commit();
            // The name is read after Commit from the speckle already in memory, which was loaded
            // with all of Vault's filter fields.
            return vaultSpeckle.GetLoadedSpeckleFilter<string>("Vault.EntityName#4");
         }
         catch (Exception e)
         {
            transaction.Rollback();
            // A timeout is turned into a retry message, because a background operation can hold
            // locks on the vault.
            if (storehouseProvider.IsTimeoutException(e))
            {
               throw new TimeoutException("The vault or one of its dependencies is being processed by a background operation. Try again later.", e);
            }
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Loads a VaultSpeckle for every vault, with all of Vault's filter fields, into a new
      /// collection and returns it.
      /// </summary>
      public static VaultSpeckles CollectVaultSpeckles(IStorehouseProvider storehouseProvider)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            VaultSpeckles vaultSpeckles = new VaultSpeckles();
            // Passing typeof(VaultSpeckle) makes the storehouse fill the collection with that
            // speckle type rather than plain speckles.
            transaction.CollectSpeckles(PortableTypes.FindAllDerived(typeof(Vault)), null, "ProcessingIdentityContainers", null, vaultSpeckles, typeof(VaultSpeckle), Sheaf.CollectSpeckleFilterIdentifiers(typeof(Vault)));
            transaction.Commit();
            return vaultSpeckles;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Finds a vault by its processing UPN fingerprint and returns its speckle with all Vault
      /// filter fields, or null when none matches. No lock is taken.
      /// </summary>
      public static Speckle LoadVaultSpeckleByUpnFingerprint(IStorehouseTransaction transaction, Locator localUpnFingerprint)
      {
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
         ValidationUtils.ObjectHasContent(localUpnFingerprint, nameof(localUpnFingerprint));

         SpeckleFilter upnFingerprintFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", localUpnFingerprint);
         return transaction.CollectFirstSpeckle(PortableTypes.FindAllDerived(typeof(Vault)), new SpeckleFilters(upnFingerprintFilter), "ProcessingIdentityContainers", SheafLocks.None, null, Sheaf.CollectSpeckleFilterIdentifiers(typeof(Vault)));
      }

      /// <summary>
      /// Loads full Vault sheafs, not speckles, for callers that need the identities inside, such
      /// as letter import, which tries every UPN each vault generates.
      /// </summary>
      public static Sheafs CollectVaults(IStorehouseTransaction transaction)
      {
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));

         IDeserializer dummySerializer;
         return transaction.CollectSheafs(PortableTypes.FindAllDerived(typeof(Vault)), null, "ProcessingIdentityContainers", null, SheafLocks.None, null, out dummySerializer) as Sheafs;
      }

      /// <summary>
      /// Own-transaction form of the overload above. ImportLetters uses it so that all of its
      /// batches share one set of vaults.
      /// </summary>
      public static Sheafs CollectVaults(IStorehouseProvider storehouseProvider)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            Sheafs localVaults = CollectVaults(transaction);
            transaction.Commit();
            return localVaults;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// The loaded sheaf is returned without a null check, so a locator with no vault gives null.
      /// </summary>
      public static Vault LoadVault(IStorehouseProvider storehouseProvider, Locator vaultLocator)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(vaultLocator, nameof(vaultLocator));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            IDeserializer dummySerializer;
            Vault vault = transaction.LoadSheaf(vaultLocator, "ProcessingIdentityContainers", typeof(Vault), SheafLocks.None, out dummySerializer) as Vault;
            transaction.Commit();
            return vault;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Transaction-bound lookup of a full vault by its UPN fingerprint; null when none matches.
      /// </summary>
      public static Vault LoadVaultByUpnFingerprint(IStorehouseTransaction transaction, Locator localUpnFingerprint)
      {
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
         ValidationUtils.ObjectHasContent(localUpnFingerprint, nameof(localUpnFingerprint));

         IDeserializer dummySerializer;
         SpeckleFilter upnFingerprintFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", localUpnFingerprint);
         return transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Vault)), new SpeckleFilters(upnFingerprintFilter), "ProcessingIdentityContainers", SheafLocks.None, out dummySerializer) as Vault;
      }

      /// <summary>
      /// Loads, in one read transaction, the local vault and the remote tally that belong to an
      /// account. A missing account, tally or vault throws a ValidationException naming the missing
      /// part.
      /// </summary>
      public static void LoadVaultTally(IStorehouseProvider storehouseProvider, Locator accountLocator,
         out Vault vault, out Tally tally)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(accountLocator, nameof(accountLocator));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            IDeserializer dummySerializer;
            Account account = transaction.LoadSheaf(accountLocator, "Accounts", typeof(Account), SheafLocks.None, out dummySerializer) as Account;
            if (account == null)
            {
               throw new ValidationException("The account is missing.",
                  null, null,
                  new ExceptionDetail("Account locator", accountLocator));
            }

            SpeckleFilter remoteUpnFingerprintFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", account.RemoteUpnFingerprint);
            Tally tallySheaf = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Tally)), new SpeckleFilters(remoteUpnFingerprintFilter), "ProcessingIdentityContainers", SheafLocks.None, out dummySerializer) as Tally;
            if (tallySheaf == null)
            {
               throw new ValidationException("The tally is missing.",
                  null, null,
                  new ExceptionDetail("Remote UPN fingerprint", account.RemoteUpnFingerprint));
            }

            SpeckleFilter localUpnFingerprintFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", account.LocalUpnFingerprint);
            Vault vaultSheaf = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Vault)), new SpeckleFilters(localUpnFingerprintFilter), "ProcessingIdentityContainers", SheafLocks.None, out dummySerializer) as Vault;
            if (vaultSheaf == null)
            {
               throw new ValidationException("The vault is missing.",
                  null, null,
                  new ExceptionDetail("Local UPN fingerprint", account.LocalUpnFingerprint));
            }

            // The out parameters are assigned only after Commit succeeds. Every failure path
            // rethrows, so callers never see a half-filled result.
            transaction.Commit();
            tally = tallySheaf;
            vault = vaultSheaf;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Deletes a vault and everything that depends on it in one transaction. It returns true
      /// whenever no exception is thrown, including when the vault had already gone and nothing was
      /// deleted.
      /// </summary>
      public static bool DeleteVault(IStorehouseProvider storehouseProvider, Locator vaultLocator, IActionServiceManager serviceManager, IActionClientManager clientManager, LongOperationProgress lop)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(vaultLocator, nameof(vaultLocator));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();

         try
         {
            if (lop != null)lop.Progress(0.0, null);

            DeleteVaultSheafs(transaction, vaultLocator, serviceManager, clientManager, lop);

            // DeleteVaultSheafs reports only 0.0, so this 1.0 is the first value above zero, and
            // it is sent before the commit.
            if (lop != null)lop.Progress(1.0, null);

            transaction.Commit();
         }
         catch (Exception e)
         {
            transaction.Rollback();
            // The same timeout handling as GetVaultEntityName: the storehouse timeout is kept as
            // the inner exception of the retry message. Other failures are rethrown unchanged.
            if (storehouseProvider.IsTimeoutException(e))
            {
               throw new TimeoutException("The vault or one of its dependencies is being processed by a background operation. Try again later.", e);
            }
            throw e.PreserveStackTrace();
         }

         return true;
      }

      /// <summary>
      /// Returns the first photo created by the fingerprint, or null when there is none. No lock is
      /// taken.
      /// </summary>
      public static Photo LoadPhoto(IStorehouseProvider storehouseProvider, Locator creatorUpnFingerprint)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(creatorUpnFingerprint, nameof(creatorUpnFingerprint));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            IDeserializer dummySerializer;
            SpeckleFilter creatorUpnFingerprintFilter = new SpeckleFilter("Photo.CreatorUpnFingerprint#4", creatorUpnFingerprint);
            Photo photo = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Photo)), new SpeckleFilters(creatorUpnFingerprintFilter), "Photos", SheafLocks.None, out dummySerializer) as Photo;
            transaction.Commit();
            return photo;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Builds a presenter for a local vault and saves it to a file the user picks. The vault and
      /// photo are read in a short transaction; the presenter is built and the file written only
      /// after that transaction has committed.
      /// </summary>
      public static void ExportPresenter(IStorehouseProvider storehouseProvider, Locator vaultLocator, MacAlg macAlg, IAsymmSigningPaddingAlg asymmSigningPaddingAlg, IHashSerializer hashSerializer, ISerializer serializerForExport)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(vaultLocator, nameof(vaultLocator));
         ValidationUtils.ObjectHasContent(macAlg, nameof(macAlg));
         ValidationUtils.ObjectHasContent(asymmSigningPaddingAlg, nameof(asymmSigningPaddingAlg));
         ValidationUtils.ObjectHasContent(hashSerializer, nameof(hashSerializer));
         ValidationUtils.ObjectHasContent(serializerForExport, nameof(serializerForExport));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         Vault localVault;
         Photo localPhoto;
         try
         {
            IDeserializer dummySerializer;
            // The vault is loaded without a lock. A missing one is reported with its locator, and
            // a timeout becomes the retry message below.
            localVault = transaction.LoadSheaf(vaultLocator, "ProcessingIdentityContainers", typeof(Vault), SheafLocks.None, out dummySerializer) as Vault;
            if (localVault == null)
            {
               throw new ValidationException("The vault is missing.",
                  null, null,
                  new ExceptionDetail("Vault locator", vaultLocator));
            }

            SpeckleFilter creatorUpnFingerprintFilter = new SpeckleFilter("Photo.CreatorUpnFingerprint#4", localVault.LocalUpnFingerprint);
            // The local photo is optional; a null is passed on to GetPresenter unchanged.
            localPhoto = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Photo)), new SpeckleFilters(creatorUpnFingerprintFilter), "Photos", SheafLocks.None, out dummySerializer) as Photo;
            transaction.Commit();
         }
         catch (Exception e)
         {
            transaction.Rollback();
            if (storehouseProvider.IsTimeoutException(e))
            {
               throw new TimeoutException("The vault or one of its dependencies is being processed by a background operation. Try again later.", e);
            }
            throw e.PreserveStackTrace();
         }

         // The presenter is built after the transaction has committed, from the vault and photo
         // read inside it. Cancelling the dialog then only discards the presenter.
         Presenter presenter = localVault.GetPresenter(CryptoUtils.GetLocator(0), macAlg, asymmSigningPaddingAlg, localPhoto, true, hashSerializer);

         string fileName;
         // The vault's entity name is offered as the file name. If the dialog returns false, the
         // method returns without writing anything.
         if (!ControlsUtils.ShowSaveFileDialog("Export Presenter", ".vpresenter", FileExtensions.PresenterFilter, null, localVault.EntityName, true, out fileName))
         {
            return;
         }
         serializerForExport.SaveToFile(presenter, null, fileName);

         // The tooltip is shown only after SaveToFile returns, so a write error skips it.
         TooltipWindow.ShowTooltip();
      }

      /// <summary>
      /// Finds a tally by the remote peer's UPN fingerprint and loads all Tally filter fields; null
      /// when none matches.
      /// </summary>
      public static Speckle LoadTallySpeckleByUpnFingerprint(IStorehouseTransaction transaction, Locator remoteUpnFingerprint)
      {
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
         ValidationUtils.ObjectHasContent(remoteUpnFingerprint, nameof(remoteUpnFingerprint));

         SpeckleFilter upnFingerprintFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", remoteUpnFingerprint);
         return transaction.CollectFirstSpeckle(PortableTypes.FindAllDerived(typeof(Tally)), new SpeckleFilters(upnFingerprintFilter), "ProcessingIdentityContainers", SheafLocks.None, null, Sheaf.CollectSpeckleFilterIdentifiers(typeof(Tally)));
      }

      /// <summary>
      /// Own-transaction form of the lookup above.
      /// </summary>
      public static Speckle LoadTallySpeckleByUpnFingerprint(IStorehouseProvider storehouseProvider, Locator remoteUpnFingerprint)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            Speckle tallySpeckle = LoadTallySpeckleByUpnFingerprint(transaction, remoteUpnFingerprint);
            transaction.Commit();
            return tallySpeckle;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Full tally sheaf, for callers that need its approval, remote UPN or identities rather than
      /// just its name.
      /// </summary>
      public static Tally LoadTallyByUpnFingerprint(IStorehouseTransaction transaction, Locator remoteUpnFingerprint)
      {
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
         ValidationUtils.ObjectHasContent(remoteUpnFingerprint, nameof(remoteUpnFingerprint));

         IDeserializer dummySerializer;
         SpeckleFilter upnFingerprintFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", remoteUpnFingerprint);
         return transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Tally)), new SpeckleFilters(upnFingerprintFilter), "ProcessingIdentityContainers", SheafLocks.None, out dummySerializer) as Tally;
      }

      /// <summary>
      /// Own-transaction form of the lookup above.
      /// </summary>
      public static Tally LoadTallyByUpnFingerprint(IStorehouseProvider storehouseProvider, Locator remoteUpnFingerprint)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            Tally tally = LoadTallyByUpnFingerprint(transaction, remoteUpnFingerprint);
            transaction.Commit();
            return tally;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      public static Tally LoadTallyOfAccount(IStorehouseProvider storehouseProvider, Locator accountLocator)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(accountLocator, nameof(accountLocator));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            // Only the remote fingerprint is loaded. A missing account or tally returns null
            // instead of throwing.
            Speckle accountSpeckle = transaction.LoadSpeckle(accountLocator, "Accounts", SheafLocks.None, null, new SpeckleFilterIdentifiers("Account.RemoteUpnFingerprint#5"));
            if (accountSpeckle == null)
            {
               // Commit runs on every return path, both null returns included, so the read
               // transaction is always closed before the method returns.
               transaction.Commit();
               return null;
            }
            Locator remoteUpnFingerprint = accountSpeckle.GetLoadedSpeckleFilter<Locator>("Account.RemoteUpnFingerprint#5");

            IDeserializer dummySerializer;
            SpeckleFilter remoteUpnFingerprintFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", remoteUpnFingerprint);

            Tally tally = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Tally)), new SpeckleFilters(remoteUpnFingerprintFilter), "ProcessingIdentityContainers", SheafLocks.None, out dummySerializer) as Tally;
            if (tally == null)
            {
               transaction.Commit();
               return null;
            }

            transaction.Commit();
            return tally;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      public static bool HasAccount(IStorehouseProvider storehouseProvider, out Locator singleAccountLocator)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            // Paging caps the result at two rows. That is enough to tell none, exactly one, or
            // several apart without counting all accounts. singleAccountLocator is set only when
            // there is exactly one.
            CollectPaging paging = new CollectPaging(true, 0, 2);
            Locators accountLocators = transaction.CollectKeys(PortableTypes.FindAllDerived(typeof(Account)), null, "Accounts", paging, null, null) as Locators;
            singleAccountLocator = accountLocators != null && accountLocators.Count == 1 ? accountLocators.GetFirstItem() : null;
            transaction.Commit();
            // For example, with three accounts the page holds two: the method returns true while
            // singleAccountLocator stays null.
            return ListUtils.HasContent(accountLocators);
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Returns the local vault's and the remote tally's entity names for an account. A missing
      /// account, tally or vault fails a check inside the try, which rolls back and, for a timeout,
      /// rethrows a retry message.
      /// </summary>
      public static void GetAccountLocalAndRemoteEntityNames(IStorehouseProvider storehouseProvider, Locator accountLocator, out string localName, out string remoteName)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(accountLocator, nameof(accountLocator));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            Speckle accountSpeckle = transaction.LoadSpeckle(accountLocator, "Accounts", SheafLocks.None, null, Sheaf.CollectSpeckleFilterIdentifiers(typeof(Account)));
            ValidationUtils.ObjectHasContent(accountSpeckle, nameof(accountSpeckle));

            Locator localUpnFingerprint = accountSpeckle.GetLoadedSpeckleFilter<Locator>("Account.LocalUpnFingerprint#4");
            Locator remoteUpnFingerprint = accountSpeckle.GetLoadedSpeckleFilter<Locator>("Account.RemoteUpnFingerprint#5");

            SpeckleFilter remoteFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", remoteUpnFingerprint);
            // Only the tally's name field is loaded, since nothing else from it is needed.
            Speckle tallySpeckle = transaction.CollectFirstSpeckle(PortableTypes.FindAllDerived(typeof(Tally)), new SpeckleFilters(remoteFilter), "ProcessingIdentityContainers", SheafLocks.None, null, new SpeckleFilterIdentifiers("Tally.EntityName#4"));
            ValidationUtils.ObjectHasContent(tallySpeckle, nameof(tallySpeckle));

            SpeckleFilter localFilter = new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", localUpnFingerprint);
            Speckle vaultSpeckle = transaction.CollectFirstSpeckle(PortableTypes.FindAllDerived(typeof(Vault)), new SpeckleFilters(localFilter), "ProcessingIdentityContainers", SheafLocks.None, null, new SpeckleFilterIdentifiers("Vault.EntityName#4"));
            ValidationUtils.ObjectHasContent(vaultSpeckle, nameof(vaultSpeckle));

            localName = vaultSpeckle.GetLoadedSpeckleFilter<string>("Vault.EntityName#4");
            remoteName = tallySpeckle.GetLoadedSpeckleFilter<string>("Tally.EntityName#4");
            transaction.Commit();
         }
         catch (Exception e)
         {
            transaction.Rollback();
            if (storehouseProvider.IsTimeoutException(e))
            {
               throw new TimeoutException("The account or one of its dependencies is being processed by a background operation. Try again later.", e);
            }
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Returns the textual UPN stored on a queued create-account request. The account listings
      /// show this same field as the remote name of a pending request.
      /// </summary>
      public static string GetAccountRequestRecipientTextualUpn(IStorehouseProvider storehouseProvider, Locator requestLocator)
      {
         Speckle requestSpeckle = null;
         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            requestSpeckle = transaction.LoadSpeckle(requestLocator, "ActionRequestsToSend", SheafLocks.None, null, Sheaf.CollectSpeckleFilterIdentifiers(typeof(CreateAccountAnonymousActionRequest)));
            ValidationUtils.ObjectHasContent(requestSpeckle, nameof(requestSpeckle));
            transaction.Commit();
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }

         // Read after Commit from the speckle already in memory.
         return requestSpeckle.GetLoadedSpeckleFilter<string>("ActionRequest.RecipientTextualUpn#6");
      }

      /// <summary>
      /// Builds one list for the accounts view: every account with its local vault name, remote
      /// tally name and approval, followed by every queued create-account request with its local
      /// vault name, recipient UPN text, approval and last attempt. All tallies and vaults are read
      /// once and looked up by fingerprint.
      /// </summary>
      public static AccountOrRequestSpeckles CollectAccountAndRequestSpeckles(IStorehouseProvider storehouseProvider)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            // Passing typeof(AccountOrRequestSpeckle) makes the account rows that richer type, so
            // the loop below can set display fields on them.
            Speckles accounts = transaction.CollectSpeckles(PortableTypes.FindAllDerived(typeof(Account)), null, "Accounts", null, null, typeof(AccountOrRequestSpeckle), Sheaf.CollectSpeckleFilterIdentifiers(typeof(Account))) as Speckles;

            SpeckleFilterIdentifiers remoteTallyFilterIdentifiers = new SpeckleFilterIdentifiers("Sheaf.ProcessingIdentityUpnFingerprint#3", "Tally.EntityName#4", "Tally.Approval#5");
            Speckles remoteTallySpeckles = transaction.CollectSpeckles(PortableTypes.FindAllDerived(typeof(Tally)), null, "ProcessingIdentityContainers", null, null, null, remoteTallyFilterIdentifiers) as Speckles;
            // Tallies are keyed by their processing fingerprint, the same value accounts store as
            // RemoteUpnFingerprint.
            Dictionary<Locator, Speckle> remoteTallyDictionary = remoteTallySpeckles.GetDictionaryByFilterIdentifier("Sheaf.ProcessingIdentityUpnFingerprint#3");

            SpeckleFilterIdentifiers localVaultFilterIdentifiers = new SpeckleFilterIdentifiers("Sheaf.ProcessingIdentityUpnFingerprint#3", "Vault.EntityName#4");
            Speckles localVaultSpeckles = transaction.CollectSpeckles(PortableTypes.FindAllDerived(typeof(Vault)), null, "ProcessingIdentityContainers", null, null, null, localVaultFilterIdentifiers) as Speckles;
            // Vaults are keyed the same way, matching an account's LocalUpnFingerprint and a
            // request's initiator fingerprint.
            Dictionary<Locator, Speckle> localVaultDictionary = localVaultSpeckles.GetDictionaryByFilterIdentifier("Sheaf.ProcessingIdentityUpnFingerprint#3");

            AccountOrRequestSpeckles allSpeckles = new AccountOrRequestSpeckles();
            foreach (AccountOrRequestSpeckle accountSpeckle in accounts)
            {
               Locator localUpnFingerprint = accountSpeckle.GetLoadedSpeckleFilter<Locator>("Account.LocalUpnFingerprint#4");
               Locator remoteUpnFingerprint = accountSpeckle.GetLoadedSpeckleFilter<Locator>("Account.RemoteUpnFingerprint#5");
               // The dictionary indexers throw when an account has no matching vault or tally.
               // Every account is expected to have both.
               Speckle localVaultSpeckle = localVaultDictionary[localUpnFingerprint];
               Speckle remoteTallySpeckle = remoteTallyDictionary[remoteUpnFingerprint];

               accountSpeckle.LocalEntityName = localVaultSpeckle.GetLoadedSpeckleFilter<string>("Vault.EntityName#4");
               accountSpeckle.RemoteEntityName = remoteTallySpeckle.GetLoadedSpeckleFilter<string>("Tally.EntityName#4");
               // Approval is read from the tally, so an account's displayed approval always
               // follows its tally's.
               accountSpeckle.Approval = remoteTallySpeckle.GetLoadedSpeckleFilter<TallyApprovals>("Tally.Approval#5");

               allSpeckles.Add(accountSpeckle);
            }

            Speckles accountRequests = transaction.CollectSpeckles(PortableTypes.FindAllDerived(typeof(CreateAccountAnonymousActionRequest)), null, "ActionRequestsToSend", null, null, typeof(AccountOrRequestSpeckle), Sheaf.CollectSpeckleFilterIdentifiers(typeof(CreateAccountAnonymousActionRequest))) as Speckles;
            foreach (AccountOrRequestSpeckle requestSpeckle in accountRequests)
            {
               // The progress is found through its reference to the request's storehouse key,
               // which is the request locator.
               SpeckleFilter referredRequestLocatorFilter = new SpeckleFilter("ActionClientProgress.ReferredActionRequestLocator#9", requestSpeckle.StorehouseKey);
               IDeserializer dummySerializer;
               // Every queued create-account request must have its client progress, or the listing
               // fails.
               CreateAccountClientProgress progress = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(CreateAccountClientProgress)), new SpeckleFilters(referredRequestLocatorFilter), "ActionProgresses", SheafLocks.None, out dummySerializer) as CreateAccountClientProgress;
               ValidationUtils.ObjectHasContent(progress, nameof(progress));

               Locator initiatorUpnFingerprint = requestSpeckle.GetLoadedSpeckleFilter<Locator>("ActionRequest.InitiatorUpnFingerprint#4");
               // A request's initiator is a local vault. The indexer throws if that vault is not
               // in the dictionary.
               Speckle vaultSpeckle = localVaultDictionary[initiatorUpnFingerprint];
               requestSpeckle.LastProcessingAttempt = progress.LastProcessingAttempt;
               requestSpeckle.LocalEntityName = vaultSpeckle.GetLoadedSpeckleFilter<string>("Vault.EntityName#4");
               requestSpeckle.RemoteEntityName = requestSpeckle.GetLoadedSpeckleFilter<string>("ActionRequest.RecipientTextualUpn#6");
               // A pending request takes its approval and last attempt from its client progress
               // rather than from a tally.
               requestSpeckle.Approval = progress.Approval;

               allSpeckles.Add(requestSpeckle);
            }

            transaction.Commit();
            return allSpeckles;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Lists only the entries for one remote fingerprint: accounts with that remote peer and
      /// create-account requests addressed to it. Each entry is loaded separately through
      /// LoadAccountOrRequestSpeckle in the same transaction.
      /// </summary>
      public static AccountOrRequestSpeckles CollectAccountAndRequestSpeckles(IStorehouseProvider storehouseProvider, Locator remoteUpnFingerprint)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(remoteUpnFingerprint, nameof(remoteUpnFingerprint));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            AccountOrRequestSpeckles allSpeckles = new AccountOrRequestSpeckles();

            SpeckleFilter remoteFilter = new SpeckleFilter("Account.RemoteUpnFingerprint#5", remoteUpnFingerprint);
            // This query builds its type list with new PortableTypes(typeof(Account)), where most
            // queries in this class use FindAllDerived.
            foreach (Locator accountLocator in transaction.CollectKeys(new PortableTypes(typeof(Account)), new SpeckleFilters(remoteFilter), "Accounts", null, null, null))
            {
               // Each locator is loaded again by the shared helper, which runs its own lookups for
               // the vault, tally or progress.
               AccountOrRequestSpeckle accountSpeckle = LoadAccountOrRequestSpeckle(transaction, accountLocator);
               allSpeckles.Add(accountSpeckle);
            }

            SpeckleFilter recipientFilter = new SpeckleFilter("ActionRequest.RecipientUpnFingerprint#5", remoteUpnFingerprint);
            foreach (Locator requestLocator in transaction.CollectKeys(new PortableTypes(typeof(CreateAccountAnonymousActionRequest)), new SpeckleFilters(recipientFilter), "ActionRequestsToSend", null, null, null))
            {
               AccountOrRequestSpeckle requestSpeckle = LoadAccountOrRequestSpeckle(transaction, requestLocator);
               allSpeckles.Add(requestSpeckle);
            }

            transaction.Commit();
            return allSpeckles;
         }
         catch(Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      public static AccountOrRequestSpeckle LoadAccountOrRequestSpeckle(IStorehouseTransaction transaction, Locator accountLocator)
      {
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
         ValidationUtils.ObjectHasContent(accountLocator, nameof(accountLocator));

         Locator localUpnFingerprint;

         // The same locator is tried first as an account and then as a pending create-account
         // request, so one call serves both kinds of list entry.
         AccountOrRequestSpeckle accountSpeckle = transaction.LoadSpeckle(accountLocator, "Accounts", SheafLocks.None, typeof(AccountOrRequestSpeckle), Sheaf.CollectSpeckleFilterIdentifiers(typeof(Account))) as AccountOrRequestSpeckle; 
         // isAccount records which collection held the locator, and it chooses the sources of the
         // remote name and approval further down.
         bool isAccount = accountSpeckle != null;
         CreateAccountClientProgress progress = null;
         if (isAccount)
         {
            localUpnFingerprint = accountSpeckle.GetLoadedSpeckleFilter<Locator>("Account.LocalUpnFingerprint#4");
         }
         else
         {
            accountSpeckle = transaction.LoadSpeckle(accountLocator, "ActionRequestsToSend", SheafLocks.None, typeof(AccountOrRequestSpeckle), Sheaf.CollectSpeckleFilterIdentifiers(typeof(CreateAccountAnonymousActionRequest))) as AccountOrRequestSpeckle;
            // A locator that is neither an account nor a queued request fails this check.
            ValidationUtils.ObjectHasContent(accountSpeckle, nameof(accountSpeckle));
            localUpnFingerprint = accountSpeckle.GetLoadedSpeckleFilter<Locator>("ActionRequest.InitiatorUpnFingerprint#4");

            IDeserializer dummySerializer;
            SpeckleFilter referredRequestLocatorFilter = new SpeckleFilter("ActionClientProgress.ReferredActionRequestLocator#9", accountSpeckle.StorehouseKey);
            // The progress is matched by its reference to this request's key, so each request
            // finds its own progress.
            progress = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(CreateAccountClientProgress)), new SpeckleFilters(referredRequestLocatorFilter), "ActionProgresses", SheafLocks.None, out dummySerializer) as CreateAccountClientProgress; 
            ValidationUtils.ObjectHasContent(progress, nameof(progress));
         }

         // Both kinds of entry lead to a local vault: through the account's local fingerprint, or
         // through the request's initiator.
         Speckle localVaultSpeckle = LoadVaultSpeckleByUpnFingerprint(transaction, localUpnFingerprint);
         ValidationUtils.ObjectHasContent(localVaultSpeckle, "vaultSpeckle");
         accountSpeckle.LocalEntityName = localVaultSpeckle.GetLoadedSpeckleFilter<string>("Vault.EntityName#4");

         if (isAccount)
         {
            Locator remoteUpnFingerprint = accountSpeckle.GetLoadedSpeckleFilter<Locator>("Account.RemoteUpnFingerprint#5");
            Speckle remoteTallySpeckle = LoadTallySpeckleByUpnFingerprint(transaction, remoteUpnFingerprint);
            // An account whose remote tally is missing fails here.
            ValidationUtils.ObjectHasContent(remoteTallySpeckle, "tallySpeckle");
            accountSpeckle.RemoteEntityName = remoteTallySpeckle.GetLoadedSpeckleFilter<string>("Tally.EntityName#4");
            accountSpeckle.Approval = remoteTallySpeckle.GetLoadedSpeckleFilter<TallyApprovals>("Tally.Approval#5");
         }
         else
         {
            accountSpeckle.LastProcessingAttempt = progress.LastProcessingAttempt;
            accountSpeckle.RemoteEntityName = accountSpeckle.GetLoadedSpeckleFilter<string>("ActionRequest.RecipientTextualUpn#6");
            accountSpeckle.Approval = progress.Approval;
         }

         return accountSpeckle;
      }

      public static AccountOrRequestSpeckle LoadAccountOrRequestSpeckle(IStorehouseProvider storehouseProvider, Locator accountLocator)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(accountLocator, nameof(accountLocator));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            AccountOrRequestSpeckle accountSpeckle = LoadAccountOrRequestSpeckle(transaction, accountLocator);
            transaction.Commit();
            return accountSpeckle;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Loads a queued create-account request together with its client progress. Both must exist,
      /// or a check fails inside the try and the transaction is rolled back before the error is
      /// rethrown.
      /// </summary>
      public static CreateAccountAnonymousActionRequest LoadAccountRequestAndProgress(IStorehouseProvider storehouseProvider, 
         Locator requestLocator, out CreateAccountClientProgress accountRequestProgress)
      {
         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            IDeserializer dummySerializer;
            CreateAccountAnonymousActionRequest accountRequest = transaction.LoadSheaf(requestLocator, "ActionRequestsToSend", typeof(CreateAccountAnonymousActionRequest), 
               SheafLocks.None, out dummySerializer) as CreateAccountAnonymousActionRequest; 
            ValidationUtils.ObjectHasContent(accountRequest, nameof(accountRequest));

            SpeckleFilter initiatorUpnFingerprintFilter = new SpeckleFilter("ActionProgress.InitiatorUpnFingerprint#4", accountRequest.InitiatorUpnFingerprint);
            SpeckleFilter recipientUpnFingerprintFilter = new SpeckleFilter("ActionProgress.RecipientUpnFingerprint#5", accountRequest.RecipientUpnFingerprint);
            // The type-name filter uses the request class's full name, the same string that
            // QueueCreateAccount stores in the progress from GetType().FullName.
            SpeckleFilter referredActionRequestTypeNameFilter = new SpeckleFilter("ActionProgress.ReferredActionRequestTypeName#7", typeof(CreateAccountAnonymousActionRequest).FullName);
            // The progress is found by initiator, recipient and request type, not by the request
            // locator. That works because at most one such request exists per pair, as
            // QueueCreateAccount enforces.
            accountRequestProgress = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(CreateAccountClientProgress)), new SpeckleFilters(initiatorUpnFingerprintFilter, recipientUpnFingerprintFilter, referredActionRequestTypeNameFilter), "ActionProgresses", SheafLocks.None, 
               out dummySerializer) as CreateAccountClientProgress;
            ValidationUtils.ObjectHasContent(accountRequestProgress, nameof(accountRequestProgress));

            transaction.Commit();

            return accountRequest;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Finds the account that joins a given local and remote fingerprint, loading only the fields
      /// the caller names, or returns null. Order matters: the first fingerprint is matched against
      /// LocalUpnFingerprint and the second against RemoteUpnFingerprint.
      /// </summary>
      public static Speckle LoadAccountSpeckleByUpnFingerprints(IStorehouseTransaction transaction, Locator localUpnFingerprint, Locator remoteUpnFingerprint, SpeckleFilterIdentifiers loadFilterIdentifiers)
      {
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
         ValidationUtils.ObjectHasContent(localUpnFingerprint, nameof(localUpnFingerprint));
         ValidationUtils.ObjectHasContent(remoteUpnFingerprint, nameof(remoteUpnFingerprint));

         SpeckleFilter localFingerprintFilter = new SpeckleFilter("Account.LocalUpnFingerprint#4", localUpnFingerprint);
         SpeckleFilter remoteFingerprintFilter = new SpeckleFilter("Account.RemoteUpnFingerprint#5", remoteUpnFingerprint);
         return transaction.CollectFirstSpeckle(new PortableTypes(typeof(Account)), new SpeckleFilters(localFingerprintFilter, remoteFingerprintFilter), "Accounts", SheafLocks.None, null, loadFilterIdentifiers);
      }

      /// <summary>
      /// The loaded account is returned without a null check, so a missing one gives null.
      /// </summary>
      public static Account LoadAccount(IStorehouseProvider storehouseProvider, Locator accountLocator)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(accountLocator, nameof(accountLocator));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            IDeserializer dummySerializer;
            Account account = transaction.LoadSheaf(accountLocator, "Accounts", typeof(Account), SheafLocks.None, out dummySerializer) as Account;
            transaction.Commit();
            return account;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Asks the user for a presenter file, loads it and adds an account for it under the vault
      /// with PreApproved approval. It returns null when the dialog is cancelled, otherwise the
      /// locator that AddAccountFromPresenter returns.
      /// </summary>
      public static Locator AddAccountWithFile(IStorehouseProvider storehouseProvider, Locator vaultLocator)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(vaultLocator, nameof(vaultLocator));

         OpenFileDialog openFileDialog = new OpenFileDialog();
         openFileDialog.Title = "Load Presenter";
         openFileDialog.AddExtension = true;
         openFileDialog.DefaultExt = ".vpresenter";
         openFileDialog.Filter = FileExtensions.PresenterFilter;
         // With these two options the standard Windows open dialog refuses paths whose folder or
         // file does not exist, so the chosen name refers to an existing file.
         openFileDialog.CheckFileExists = true;
         openFileDialog.CheckPathExists = true;

         if (!ControlsUtils.ShowDialog(openFileDialog))
         {
            return null;
         }

         IDeserializer dummySerializer;
         // A file that does not load as a presenter fails the cast and is reported with its name.
         Presenter remotePresenter = SerializationUtils.LoadFromFile(openFileDialog.FileName, typeof(Presenter), out dummySerializer) as Presenter; 
         if (remotePresenter == null)
         {
            throw new ValidationException("Failed to load the presenter.", null, null, new ExceptionDetail("File name", openFileDialog.FileName));
         }

         return ActionProcessorStorehouseUtils.AddAccountFromPresenter(storehouseProvider, vaultLocator, remotePresenter, null, TallyApprovals.PreApproved, null);
      }

      /// <summary>
      /// Deletes one account and everything exchanged with its remote peer in one transaction.
      /// Progress and timeout handling follow the same pattern as DeleteVault.
      /// </summary>
      public static void DeleteAccount(IStorehouseProvider storehouseProvider, Locator accountLocator, IActionServiceManager serviceManager, IActionClientManager clientManager, LongOperationProgress lop)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(accountLocator, nameof(accountLocator));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            if (lop != null)lop.Progress(0.0, null);

            DeleteAccountSheafs(transaction, accountLocator, serviceManager, clientManager, lop);

            if (lop != null)lop.Progress(1.0, null);

            transaction.Commit();
         }
         catch (Exception e)
         {
            transaction.Rollback();
            if (storehouseProvider.IsTimeoutException(e))
            {
               throw new TimeoutException("The account or one of its dependencies is being processed by a background operation. Try again later.", e);
            }
            throw e.PreserveStackTrace();
         }
      }

      public static void DeleteAccountRequest(IStorehouseProvider storehouseProvider, Locator requestLocator, IActionServiceManager serviceManager, IActionClientManager clientManager)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(requestLocator, nameof(requestLocator));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            // Both managers are stopped before the sheafs are deleted, so no running action keeps
            // working on a request that is about to disappear.
            Locators requestLocatorInHash = new Locators(requestLocator);
            serviceManager.StopRequests(requestLocatorInHash);
            clientManager.StopRequests(requestLocatorInHash);

            SpeckleFilter referredActionRequestLocatorFilter = new SpeckleFilter("ActionClientProgress.ReferredActionRequestLocator#9", requestLocator);
            // Only the first client progress that refers to the request is removed, then the
            // request itself.
            transaction.DeleteFirstSheaf(PortableTypes.FindAllDerived(typeof(ActionClientProgress)), new SpeckleFilters(referredActionRequestLocatorFilter), "ActionProgresses");
            transaction.DeleteSheaf(requestLocator, "ActionRequestsToSend");

            transaction.Commit();

         }
         catch (Exception e)
         {
            transaction.Rollback();
            if (storehouseProvider.IsTimeoutException(e))
            {
               throw new TimeoutException("The account creation request or one of its dependencies is being processed by a background operation. Try again later.", e);
            }
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Queues a signed anonymous create-account request from a local identity to a remote UPN,
      /// plus a client progress that carries the tally name, approval and alternative address. It
      /// returns the new request's locator.
      /// </summary>
      public static Locator QueueCreateAccount(IStorehouseProvider storehouseProvider, PrivateIdentity localIdentity, Upn remoteUpn, string tallyEntityName, TallyApprovals approval, AlternativePeerAddress alternativePeerAddress, MacAlg macAlg, IAsymmSigningPaddingAlg asymmSigningPaddingAlg, IHashSerializer hashSerializer)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(localIdentity, nameof(localIdentity));
         ValidationUtils.ObjectHasContent(remoteUpn, nameof(remoteUpn));
         ValidationUtils.Text(tallyEntityName, -2, -1, TextValidations.IdentifierRequirementsNotMet, nameof(tallyEntityName), null, null, true);
         ValidationUtils.ObjectHasContent(macAlg, nameof(macAlg));
         ValidationUtils.ObjectHasContent(asymmSigningPaddingAlg, nameof(asymmSigningPaddingAlg));
         ValidationUtils.ObjectHasContent(hashSerializer, nameof(hashSerializer));

         // Debug logging brackets the method; DebugEndMethod runs in the finally block on every
         // exit, failures included.
         LogManager logManager = LogManager.DebugStartMethod(MethodBase.GetCurrentMethod());
         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            // An account request may not point at one of the local vaults' own UPNs, which would
            // make the local peer its own contact.
            if (ActionProcessorStorehouseUtils.HasVaultWithUpn(transaction, remoteUpn))
            {
               throw new ValidationException("Can't queue an action request to create an account because a vault with the same UPN exists.",
                  null, null,
                  new ExceptionDetail("Remote UPN", remoteUpn.ToString()));
            }

            SpeckleFilter initiatorUpnFingerprintFilter = new SpeckleFilter("ActionRequest.InitiatorUpnFingerprint#4", localIdentity.Upn.Fingerprint);
            SpeckleFilter recipientUpnFingerprintFilter = new SpeckleFilter("ActionRequest.RecipientUpnFingerprint#5", remoteUpn.Fingerprint);
            IDeserializer dummySerializer;
            ActionRequest queuedAccountCreationRequest = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(CreateAccountAnonymousActionRequest)), new SpeckleFilters(initiatorUpnFingerprintFilter, recipientUpnFingerprintFilter), "ActionRequestsToSend", SheafLocks.None, 
               out dummySerializer) as ActionRequest;
            // At most one account-creation request may exist for each pair of local fingerprint
            // and remote UPN.
            if (queuedAccountCreationRequest != null)
            {
               throw new ValidationException("Won't queue an action request to create an account because an action request for the same local UPN fingerprint and remote UPN exists.", 
                  null, null, 
                  new ExceptionDetail("Local UPN fingerprint", localIdentity.Upn.Fingerprint), new ExceptionDetail("Remote UPN", remoteUpn.ToString()), 
                  new ExceptionDetail("Action request type", queuedAccountCreationRequest.GetType().FullName));
            }

            // The solitary identity derived from localIdentity is embedded in the request.
            SolitaryIdentityPublisher solitaryRemoteIdentity = CoreDocumentsUtils.GetSolitaryIdentity(localIdentity);
            // The request locator is returned and is also the reference that the client progress
            // below points at.
            CreateAccountAnonymousActionRequest accountRequest = new CreateAccountAnonymousActionRequest(CryptoUtils.GetLocator(0), macAlg, asymmSigningPaddingAlg, hashSerializer, remoteUpn, 23040, 0, solitaryRemoteIdentity);
            // The request is signed before it is stored, so its stored form already carries the
            // signature.
            accountRequest.Sign(localIdentity);
            transaction.AddSheaf(accountRequest, "ActionRequestsToSend");

            // Locator.Dummy fills the referred-sheaf slot. The request's full type name and
            // locator tie the progress to it, and LoadAccountRequestAndProgress finds the progress
            // by that type name together with both fingerprints.
            CreateAccountClientProgress accountRequestProgress = new CreateAccountClientProgress(CryptoUtils.GetLocator(0), accountRequest.InitiatorUpnFingerprint, remoteUpn.Fingerprint, 
               Locator.Dummy, accountRequest.GetType().FullName, accountRequest.InstanceLocator, accountRequest.DocumentExpirationTime, false,
               tallyEntityName, approval, alternativePeerAddress);
            // Request and progress are added in the same transaction, so after a commit neither
            // exists without the other.
            transaction.AddSheaf(accountRequestProgress, "ActionProgresses");

            transaction.Commit();
            return accountRequest.InstanceLocator;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
         finally
         {
            LogManager.DebugEndMethod(logManager);
         }
      }

      public static Locator QueuePullUpdatePresenter(IStorehouseProvider storehouseProvider, Locator accountLocator, MacAlg macAlg, IAsymmSigningPaddingAlg asymmSigningPaddingAlg, IHashSerializer hashSerializer)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(accountLocator, nameof(accountLocator));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            IDeserializer dummySerializer;
            Account account = transaction.LoadSheaf(accountLocator, "Accounts", typeof(Account), SheafLocks.None, out dummySerializer) as Account;
            // The account, local vault and remote tally must all exist. Each missing one fails a
            // check inside the try and rolls back this read transaction.
            ValidationUtils.ObjectHasContent(account, nameof(account));

            Vault localVault = LoadVaultByUpnFingerprint(transaction, account.LocalUpnFingerprint);
            ValidationUtils.ObjectHasContent(localVault, "vault");

            Tally remoteTally = LoadTallyByUpnFingerprint(transaction, account.RemoteUpnFingerprint);
            ValidationUtils.ObjectHasContent(remoteTally, "tally");

            // This reuses the create-account flow to pull a fresh presenter. It keeps the tally's
            // current approval and alternative address, and passes no new tally name.
            Locator accountRequestLocator = QueueCreateAccount(storehouseProvider, localVault.ProcessingIdentity, account.RemoteUpn, 
               null, remoteTally.Approval, remoteTally.AlternativePeerAddress, macAlg, asymmSigningPaddingAlg, hashSerializer);
            // QueueCreateAccount creates and commits its own transaction from the provider. This
            // outer transaction only read the account, vault and tally. A create-account request
            // already queued for the same pair makes QueueCreateAccount throw, so a second pull
            // while one is pending fails.
            transaction.Commit();
            return accountRequestLocator;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Within the caller's transaction, replaces any pending push-update request to the remote
      /// peer with a new signed one that carries a fresh presenter of the vault, together with its
      /// client progress. The caller commits; null is returned for a blocked peer.
      /// </summary>
      public static Locator QueuePushUpdatePresenter(IStorehouseTransaction transaction, Vault vault, Locator remoteUpnFingerprint, MacAlg macAlg, IAsymmSigningPaddingAlg asymmSigningPaddingAlg, IHashSerializer hashSerializer, IActionClientManager actionClientManager)
      {
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
         ValidationUtils.ObjectHasContent(vault, nameof(vault));
         ValidationUtils.ObjectHasContent(remoteUpnFingerprint, nameof(remoteUpnFingerprint));
         ValidationUtils.ObjectHasContent(macAlg, nameof(macAlg));
         ValidationUtils.ObjectHasContent(asymmSigningPaddingAlg, nameof(asymmSigningPaddingAlg));
         ValidationUtils.ObjectHasContent(hashSerializer, nameof(hashSerializer));
         ValidationUtils.ObjectHasContent(actionClientManager, nameof(actionClientManager));

         IDeserializer dummySerializer;
         // The tally supplies the remote UPN the request is addressed to and the approval that
         // GetPresenter receives.
         Tally remoteTally = LoadTallyByUpnFingerprint(transaction, remoteUpnFingerprint);
         ValidationUtils.ObjectHasContent(remoteTally, "tally");
         // A blocked peer gets no presenter update, and the caller receives null instead of a
         // request locator.
         if(remoteTally.Approval.IsBlockedPeer())
         {
            return null;
         }

         Presenter presenter = ActionProcessorStorehouseUtils.GetPresenter(transaction, macAlg, asymmSigningPaddingAlg, vault, remoteTally.Approval, hashSerializer);
         PushUpdatePresenterActionRequest updateRequest = new PushUpdatePresenterActionRequest(CryptoUtils.GetLocator(0), macAlg, asymmSigningPaddingAlg, hashSerializer, vault.LocalUpnFingerprint, remoteTally.RemoteUpn, 23040, 0, presenter);
         // The request is signed with the vault's processing identity before anything is stored.
         updateRequest.Sign(vault.ProcessingIdentity);

         // The progress refers to the new request by type name and locator; Locator.Dummy fills
         // the referred-sheaf slot.
         ActionClientProgress clientProgress = new ActionClientProgress(CryptoUtils.GetLocator(0), vault.LocalUpnFingerprint, remoteUpnFingerprint, Locator.Dummy, updateRequest.GetType().FullName, updateRequest.InstanceLocator, updateRequest.DocumentExpirationTime, false);

         SpeckleFilter recipientUpnFingerprintFilter = new SpeckleFilter("ActionRequest.RecipientUpnFingerprint#5", remoteUpnFingerprint);
         // Only one pending push-update request per recipient is kept. The old request is stopped,
         // and its client progress and the request itself are deleted before the new pair is
         // added.
         PushUpdatePresenterActionRequest oldRequest = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(PushUpdatePresenterActionRequest)), new SpeckleFilters(recipientUpnFingerprintFilter), "ActionRequestsToSend", SheafLocks.SelfWrite, out dummySerializer) as PushUpdatePresenterActionRequest; 
         // The old request was read with a write lock, which is held until the caller's
         // transaction ends.
         if (oldRequest != null)
         {
            // Only the client manager is asked to stop here, while the deletion paths stop both
            // managers.
            actionClientManager.StopRequests(new Locators(oldRequest.InstanceLocator));
         }
         if (oldRequest != null)
         {
            SpeckleFilter referredRequestLocatorFilter = new SpeckleFilter("ActionClientProgress.ReferredActionRequestLocator#9", oldRequest.InstanceLocator);
            transaction.DeleteFirstSheaf(PortableTypes.FindAllDerived(typeof(ActionClientProgress)), new SpeckleFilters(referredRequestLocatorFilter), "ActionProgresses");
            transaction.DeleteSheaf(oldRequest.InstanceLocator, "ActionRequestsToSend");
         }

         transaction.AddSheaf(updateRequest, "ActionRequestsToSend");
         transaction.AddSheaf(clientProgress, "ActionProgresses");
         return updateRequest.InstanceLocator;
      }

      /// <summary>
      /// Counts posts of the given type and its derived types that carry the flag. The count is
      /// taken in its own transaction, so later batches may find more or fewer posts than it
      /// reports.
      /// </summary>
      public static int CountPostSpeckles(IStorehouseProvider storehouseProvider, string flag, Type postAncestorType)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.TextHasContent(flag, nameof(flag));
         ValidationUtils.ObjectHasContent(postAncestorType, nameof(postAncestorType));
         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            SpeckleFilter flagFilter = new SpeckleFilter("Post.Flag#7", flag);
            int count = transaction.CountSpeckles(PortableTypes.FindAllDerived(postAncestorType), new SpeckleFilters(flagFilter), "Posts");
            transaction.Commit();
            return count;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Counts posts of the given type and its derived types whose IsTransient field is true, in
      /// its own transaction.
      /// </summary>
      public static int CountTransientPostSpeckles(IStorehouseProvider storehouseProvider, Type postAncestorType)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(postAncestorType, nameof(postAncestorType));
         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            SpeckleFilter isTransientFilter = new SpeckleFilter("Post.IsTransient#9", true);
            int count = transaction.CountSpeckles(PortableTypes.FindAllDerived(postAncestorType), new SpeckleFilters(isTransientFilter), "Posts");
            transaction.Commit();
            return count;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      public static void UpdatePostFlag(IStorehouseProvider storehouseProvider, Locator postLocator, string flag)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(postLocator, nameof(postLocator));
         ValidationUtils.TextHasContent(flag, nameof(flag));
         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            IDeserializer dummySerializer;
            // The post is read under a SelfRead lock and then rewritten in the same transaction.
            Post post = transaction.LoadSheaf(postLocator, "Posts", typeof(Post), SheafLocks.SelfRead, out dummySerializer) as Post;
            // Nothing is written when the flag already matches, so an unchanged post is not
            // rewritten.
            if (Post.EqualFlags(post.Flag, flag))
            {
               // The transaction is still committed on the unchanged path, so it closes normally.
               transaction.Commit();
               return;
            }
            post.Flag = flag;
            transaction.UpdateSheaf(post, "Posts");
            transaction.Commit();
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Moves every post of the given type from one flag to another in batches of
      /// UpdatePostsFlagBatchSize, each in its own transaction, and reports progress against a
      /// count taken beforehand. updated ends up holding the number of posts whose batch committed.
      /// </summary>
      public static void UpdatePostsFlag(IStorehouseProvider storehouseProvider, string flagToUpdate, string newFlag, Type postAncestorType, LongOperationProgress lop, out int updated)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.TextHasContent(flagToUpdate, nameof(flagToUpdate));
         ValidationUtils.TextHasContent(newFlag, nameof(newFlag));
         ValidationUtils.ObjectHasContent(postAncestorType, nameof(postAncestorType));

         updated = 0;

         // Equal flags would keep every post in the filter and the batch loop would never end, so
         // this early return is required.
         if (Post.EqualFlags(flagToUpdate, newFlag))
         {
            return;
         }

         // The count only scales progress and allows an early return; the loop itself ends when a
         // query finds no posts.
         int countPostSpeckles = CountPostSpeckles(storehouseProvider, flagToUpdate, postAncestorType);
         if (countPostSpeckles <= 0)
         {
            return;
         }

         if (lop != null)lop.Progress(0.0, null);

         PortableTypes postAncestorTypes = PortableTypes.FindAllDerived(postAncestorType);
         SpeckleFilter flagFilter = new SpeckleFilter("Post.Flag#7", flagToUpdate);
         Locators postLocators;
         // For example, 120 matching posts give batches of 50, 50 and 20. A fourth query finds
         // none, its empty transaction commits and the loop ends, with updated at 120.
         do
         {
            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
            try
            {
               // Offset 0 is used for every batch, because updated posts no longer match
               // flagToUpdate and fall out of the filter. This only works because newFlag differs
               // from flagToUpdate, which the EqualFlags check above ensures.
               postLocators = transaction.CollectKeys(postAncestorTypes, new SpeckleFilters(flagFilter), "Posts", new CollectPaging(true, 0, UpdatePostsFlagBatchSize), null, null) as Locators;
               int curUpdated = 0;

               foreach (Locator postLocator in postLocators)
               {
                  IDeserializer dummySerializer;
                  // Each post is reloaded as a full sheaf so its flag can be changed and written
                  // back.
                  Post post = transaction.LoadSheaf(postLocator, "Posts", typeof(Post), SheafLocks.SelfRead, out dummySerializer) as Post;
                  post.Flag = newFlag;
                  transaction.UpdateSheaf(post, "Posts");
                  curUpdated = checked(curUpdated + 1);

                  // Progress counts committed posts plus the current batch so far. With 50
                  // committed and 10 more done out of 120, it reports 60 / 120 = 0.5.
                  if(lop != null)lop.Progress((double)checked(updated + curUpdated) / (double)countPostSpeckles, null);
               }

               transaction.Commit();
               // updated grows only after a commit. A failure leaves the earlier batches updated
               // and the current batch rolled back.
               updated = checked(updated + curUpdated);
            }
            catch (Exception e)
            {
               transaction.Rollback();
               throw e.PreserveStackTrace();
            }
         } while (ListUtils.HasContent(postLocators));

         if (lop != null)lop.Progress(1.0, null);
      }

      /// <summary>
      /// Counts letters with the flag by passing the Letter type to CountPostSpeckles.
      /// </summary>
      public static int CountLetterSpeckles(IStorehouseProvider storehouseProvider, string flag)
      {
         return CountPostSpeckles(storehouseProvider, flag, typeof(Letter));
      }

      /// <summary>
      /// Counts transient letters by passing the Letter type to CountTransientPostSpeckles.
      /// </summary>
      public static int CountTransientLetterSpeckles(IStorehouseProvider storehouseProvider)
      {
         return CountTransientPostSpeckles(storehouseProvider, typeof(Letter));
      }

      /// <summary>
      /// Reports whether any letter carries the Main flag and, from the same read transaction,
      /// returns the account's locator when exactly one account exists.
      /// </summary>
      public static bool HasLetterWithMainFlag(IStorehouseProvider storehouseProvider, out Locator singleAccountLocator)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            SpeckleFilter mainFilter = new SpeckleFilter("Post.Flag#7", PostFlags.Main.ToString());
            // Only existence matters, so the first match without loaded fields is enough.
            Speckle postSpeckle = transaction.CollectFirstSpeckle(PortableTypes.FindAllDerived(typeof(Letter)), new SpeckleFilters(mainFilter), "Posts", SheafLocks.None, null, null);

            // As in HasAccount, a page of two is enough to tell whether exactly one account
            // exists.
            CollectPaging paging = new CollectPaging(true, 0, 2);
            Locators accountLocators = transaction.CollectKeys(PortableTypes.FindAllDerived(typeof(Account)), null, "Accounts", paging, null, null) as Locators;
            singleAccountLocator = accountLocators != null && accountLocators.Count == 1 ? accountLocators.GetFirstItem() : null;

            transaction.Commit();
            return postSpeckle != null;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Fills the progress fields of each speckle, all in one read transaction. An empty list
      /// returns without opening a transaction.
      /// </summary>
      public static void LoadLetterSpeckleProgressAndSetInformation(IStorehouseProvider storehouseProvider, LetterSpeckles letterSpeckles)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(letterSpeckles, nameof(letterSpeckles));
         if (ListUtils.NoContent(letterSpeckles))
         {
            return;
         }
         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            foreach (LetterSpeckle letterSpeckle in letterSpeckles)
            {
               LoadLetterSpeckleProgressAndSetInformation(letterSpeckle, transaction);
            }
            transaction.Commit();
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// The letter's own progress is the sender's client progress or the recipient's service
      /// progress of the request that carried it; its attached files' progress is that of the
      /// request that downloads them.
      /// </summary>
      private static void LoadLetterSpeckleProgressAndSetInformation(LetterSpeckle letterSpeckle, IStorehouseTransaction transaction)
      {
         ValidationUtils.ObjectHasContent(letterSpeckle, nameof(letterSpeckle));
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));

         // Progresses refer to the letter by its storehouse key. The request type name then tells
         // the send progress apart from the download progress.
         SpeckleFilter letterFilter = new SpeckleFilter(ActionProgress.ReferredSheafLocatorFilterIdentifier, letterSpeckle.StorehouseKey);
         IDeserializer dummySerializer;
         ActionProgress progress = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(ActionProgress)), new SpeckleFilters(letterFilter,
            new SpeckleFilter(ActionProgress.ReferredActionRequestTypeNameFilterIdentifier, typeof(SendLetterActionRequest).FullName)), "ActionProgresses", SheafLocks.None, out dummySerializer) as ActionProgress;
         // Without a send progress the speckle's LastProcessingAttempt keeps whatever it held,
         // while the attached files' attempt below becomes null when no download progress exists.
         if (progress != null)
         {
            letterSpeckle.LastProcessingAttempt = progress.LastProcessingAttempt;
         }
         ActionProgress filesProgress = transaction.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(ActionProgress)), new SpeckleFilters(letterFilter,
            new SpeckleFilter(ActionProgress.ReferredActionRequestTypeNameFilterIdentifier, typeof(DownloadFilesActionRequest).FullName)), "ActionProgresses", SheafLocks.None, out dummySerializer) as ActionProgress;
         letterSpeckle.LastProcessingAttemptOfAttachedFiles = filesProgress?.LastProcessingAttempt;
         // This marks the two progress lookups as done, whether or not either progress was found.
         letterSpeckle.TimeConsumingLoadingIsComplete = true;
      }

      /// <summary>
      /// Walks letters with a given flag page by page, each page in its own transaction, and fills
      /// each speckle's names, direction, emoticons, account alias and optionally progress before
      /// passing it to afterLetterAction. With batchProcessAll false one page is read; otherwise
      /// pages continue until one comes back empty.
      /// </summary>
      public static void CollectLetterSpeckles(IStorehouseProvider storehouseProvider, string flag, bool loadTimeConsumingInformation, CollectPaging paging, bool batchProcessAll, EmoticonManager emoticonManager,
         Action<IStorehouseTransaction> beforeBatchAction, Action< IStorehouseTransaction> afterBatchAction, Action<IStorehouseTransaction, LetterSpeckle> afterLetterAction)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.TextHasContent(flag, nameof(flag));
         ValidationUtils.ObjectHasContent(paging, nameof(paging));
         // afterLetterAction is required, while both batch callbacks are optional.
         ValidationUtils.ObjectHasContent(afterLetterAction, "letterAction");
         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         // Accounts, tallies and vaults are read once in a separate transaction and reused for
         // every batch. Changes made to them during a long listing are not seen.
         Speckles accounts;
         Dictionary<Locator, Speckle> remoteTallyDictionary;
         Dictionary<Locator, Speckle> localVaultDictionary;
         SpeckleFilterIdentifiers localVaultFilterIdentifiers;
         Speckles localVaultSpeckles;
         SpeckleFilterIdentifiers remoteTallyFilterIdentifiers;
         Speckles remoteTallySpeckles;
         SpeckleFilterIdentifiers accountFilterIdentifiers;
         try
         {
            accountFilterIdentifiers = new SpeckleFilterIdentifiers("Account.LocalUpnFingerprint#4", "Account.RemoteUpnFingerprint#5", "Account.AliasTextualForm#6");
            // Only the three fields needed to match letters to accounts and show the alias are
            // loaded.
            accounts = transaction.CollectSpeckles(PortableTypes.FindAllDerived(typeof(Account)), null, "Accounts", null, null, null, accountFilterIdentifiers) as Speckles;

            remoteTallyFilterIdentifiers = new SpeckleFilterIdentifiers("Sheaf.ProcessingIdentityUpnFingerprint#3", "Tally.EntityName#4");
            remoteTallySpeckles = transaction.CollectSpeckles(PortableTypes.FindAllDerived(typeof(Tally)), null, "ProcessingIdentityContainers", null, null, null, remoteTallyFilterIdentifiers) as Speckles;

            localVaultFilterIdentifiers = new SpeckleFilterIdentifiers("Sheaf.ProcessingIdentityUpnFingerprint#3", "Vault.EntityName#4");
            localVaultSpeckles = transaction.CollectSpeckles(PortableTypes.FindAllDerived(typeof(Vault)), null, "ProcessingIdentityContainers", null, null, null, localVaultFilterIdentifiers) as Speckles;

            remoteTallyDictionary = remoteTallySpeckles.GetDictionaryByFilterIdentifier("Sheaf.ProcessingIdentityUpnFingerprint#3");
            localVaultDictionary = localVaultSpeckles.GetDictionaryByFilterIdentifier("Sheaf.ProcessingIdentityUpnFingerprint#3");

            transaction.Commit();
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }

         // Unlike the delete loops, this loop moves the paging offset forward, because reading
         // letters does not remove them from the flag filter. The caller's paging object is
         // changed as a side effect.
         int collectedCount;
         do
         {
            // The same variable holds each batch transaction. beforeBatchAction receives it before
            // anything is read in it.
            transaction = storehouseProvider.CreateTransaction();
            if (beforeBatchAction != null)
            {
               beforeBatchAction(transaction);
            }

            collectedCount = 0;
            try
            {
               LetterSpeckles letterSpeckles = new LetterSpeckles();
               SpeckleFilter flagFilter = new SpeckleFilter("Post.Flag#7", flag);
               // The caller's paging supplies the offset and page size; matching speckles are
               // created as LetterSpeckle with all Letter filter fields.
               transaction.CollectSpeckles(PortableTypes.FindAllDerived(typeof(Letter)), new SpeckleFilters(flagFilter), "Posts", paging, letterSpeckles, typeof(LetterSpeckle), Sheaf.CollectSpeckleFilterIdentifiers(typeof(Letter)));
               collectedCount = letterSpeckles.Count;
               // For example, with a page size of 100 and 230 matching letters, pages return 100,
               // 100 and 30 letters and then none. The offset moves 0, 100, 200, 230, and the
               // empty page ends the loop.
               paging.ModifyOffset(collectedCount);

               foreach (LetterSpeckle letterSpeckle in letterSpeckles)
               {
                  Locator initiatorFingerprint = letterSpeckle.GetLoadedSpeckleFilter<Locator>("Post.InitiatorUpnFingerprint#4");
                  Locator recipientFingerprint = letterSpeckle.GetLoadedSpeckleFilter<Locator>("Letter.RecipientUpnFingerprint#10");
                  Speckle remoteSpeckle1;
                  Speckle remoteSpeckle2;
                  // TryGetValue leaves null for a fingerprint that is neither a known tally nor a
                  // local vault, which the checks below turn into an error.
                  remoteTallyDictionary.TryGetValue(initiatorFingerprint, out remoteSpeckle1);
                  remoteTallyDictionary.TryGetValue(recipientFingerprint, out remoteSpeckle2);
                  Speckle localSpeckle1;
                  Speckle localSpeckle2;
                  localVaultDictionary.TryGetValue(initiatorFingerprint, out localSpeckle1);
                  localVaultDictionary.TryGetValue(recipientFingerprint, out localSpeckle2);
                  // A letter whose initiator is a known tally is inbound. Otherwise the initiator
                  // must be a local vault. The same tally-first rule picks the recipient's source.
                  Speckle initiatorSpeckle = remoteSpeckle1 != null ? remoteSpeckle1 : localSpeckle1;
                  Speckle recipientSpeckle = remoteSpeckle2 != null ? remoteSpeckle2 : localSpeckle2;
                  // A letter between two parties that are both unknown fails here and aborts the
                  // whole batch.
                  ValidationUtils.ObjectHasContent(initiatorSpeckle, "initiatorSpeckle");
                  ValidationUtils.ObjectHasContent(recipientSpeckle, "recipientSpeckle");

                  string initiatorIdentifier = remoteSpeckle1 != null ? "Tally.EntityName#4" : "Vault.EntityName#4";
                  string recipientIdentifier = remoteSpeckle2 != null ? "Tally.EntityName#4" : "Vault.EntityName#4";

                  // The direction depends only on whether the initiator is a remote tally.
                  letterSpeckle.LocalPeerDirection = remoteSpeckle1 != null ? LocalPeerDirections.Inbound : LocalPeerDirections.Outbound;
                  if (loadTimeConsumingInformation)
                  {
                     // Loading progress costs two extra queries per letter, which is why callers
                     // can turn it off with loadTimeConsumingInformation.
                     LoadLetterSpeckleProgressAndSetInformation(letterSpeckle, transaction);
                  }
                  SetLetterSpeckleInformation(letterSpeckle, initiatorIdentifier, recipientIdentifier, initiatorSpeckle, recipientSpeckle, emoticonManager);

                  // The account lookup always wants (local, remote) order, so the fingerprints are
                  // swapped for inbound letters.
                  Locator initiatorUpnFingerprint = remoteSpeckle1 != null ? recipientFingerprint : initiatorFingerprint;
                  Locator recipientUpnFingerprint = remoteSpeckle1 != null ? initiatorFingerprint : recipientFingerprint;
                  // accounts is the snapshot loaded before the first batch. A letter without a
                  // matching account keeps its alias unset.
                  Speckle accountSpeckle = PeerDocumentsUtils.FindAccountByInitiatorAndRecipientUpnFingerprints(accounts, initiatorUpnFingerprint, recipientUpnFingerprint);
                  if (accountSpeckle != null)
                  {
                     letterSpeckle.AccountAliasTextualForm = accountSpeckle.TryGetLoadedSpeckleFilter<string>("Account.AliasTextualForm#6"); 
                  }

                  // The callback runs inside the batch transaction, before the commit, so it can
                  // load more sheafs with that transaction.
                  afterLetterAction(transaction, letterSpeckle);
               }

               transaction.Commit();
            }
            catch (Exception e)
            {
               transaction.Rollback();
               throw e.PreserveStackTrace();
            }

            // afterBatchAction receives the transaction after it has been committed, so it must
            // not use it for further reads.
            if (afterBatchAction != null)
            {
               afterBatchAction(transaction);
            }
         }
         while (batchProcessAll && collectedCount > 0);
      }

      /// <summary>
      /// Single-page form that gathers the page into a list and returns it. The caller's paging
      /// offset is still moved forward by the page's count.
      /// </summary>
      public static LetterSpeckles CollectLetterSpeckles(IStorehouseProvider storehouseProvider, string flag, bool loadTimeConsumingInformation, CollectPaging paging, EmoticonManager emoticonManager)
      {
         LetterSpeckles sortedLetterSpeckles = new LetterSpeckles();
         CollectLetterSpeckles(storehouseProvider, flag, loadTimeConsumingInformation, paging, false, emoticonManager, null, null, (transaction, letterSpeckle) =>
         {
            sortedLetterSpeckles.Add(letterSpeckle);
         });
         return sortedLetterSpeckles;
      }

      /// <summary>
      /// Loads one letter speckle with names, direction, progress, emoticons and alias, as
      /// CollectLetterSpeckles does for each letter, but through individual queries. Here the
      /// emoticon manager is required, while the batch path accepts null and then clears the
      /// descriptors.
      /// </summary>
      public static LetterSpeckle LoadLetterSpeckle(IStorehouseProvider storehouseProvider, Locator letterLocator, EmoticonManager emoticonManager)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(letterLocator, nameof(letterLocator));
         ValidationUtils.ObjectHasContent(emoticonManager, nameof(emoticonManager));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            LetterSpeckle letterSpeckle = transaction.LoadSpeckle(letterLocator, "Posts", SheafLocks.None, typeof(LetterSpeckle), Sheaf.CollectSpeckleFilterIdentifiers(typeof(Letter))) as LetterSpeckle;
            ValidationUtils.ObjectHasContent(letterSpeckle, nameof(letterSpeckle));

            Locator initiatorUpnFingerprint = letterSpeckle.GetLoadedSpeckleFilter<Locator>("Post.InitiatorUpnFingerprint#4");
            Locator recipientUpnFingerprint = letterSpeckle.GetLoadedSpeckleFilter<Locator>("Letter.RecipientUpnFingerprint#10");
            Speckle remoteSpeckle = null;
            string localIdentifier;
            string remoteIdentifier;
            Locator localFingerprint;
            Locator remoteFingerprint;
            // Despite its name, localSpeckle first holds the initiator's tally. For an inbound
            // letter the tally name fills the initiator slot and the vault name fills the
            // recipient slot, so the entity names stay in initiator-to-recipient order.
            Speckle localSpeckle = LoadTallySpeckleByUpnFingerprint(transaction, initiatorUpnFingerprint); 
            if (localSpeckle != null)
            {
               letterSpeckle.LocalPeerDirection = LocalPeerDirections.Inbound;
               // For an inbound letter the recipient has to be a local vault.
               remoteSpeckle = LoadVaultSpeckleByUpnFingerprint(transaction, recipientUpnFingerprint);
               localIdentifier = "Tally.EntityName#4";
               remoteIdentifier = "Vault.EntityName#4";
               localFingerprint = recipientUpnFingerprint;
               remoteFingerprint = initiatorUpnFingerprint;
            }
            else
            {
               letterSpeckle.LocalPeerDirection = LocalPeerDirections.Outbound;
               localSpeckle = LoadVaultSpeckleByUpnFingerprint(transaction, initiatorUpnFingerprint);
               localIdentifier = "Vault.EntityName#4";
               remoteIdentifier = "Tally.EntityName#4";
               localFingerprint = initiatorUpnFingerprint;
               remoteFingerprint = recipientUpnFingerprint;
            }
            // For an outbound letter the recipient has to be a remote tally, so it is looked up
            // only in that case.
            if (remoteSpeckle == null)
            {
               remoteSpeckle = LoadTallySpeckleByUpnFingerprint(transaction, recipientUpnFingerprint);
            }
            ValidationUtils.ObjectHasContent(localSpeckle, "initiatorSpeckle");
            ValidationUtils.ObjectHasContent(remoteSpeckle, "recipientSpeckle");

            // Unlike the batch path, progress is always loaded here.
            LoadLetterSpeckleProgressAndSetInformation(letterSpeckle, transaction);
            SetLetterSpeckleInformation(letterSpeckle, localIdentifier, remoteIdentifier, localSpeckle, remoteSpeckle, emoticonManager);

            SpeckleFilterIdentifiers accountFilterIdentifiers = new SpeckleFilterIdentifiers("Account.AliasTextualForm#6");
            // The account is looked up in (local, remote) order, which is why the fingerprints
            // were assigned by direction above.
            Speckle accountSpeckle = LoadAccountSpeckleByUpnFingerprints(transaction, localFingerprint, remoteFingerprint, accountFilterIdentifiers);
            if (accountSpeckle != null)
            {
               letterSpeckle.AccountAliasTextualForm = accountSpeckle.TryGetLoadedSpeckleFilter<string>("Account.AliasTextualForm#6");
            }

            transaction.Commit();
            return letterSpeckle;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Reads only the message summary and emoticon symbol fields of a letter. Both outputs are
      /// null when the letter does not exist.
      /// </summary>
      public static void LoadLetterMessageSummaryAndEmoticonSymbol(IStorehouseProvider storehouseProvider, Locator letterLocator, out string messageSummary, out string emoticonSymbol)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(letterLocator, nameof(letterLocator));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            Speckle letterSpeckle = transaction.LoadSpeckle(letterLocator, "Posts", SheafLocks.None, null, new SpeckleFilterIdentifiers("Post.MessageSummary#5", "Post.EmoticonSymbol#6"));
            // Both values are read after Commit from the speckle already in memory.
            transaction.Commit();
            if (letterSpeckle != null)
            {
               messageSummary = letterSpeckle.TryGetLoadedSpeckleFilter<string>("Post.MessageSummary#5");
               emoticonSymbol = letterSpeckle.TryGetLoadedSpeckleFilter<string>("Post.EmoticonSymbol#6");
            }
            else
            {
               messageSummary = null;
               emoticonSymbol = null;
            }
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// The loaded letter is returned without a null check, so a missing one gives null.
      /// ExportLetter relies on this and checks the result itself.
      /// </summary>
      public static Letter LoadLetter(IStorehouseProvider storehouseProvider, Locator letterLocator)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(letterLocator, nameof(letterLocator));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            IDeserializer dummySerializer;
            Letter letter = transaction.LoadSheaf(letterLocator, "Posts", typeof(Letter), SheafLocks.None, out dummySerializer) as Letter;
            transaction.Commit();
            return letter;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Asks for confirmation, then deletes one letter with its send and download requests and
      /// progresses in one transaction. It returns false when the user declines and true after the
      /// commit.
      /// </summary>
      public static bool DeleteLetter(IStorehouseProvider storehouseProvider, Locator letterLocator, IActionServiceManager serviceManager, IActionClientManager clientManager)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(letterLocator, nameof(letterLocator));
         ValidationUtils.ObjectHasContent(serviceManager, nameof(serviceManager));
         ValidationUtils.ObjectHasContent(clientManager, nameof(clientManager));

         // The user is asked to confirm before anything is deleted. A "no" returns false without
         // opening a transaction.
         if (MessageWindow.ShowDialog("Do you want to delete the letter?\n\nIf you have sent the letter with attached files and they are currently being transferred, the transfer will not be interrupted (but the resume feature will not be supported).", MessageWindowModes.QueryNoQuestions) != QueryMessageResults.Yes)
         {
            return false;
         }
         
         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            DeleteLetterSheafs(transaction, letterLocator, serviceManager, clientManager);
            transaction.Commit();
            return true;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            if (storehouseProvider.IsTimeoutException(e))
            {
               throw new TimeoutException("The letter or one of its dependencies is being processed by a background operation. Try again later.", e);
            }
            throw e.PreserveStackTrace();
         }
      }

      /// <summary>
      /// Deletes every letter with the flag in batches of DeleteLettersBatchSize, each letter
      /// through DeleteLetterSheafs, calling afterDeleteAction for each one and reporting progress
      /// against a count taken beforehand.
      /// </summary>
      public static void DeleteLetters(IStorehouseProvider storehouseProvider, string flag, Action<Locator> afterDeleteAction, LongOperationProgress lop, IActionServiceManager serviceManager, IActionClientManager clientManager, out int deleted)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.TextHasContent(flag, nameof(flag));
         ValidationUtils.ObjectHasContent(serviceManager, nameof(serviceManager));
         ValidationUtils.ObjectHasContent(clientManager, nameof(clientManager));

         deleted = 0;

         // Deleting by the Main flag is refused because the batches re-query the flag until none
         // remain. Letters received during the deletion would then be deleted too.
         if (Post.EqualFlags(flag, PostFlags.Main.ToString()))
         {
            throw new ValidationException(string.Format("The letters with the flag \"{0}\" can't be deleted because letters which are received after the deletion starts might also be deleted (and you would not get a chance to see them).", flag));
         }

         // The count only scales progress and allows an early return; the batches stop when a
         // query finds no letters.
         int countLetters = CountLetterSpeckles(storehouseProvider, flag);
         if (countLetters <= 0)
         {
            return;
         }

         if (lop != null)lop.Progress(0.0, null);

         PortableTypes letterTypes = PortableTypes.FindAllDerived(typeof(Letter));
         SpeckleFilter flagFilter = new SpeckleFilter("Post.Flag#7", flag);
         Locators letterLocatorsTo;
         do
         {
            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
            try
            {
               // Paging always restarts at offset 0. Each batch deletes the rows it found, so the
               // next query returns the following ones. The loop ends when a query comes back
               // empty, which costs one extra empty transaction.
               letterLocatorsTo = transaction.CollectKeys(letterTypes, new SpeckleFilters(flagFilter), "Posts", new CollectPaging(true, 0, DeleteLettersBatchSize), null, null) as Locators;
               int curDeleted = 0;

               // For example, 45 letters give batches of 20, 20 and 5, then an empty batch ends
               // the loop, and deleted ends at 45.
               foreach (Locator letterLocator in letterLocatorsTo)
               {
                  DeleteLetterSheafs(transaction, letterLocator, serviceManager, clientManager);
                  curDeleted = checked(curDeleted + 1);

                  if (afterDeleteAction != null)
                  {
                     // This callback runs before the batch commits, so it can see a letter that a
                     // later rollback restores.
                     afterDeleteAction(letterLocator);
                  }

                  // Progress is measured against a count taken before the loop. If letters with
                  // this flag arrive meanwhile, the ratio can go above 1.
                  if (lop != null)lop.Progress((double)checked(deleted + curDeleted) / (double)countLetters, null);
               }

               transaction.Commit();
               // deleted counts only committed batches. On failure the current batch is rolled
               // back and earlier batches stay deleted.
               deleted = checked(deleted + curDeleted);
            }
            catch (Exception e)
            {
               transaction.Rollback();
               throw e.PreserveStackTrace();
            }
         } while (ListUtils.HasContent(letterLocatorsTo));

         if (lop != null)lop.Progress(1.0, null);
      }

      /// <summary>
      /// The same batch deletion as DeleteLetters, but selected by IsTransient instead of a flag,
      /// without a per-letter callback and without the Main-flag guard. The managers are passed to
      /// DeleteLetterSheafs without being checked, and that helper skips null ones.
      /// </summary>
      public static void DeleteTransientLetters(IStorehouseProvider storehouseProvider, LongOperationProgress lop, IActionServiceManager serviceManager, IActionClientManager clientManager, out int deleted)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));

         deleted = 0;

         int countLetters = CountTransientLetterSpeckles(storehouseProvider);
         if (countLetters <= 0)
         {
            return;
         }

         if (lop != null)lop.Progress(0.0, null);

         PortableTypes letterTypes = PortableTypes.FindAllDerived(typeof(Letter));
         SpeckleFilter isTransientFilter = new SpeckleFilter("Post.IsTransient#9", true);
         Locators letterLocatorsTo;
         do
         {
            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
            try
            {
               // Deleted letters leave the IsTransient filter, so offset 0 again yields the next
               // batch each time.
               letterLocatorsTo = transaction.CollectKeys(letterTypes, new SpeckleFilters(isTransientFilter), "Posts", new CollectPaging(true, 0, DeleteLettersBatchSize), null, null) as Locators;
               int curDeleted = 0;

               foreach (Locator letterLocator in letterLocatorsTo)
               {
                  DeleteLetterSheafs(transaction, letterLocator, serviceManager, clientManager);
                  curDeleted = checked(curDeleted + 1);

                  if (lop != null)lop.Progress((double)checked(deleted + curDeleted) / (double)countLetters, null);
               }

               transaction.Commit();
               deleted = checked(deleted + curDeleted);
            }
            catch (Exception e)
            {
               transaction.Rollback();
               throw e.PreserveStackTrace();
            }
         } while (ListUtils.HasContent(letterLocatorsTo));

         if (lop != null)lop.Progress(1.0, null);
      }

      /// <summary>
      /// Builds a plain text listing of every letter with the flag, numbered from 1, showing time,
      /// sender, recipient, account alias and trimmed message. lettersAsText and processed are set
      /// in a finally block, so they are set even on an exception; after the early return for no
      /// letters, lettersAsText stays null.
      /// </summary>
      public static void GetLettersAsText(IStorehouseProvider storehouseProvider, string flag, AccountOrRequestSpeckles accounts, LongOperationProgress lop, out string lettersAsText, out int processed)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.TextHasContent(flag, nameof(flag));
         // accounts is the caller's list, used only to find each letter's alias by fingerprints.
         ValidationUtils.ObjectHasContent(accounts, nameof(accounts));

         lettersAsText = null;
         processed = 0;
         StringBuilder lettersAsTextBuilder = new StringBuilder();

         int totalProcessed = 0;
         int lettersCount = CountLetterSpeckles(storehouseProvider, flag);
         if (lettersCount <= 0)
         {
            return;
         }
         try
         {
            if (lop != null)lop.Progress(0.0, null);

            // Here paging is created with false as its first argument, where the other paged
            // queries pass true, and batchProcessAll lets CollectLetterSpeckles walk every page of
            // this flag.
            CollectPaging paging = new CollectPaging(false, 0, GetLettersAsTextFlagBatchSize);
            int letterCounter = 1;
            int processedPerBatch = 0;
            LetterSpeckles sortedLetterSpeckles = new LetterSpeckles();
            Dictionary<Locator, string> letterMessages = new Dictionary<Locator, string>();
            // true loads progress so that LastProcessingAttempt can supply the time column, and
            // the null emoticon manager leaves the emoticon descriptors cleared.
            CollectLetterSpeckles(storehouseProvider, flag, true, paging, true, null, (IStorehouseTransaction transaction) =>
            {
               // The per-batch counter is reset before each batch and added to the total only
               // after the batch's callbacks have run. processed then reflects the letters
               // gathered batch by batch.
               processedPerBatch = 0;
            }, (IStorehouseTransaction transaction) =>
            {
               totalProcessed = checked(totalProcessed + processedPerBatch);
            }, (IStorehouseTransaction transaction, LetterSpeckle letterSpeckle) =>
            {
               IDeserializer dummySerializer;
               // The full letter is loaded inside the batch transaction to read its message.
               Letter letter = transaction.LoadSheaf(letterSpeckle.StorehouseKey, "Posts", typeof(Letter), SheafLocks.None, out dummySerializer) as Letter;

               // Messages are cached by locator because the text is built after all batches
               // finish, when the batch transactions are already closed.
               letterMessages.Add(letterSpeckle.StorehouseKey, letter.Message.Trim());

               // Speckles accumulate across all batches in page order, and that order is the
               // numbering order of the output.
               sortedLetterSpeckles.Add(letterSpeckle);

               letterCounter = checked(letterCounter + 1);
               processedPerBatch = checked(processedPerBatch + 1);

               // For example, with 250 letters, after a first batch of 100 and 30 letters into the
               // second, progress reports 130 / 250 = 0.52.
               if (lop != null)lop.Progress((double)checked(totalProcessed + processedPerBatch) / (double)lettersCount, null);
            });

            // The numbering restarts at 1 for the output. The earlier increments inside the
            // callback do not affect the text.
            letterCounter = 1;
            foreach (LetterSpeckle letterSpeckle in sortedLetterSpeckles)
            {
               // The account is found by the letter speckle's local and remote fingerprints, and a
               // null result leaves the alias slot empty.
               AccountOrRequestSpeckle accountSpeckle = accounts.FindByUpnFingerprints(letterSpeckle.LocalUpnFingerprint, letterSpeckle.RemoteUpnFingerprint);
               string accountAliasTextualForm = accountSpeckle?.AliasTextualForm;

               // For example: "#1, <time>: Alice -> Bob (alias)" on one line, then the message,
               // then a blank line. A missing account leaves the alias slot empty.
               string letterAsText = string.Format(GetLettersAsTextTemplate, letterCounter, letterSpeckle.LastProcessingAttempt.Time,
                  letterSpeckle.InitiatorEntityName, letterSpeckle.RecipientEntityName, accountAliasTextualForm, letterMessages[letterSpeckle.StorehouseKey]);
               lettersAsTextBuilder.Append(letterAsText);
               letterCounter = checked(letterCounter + 1);
            }

            if (lop != null)lop.Progress(1.0, null);
         }
         finally
         {
            lettersAsText = lettersAsTextBuilder.ToString();
            processed = totalProcessed;
         }
      }

      /// <summary>
      /// Stores a new letter, a signed SendLetterActionRequest carrying it and the sender's client
      /// progress, all in one transaction. It returns the request locator and gives the letter
      /// locator through the out parameter.
      /// </summary>
      public static Locator QueueSendLetter(IStorehouseProvider storehouseProvider, Locator localUpnFingerprint, Locator remoteUpnFingerprint,
         PrivateIdentity localIdentity, IIdentityPublisher remoteIdentity, int actionRequestValidity, string message, string emoticonSymbol, AttachedFileNames attachedFileNames, bool isTransient,
         MacAlg macAlg, IAsymmSigningPaddingAlg asymmSigningPaddingAlg, ISerializer serializer, out Locator letterLocator)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(localUpnFingerprint, nameof(localUpnFingerprint));
         ValidationUtils.ObjectHasContent(remoteUpnFingerprint, nameof(remoteUpnFingerprint));
         ValidationUtils.ObjectHasContent(localIdentity, nameof(localIdentity));
         ValidationUtils.ObjectHasContent(remoteIdentity, nameof(remoteIdentity));
         ValidationUtils.TextHasContent(message, nameof(message));
         ValidationUtils.ObjectHasContent(macAlg, nameof(macAlg));
         ValidationUtils.ObjectHasContent(asymmSigningPaddingAlg, nameof(asymmSigningPaddingAlg));
         ValidationUtils.ObjectHasContent(serializer, nameof(serializer));

         // The sender fingerprint must match the signing identity, or the recipient could not
         // verify the letter against the sender's tally.
         if (!localUpnFingerprint.Equals(localIdentity.Upn.Fingerprint))
         {
            throw new ValidationException("The UPN fingerprint of the sender is different than the UPN fingerprint of the identity of the local peer.",
               null, null,
               new ExceptionDetail("Sender UPN fingerprint", localUpnFingerprint), new ExceptionDetail("Local identity UPN fingerprint", localIdentity.Upn.Fingerprint));
         }

         // Each attachment is checked before the transaction opens, so a folder rejects the whole
         // letter without touching the store.
         foreach (AttachedFileName attachedFileName in attachedFileNames)
         {
            // This test rejects only folders. A name that does not exist at all passes it.
            if (Directory.Exists(attachedFileName.AbsoluteFileName))
            {
               throw new ValidationException("Folders may not be attached to a letter.",
                  null, null,
                  new ExceptionDetail("File name", attachedFileName.AbsoluteFileName));
            }
         }
         // The media and image flags are worked out from the names and stored on the letter.
         bool hasMedia = attachedFileNames.HasMediaFiles();
         bool hasImage = attachedFileNames.HasImageFile();

         LogManager logManager = LogManager.DebugStartMethod(MethodBase.GetCurrentMethod());
         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            // The same hash serializer is given to both the letter and the request.
            IHashSerializer hashSerializer = serializer.GetHashSerializer(false);

            // The new locator is both the letter's instance locator and the out value.
            letterLocator = CryptoUtils.GetLocator(0);
            Letter letter = new Letter(letterLocator, macAlg, asymmSigningPaddingAlg, hashSerializer, localUpnFingerprint, message, emoticonSymbol, isTransient, remoteUpnFingerprint, new AttachedFiles(attachedFileNames), hasMedia, hasImage);
            // Transient letters are stored unsigned. Only the action request that carries them is
            // signed.
            if (!letter.IsTransient)
            {
               letter.Sign(localIdentity);
            }
            transaction.AddSheaf(letter, "Posts");

            SolitaryIdentityPublisher solitaryRemoteIdentity = CoreDocumentsUtils.GetSolitaryIdentity(remoteIdentity);
            // actionRequestValidity is passed on as the request's validity, and the recipient UPN
            // comes from the remote identity, not from remoteUpnFingerprint.
            SendLetterActionRequest actionRequest = new SendLetterActionRequest(CryptoUtils.GetLocator(0), macAlg, asymmSigningPaddingAlg, hashSerializer, localUpnFingerprint, solitaryRemoteIdentity.Identity.Upn, actionRequestValidity, 0, letter);
            actionRequest.Sign(localIdentity);
            transaction.AddSheaf(actionRequest, "ActionRequestsToSend");

            // The client progress refers to the letter's locator, and DeleteLetterSheafs later
            // finds progresses through that reference.
            ActionClientProgress senderProgress = new ActionClientProgress(CryptoUtils.GetLocator(0), actionRequest.InitiatorUpnFingerprint, actionRequest.RecipientUpnFingerprint, letter.InstanceLocator, actionRequest.GetType().FullName, actionRequest.InstanceLocator, actionRequest.DocumentExpirationTime, actionRequest.ClientProgressIsPermanent);
            transaction.AddSheaf(senderProgress, "ActionProgresses");

            transaction.Commit();
            return actionRequest.InstanceLocator;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
         finally
         {
            LogManager.DebugEndMethod(logManager);
         }
      }

      /// <summary>
      /// Lets the sender save one of their letters as an envelope encrypted to the recipient,
      /// either as a .vasymm file or in steganographic form under any other extension. It returns
      /// false when the dialog is cancelled and true after writing.
      /// </summary>
      public static bool ExportLetter(IStorehouseProvider storehouseProvider, AlgorithmPool algorithmPool, Locator letterLocator, bool exportObfuscated)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(algorithmPool, nameof(algorithmPool));
         ValidationUtils.ObjectHasContent(letterLocator, nameof(letterLocator));

         string fileName;
         if (exportObfuscated)
         {
            if (!ControlsUtils.ShowSaveFileDialog("Export Obfuscated Letter", null, "All files (*)|*", null, null, true, out fileName))
            {
               return false;
            }
         }
         else
         {
            DateTime utcNow = DateTime.UtcNow;
            // The suggested name is the local export time followed by a text form of the letter
            // locator. For example, "20240102030405-" followed by the locator text.
            string exportedFileName = string.Format(ExportedLetterFileNameTemplate, utcNow.ToLocalTime().ToString("yyyyMMddHHmmss"), TextUtils.ArrayToText32(letterLocator.Value, 0, null));
            if (!ControlsUtils.ShowSaveFileDialog("Export Letter", ".vasymm", FileExtensions.AsymmEncryptedDocumentFilter, null, exportedFileName, true, out fileName))
            {
               return false;
            }
         }

         // Path.GetExtension includes the leading dot, which matches the literal it is compared
         // with.
         string fileExtension = Path.GetExtension(fileName);
         // A steganographic export must not use the standard extension, because ImportLetter
         // chooses the decoding path from the extension alone. Such a file would be read back as a
         // plain encrypted envelope.
         if (exportObfuscated && TextUtils.Equals(fileExtension, ".vasymm"))
         {
            throw new ValidationException(string.Format("A letter to export in obfuscated form may not have the standard file extension \"{0}\".", ".vasymm"));
         }

         // The letter is loaded only after a file name has been chosen, in its own transaction;
         // the recipient tally is read in another one.
         Letter letter = LoadLetter(storehouseProvider, letterLocator);
         ValidationUtils.ObjectHasContent(letter, nameof(letter));
         // Only letters without attached files can be exported, since the envelope carries the
         // letter sheaf alone.
         if (letter.HasAttachedFiles)
         {
            throw new ValidationException("Can't export the letter because it has attached files.");
         }

         // The letter's recipient must be a remote tally, which holds only when the local peer
         // sent the letter. For an inbound letter the recipient is a vault, the lookup returns
         // null, and the export is refused.
         Tally recipientTally = LoadTallyByUpnFingerprint(storehouseProvider, letter.RecipientUpnFingerprint);
         if (recipientTally == null)
         {
            throw new ValidationException("Can't export the letter because you are not the sender.");
         }
         // These calls throw if the letter or the recipient tally has expired. Their return values
         // are ignored on purpose.
         KernelUtils.HasExpired(letter, 0, true);
         KernelUtils.HasExpired(recipientTally, 0, true);

         MacAlg macAlg = algorithmPool.GetMacAlg();
         CompressionAlg compressionAlg = algorithmPool.GetCompressionAlg();
         SymmAlg symmEncryptionAlg = algorithmPool.GetSymmAlg();
         IAsymmEncryptionPaddingAlg asymmEncryptionPadding = algorithmPool.GetAsymmEncryptionPadding();
         AsymmEncryptedEnvelope envelope = new AsymmEncryptedEnvelope(CryptoUtils.GetLocator(0), macAlg, compressionAlg, symmEncryptionAlg, asymmEncryptionPadding);
         // The algorithms and the encrypted block size all come from the pool, so the envelope's
         // format follows the pool's settings.
         envelope.EncryptedDocumentBlockSize = algorithmPool.GetExportedDocumentEnvelopeEncryptedDocumentBlockSize();
         envelope.EncryptableDocument = letter;
         ISerializer serializerForExport = algorithmPool.GetSerializerForExport();

         if (exportObfuscated)
         {
            Upn upn = recipientTally.RemoteUpn;
            // The steganographic algorithm comes from the recipient UPN's algorithm set.
            SteganographicAlg steganographicAlg = upn.UpnAlg.SteganographicAlg;
            // The envelope is encrypted to the recipient tally's identity, so only that peer can
            // decrypt it, and the sender can't.
            byte[] envelopeBuffer = envelope.SaveToBuffer(null, recipientTally.ProcessingIdentity, serializerForExport);
            // The disguise is keyed with the recipient UPN's symmetric key and fingerprint.
            // SteganographicReveal must use the same disalignment zenith from the pool, or the
            // file can't be recovered.
            byte[] obfuscatedEnvelopeBuffer = steganographicAlg.Obfuscate(envelopeBuffer, upn.SymmEncryptionKey, upn.Fingerprint.Value, algorithmPool.GetExportedDocumentSteganographicDisalignmentSizeZenith());
            // File.WriteAllBytes creates the chosen file or overwrites an existing one.
            File.WriteAllBytes(fileName, obfuscatedEnvelopeBuffer);
         }
         else
         {
            envelope.SaveToFile(fileName, null, recipientTally.ProcessingIdentity, serializerForExport);
         }

         if (exportObfuscated)
         {
            TooltipWindow.ShowTooltip("The letter was exported in OBFUSCATED form.");
         }
         else
         {
            TooltipWindow.ShowTooltip();
         }

         return true;
      }

      /// <summary>
      /// Every UPN that every vault generates is tried in turn, and the first successful reveal
      /// wins. The cost grows with vaults times UPNs, and the UPN that matched is returned to the
      /// caller.
      /// </summary>
      public static byte[] SteganographicReveal(Sheafs vaults, byte[] obfuscatedDocument, AlgorithmPool algorithmPool, out Upn recipientUpn)
      {
         ValidationUtils.ObjectHasContent(obfuscatedDocument, nameof(obfuscatedDocument));
         ValidationUtils.ObjectHasContent(algorithmPool, nameof(algorithmPool));
         // With no vaults, no key could reveal the document, so the method fails at once instead
         // of looping over nothing.
         if (vaults == null || vaults.Count <= 0)
         {
            throw new ValidationException("The document can't be steganographically revealed because there are no recipient vaults.");
         }

         foreach (Vault vault in vaults)
         {
            foreach (Upn upn in vault.GenerateUpns())
            {
               // A null result means this UPN did not reveal the document, and the loop goes on.
               // Exceptions are not caught here, so one ends the search.
               byte[] document = SteganographicAlg.Reveal(obfuscatedDocument, upn, algorithmPool.GetExportedDocumentSteganographicDisalignmentSizeZenith());
               if (document != null)
               {
                  recipientUpn = upn;
                  return document;
               }
            }
         }
         throw new ValidationException("The document can't be steganographically revealed.");
      }

      /// <summary>
      /// Imports one exported letter file within the caller's transaction. It reveals the file if
      /// needed, decrypts it with the local private identities, checks the sender tally, expiry and
      /// signature, sets the Main flag and stores the letter with a completed service progress,
      /// returning the letter locator.
      /// </summary>
      public static Locator ImportLetter(IStorehouseTransaction transaction, Sheafs vaults, string fileName, AlgorithmPool algorithmPool)
      {
         ValidationUtils.ObjectHasContent(transaction, nameof(transaction));
         ValidationUtils.TextHasContent(fileName, nameof(fileName));
         ValidationUtils.ObjectHasContent(algorithmPool, nameof(algorithmPool));

         Letter letter;
         // Any extension other than the standard encrypted one is treated as a steganographic
         // file. It has to be revealed with one of the local vaults' UPNs before it can be
         // decrypted.
         if (!TextUtils.Equals(Path.GetExtension(fileName), ".vasymm"))
         {
            byte[] obfuscatedDocument = FileUtils.Read(fileName, true);
            Upn upn;
            byte[] document = SteganographicReveal(vaults, obfuscatedDocument, algorithmPool, out upn);
            // includeSheafs is true and no decryptor sheaf is passed, which satisfies
            // LoadAsymmEncryptedDocument's rule that exactly one of the two sources of private
            // identities is used.
            letter = LoadAsymmEncryptedDocument(transaction, document, fileName, true, null, typeof(Letter)) as Letter;
         }
         else
         {
            // A .vasymm file is decrypted directly. LoadAsymmEncryptedDocument returns only a
            // document assignable to Letter or throws, so the cast never yields null here.
            letter = LoadAsymmEncryptedDocument(transaction, fileName, true, null, typeof(Letter)) as Letter;
         }

         // The sender must already be known locally as a tally, because its identity is needed to
         // check the letter's signature. A letter from an unknown peer is rejected.
         Tally senderTally = LoadTallyByUpnFingerprint(transaction, letter.InitiatorUpnFingerprint);
         if (senderTally == null)
         {
            throw new ValidationException("Can't import the letter because the tally is missing. It's possible that you are not the intended recipient.",
               null, null,
               new ExceptionDetail("Sender UPN fingerprint", letter.InitiatorUpnFingerprint));
         }
         // The true argument makes these calls throw on expiry rather than return a flag, so an
         // expired letter or tally aborts the import.
         KernelUtils.HasExpired(letter, 0, true);
         KernelUtils.HasExpired(senderTally, 0, true);

         // Transient letters are never signed when queued, so they carry no signature to verify.
         if (!letter.IsTransient)
         {
            // The signature is checked against the sender tally's identity.
            letter.VerifySignature(senderTally.ProcessingIdentity);
         }

         // Imported letters always land under the Main flag, whatever flag they carried when they
         // were exported.
         letter.Flag = PostFlags.Main.ToString();

         // Importing the same file twice is idempotent. An identical stored letter is left as it
         // is, but a different sheaf stored under the same locator is a fatal conflict.
         SheafExistenceModes letterExistence = transaction.SheafExists(letter, "Posts");
         switch (letterExistence)
         {
            case SheafExistenceModes.Equal:
               return letter.InstanceLocator;

            case SheafExistenceModes.Different:
               throw new FatalCrossServiceException("A different sheaf with the letter's locator already exists.",
                  null, null, new ExceptionDetail("Letter locator", letter.InstanceLocator));

            case SheafExistenceModes.None:
               // A completed service progress is recorded next to the letter, so it lists as
               // received just like a letter delivered over the network.
               ActionServiceProgress receiverProgress = new ActionServiceProgress(CryptoUtils.GetLocator(0), letter.InitiatorUpnFingerprint, letter.RecipientUpnFingerprint, letter.InstanceLocator, typeof(SendLetterActionRequest).FullName, null);
               // The attempt is marked Completed with no further detail.
               ActionLastProcessingAttempt processingAttempt = new ActionLastProcessingAttempt(ActionProcessingStates.Completed, null, null);
               receiverProgress.UpdateLastProcessingAttempt(processingAttempt);
               transaction.AddSheaf(letter, "Posts");
               transaction.AddSheaf(receiverProgress, "ActionProgresses");
               return letter.InstanceLocator;

            default:
               // Any other existence value is treated as unhandled and throws.
               throw ValidationUtils.Unhandled((object)letterExistence, nameof(letterExistence));
         }
      }

      /// <summary>
      /// Single-file import in which collecting the vaults and importing share one transaction,
      /// committed at the end.
      /// </summary>
      public static Locator ImportLetter(IStorehouseProvider storehouseProvider, string fileName, AlgorithmPool algorithmPool)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));

         IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();
         try
         {
            Sheafs vaults = CollectVaults(transaction);
            Locator letterLocator = ImportLetter(transaction, vaults, fileName, algorithmPool);
            transaction.Commit();
            return letterLocator;
         }
         catch (Exception e)
         {
            transaction.Rollback();
            throw e.PreserveStackTrace();
         }
      }

      public static void ImportLetters(IStorehouseProvider storehouseProvider, string[] fileNames, LongOperationProgress lop, AlgorithmPool algorithmPool, out int importedCount)
      {
         ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));
         ValidationUtils.ObjectHasContent(fileNames, nameof(fileNames));

         if (lop != null)lop.Progress(0.0, null);

         // The variable is declared outside the try so that the catch can roll back whichever
         // batch is open.
         IStorehouseTransaction transaction = null;
         try
         {
            // importedCount is assigned at the start of the try; as an out parameter it must hold
            // a value before any normal return.
            importedCount = 0;
            // The vaults are read once, in their own transaction, before any batch starts, so
            // every file is revealed against the same set of vaults even though each batch commits
            // separately.
            Sheafs vaults = CollectVaults(storehouseProvider);
            // Duplicate file names collapse here, and the progress ratio is based on the distinct
            // count, not on the length of fileNames. For example, five names with one repeated
            // give four imports and a denominator of 4.
            Strings distinctFileNames = new Strings(fileNames);
            int fileNamesDistinctCount = distinctFileNames.Count;
            int counter = 0;
            int countPerBatch = 0;
            foreach (string fileName in distinctFileNames)
            {
               // A new transaction opens on every multiple of ImportLettersBatchSize, counting
               // from zero. With 45 distinct files and a batch size of 20, the batches hold 20, 20
               // and 5 files.
               if (counter % ImportLettersBatchSize == 0)
               {
                  transaction = storehouseProvider.CreateTransaction();
                  countPerBatch = 0;
               }

               ImportLetter(transaction, vaults, fileName, algorithmPool);

               counter = checked(counter + 1);
               countPerBatch = checked(countPerBatch + 1);

               // A full batch is committed and the transaction is set to null, so the trailing
               // commit after the loop only runs for a partial last batch. With exactly 40 files,
               // nothing is left to commit after the loop.
               if (counter % ImportLettersBatchSize == 0)
               {
                  transaction.Commit();
                  transaction = null;

                  // importedCount grows only after a commit succeeds. If a later batch fails, the
                  // earlier batches stay imported, and the out value still holds the last value it
                  // was given.
                  importedCount = checked(importedCount + countPerBatch);

                  if (lop != null)
                  {
                     // For example, after the first batch of 20 out of 45 distinct files, progress
                     // reports 20 / 45, about 0.44.
                     double progress = (double)importedCount / (double)fileNamesDistinctCount;
                     lop.Progress(progress, null);
                  }
               }
            }
            if (transaction != null)
            {
               transaction.Commit();
               // The final partial batch is counted after its commit but gets no progress call of
               // its own; the 1.0 after the try covers it.
               importedCount = checked(importedCount + countPerBatch);
            }
         }
         catch (Exception e)
         {
            // Only the open batch is rolled back. Batches already committed are kept, so a failure
            // part way through leaves a partial import.
            if (transaction != null)
            {
               transaction.Rollback();
            }
            throw e.PreserveStackTrace();
         }

         if (lop != null)lop.Progress(1.0, null);
      }
   }
}
