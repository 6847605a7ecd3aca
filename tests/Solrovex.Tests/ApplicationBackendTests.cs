/*
 * Tests the storehouse jobs behind the program's windows against two real storehouse files. A
 * lazily built pair of peers is shared by every fact, so the letters, flags and deletions one fact
 * leaves in Alice's storehouse are still there for the other. Private helpers take the job steps
 * that sit around a dialog: exporting a presenter and adding it as an account on the other side,
 * and exporting a letter as a plain or hidden envelope. The theory needs no storehouse and checks
 * only the tray tooltip text.
 */
using System;
using System.IO;
using System.Linq;
using Solrovex.ActionProcessor;
using Solrovex.ApplicationBackend;
using Solrovex.ApplicationDocuments;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.Serialization;
using Solrovex.Storehouse;
using Xunit;

namespace Solrovex.Tests
{
    /// <summary>
    /// ApplicationBackendStorehouse's jobs on the MsSqlCe storehouses of two peers, Alice and Bob, each holding its
    /// vault and an account made from the other's exported presenter, with the algorithms of AlgorithmPool.
    /// The program's file and confirmation dialogs are WPF, which Mono lacks: where a job opens one (ExportPresenter,
    /// AddAccountWithFile, ExportLetter, DeleteLetter), the test does the job's work around it on the file the user picks.
    /// </summary>
    public class ApplicationBackendTests
    {
        /// <summary>
        /// Realm that each peer's vault sheaf is added under when the peer is built.
        /// </summary>
        private const string Vaults = "ProcessingIdentityContainers";
        /// <summary>
        /// Every algorithm, padding and serializer comes from this one pool, so presenters,
        /// envelopes and letters made by one peer can be read by the other.
        /// </summary>
        private static readonly AlgorithmPool Pool = AlgorithmPool.Instance;

        /// <summary>
        /// One participant: its generated vault, its own storehouse, and the locator of its account
        /// holding the other peer's presenter.
        /// </summary>
        private sealed class Peer
        {
            public readonly Vault Vault;
            public readonly IStorehouseProvider Provider;
            /// <summary>
            /// Not readonly: it can only be set once both peers exist, because the account is made
            /// from the other peer's stored vault.
            /// </summary>
            public Locator AccountLocator;

            // As ImBackendStorehouse.AddVault: the generated vault is added to the storehouse.
            public Peer(Vault vault)
            {
                Vault = vault;
                // A fresh file name per peer, so Alice and Bob never share a storehouse.
                Provider = TestStorehouse.Create(TestStorehouse.NewFileName(), "APassword123");
                // Run takes a function with a result, hence the 0 returned after adding the vault.
                TestStorehouse.Run(Provider, t => { t.AddSheaf(vault, Vaults); return 0; });
            }
        }

        /// <summary>
        /// Built on first use by either fact and then reused. Both peers are created before any
        /// account, since each account needs the other's vault already stored; Alice's account then
        /// holds Bob's presenter and Bob's holds Alice's.
        /// </summary>
        private static readonly Lazy<Peer[]> Peers = new Lazy<Peer[]>(() =>
        {
            Peer alice = new Peer(DocumentTests.Alice.Value), bob = new Peer(DocumentTests.Bob.Value);
            alice.AccountLocator = AddAccountWithPresenterOf(alice, bob);
            bob.AccountLocator = AddAccountWithPresenterOf(bob, alice);
            return new[] { alice, bob };
        });

        /// <summary>
        /// A new folder per call under the temp path, named "ab-" plus 32 hex digits, so exported
        /// files never overwrite each other.
        /// </summary>
        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ab-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // ExportPresenter (the vault and its photo read, the presenter saved where the save dialog points), then
        // AddAccountWithFile (the file the open dialog gives loaded and added to the vault, pre-approved).
        private static Locator AddAccountWithPresenterOf(Peer to, Peer from)
        {
            // The vault is read back from the exporting peer's storehouse, as the export job does,
            // not taken from the in-memory Peer.
            var vault = ApplicationBackendStorehouse.LoadVault(from.Provider, from.Vault.InstanceLocator);
            var presenter = vault.GetPresenter(CryptoUtils.GetLocator(0), Pool.GetMacAlg(), Pool.GetAsymmSigningPadding(),
                ApplicationBackendStorehouse.LoadPhoto(from.Provider, vault.LocalUpnFingerprint), true, Pool.GetHashSerializer(false));
            // Named after the exporter, for example "Bob Example.vpresenter".
            var fileName = Path.Combine(NewFolder(), vault.EntityName + ".vpresenter");
            Pool.GetSerializerForExport().SaveToFile(presenter, null, fileName);

            // Reading the file back makes the account come from what the export serializer wrote,
            // not from the in-memory presenter.
            var loaded = (Presenter)SerializationUtils.LoadFromFile(fileName, typeof(Presenter), out _);
            // Returns the locator of the new account in the importing peer's storehouse.
            return ActionProcessorStorehouseUtils.AddAccountFromPresenter(to.Provider, to.Vault.InstanceLocator, loaded, null, TallyApprovals.PreApproved, null);
        }

        // ExportLetter once its save dialog has given the file name.
        private static string ExportLetter(IStorehouseProvider provider, Locator letterLocator, bool exportObfuscated)
        {
            // The letter's recipient fingerprint finds the tally, which gives the recipient's
            // processing identity used to encrypt and, for the hidden form, the recipient's UPN.
            var letter = ApplicationBackendStorehouse.LoadLetter(provider, letterLocator);
            var tally = ApplicationBackendStorehouse.LoadTallyByUpnFingerprint(provider, letter.RecipientUpnFingerprint);
            var envelope = new AsymmEncryptedEnvelope(CryptoUtils.GetLocator(0), Pool.GetMacAlg(), Pool.GetCompressionAlg(), Pool.GetSymmAlg(), Pool.GetAsymmEncryptionPadding());
            envelope.EncryptedDocumentBlockSize = Pool.GetExportedDocumentEnvelopeEncryptedDocumentBlockSize();
            envelope.EncryptableDocument = letter;
            // The extension follows the export form: ".png" for the hidden one, ".vasymm" for the
            // plain envelope.
            var fileName = Path.Combine(NewFolder(), exportObfuscated ? "letter.png" : "letter.vasymm");
            if (exportObfuscated)
            {
                // Hidden form: the envelope is saved to a buffer, then hidden by the recipient
                // UPN's steganographic algorithm, keyed with that UPN's symmetric key and
                // fingerprint, and the result written as raw bytes.
                var upn = tally.RemoteUpn;
                var buffer = envelope.SaveToBuffer(null, tally.ProcessingIdentity, Pool.GetSerializerForExport());
                File.WriteAllBytes(fileName, upn.UpnAlg.SteganographicAlg.Obfuscate(buffer, upn.SymmEncryptionKey, upn.Fingerprint.Value, Pool.GetExportedDocumentSteganographicDisalignmentSizeZenith()));
            }
            else
                envelope.SaveToFile(fileName, null, tally.ProcessingIdentity, Pool.GetSerializerForExport());
            return fileName;
        }

        /// <summary>
        /// Counts the speckles of the given type and of every type derived from it in one realm.
        /// </summary>
        private static int Count(IStorehouseProvider provider, Type type, string realm) =>
            TestStorehouse.Run(provider, t => t.CountSpeckles(PortableTypes.FindAllDerived(type), null, realm));

        [Fact]
        public void VaultsAreListedAndAccountsAddedFromExportedPresenters()
        {
            Peer alice = Peers.Value[0], bob = Peers.Value[1];

            // Exactly one vault is listed, and its key is the locator of the vault added when
            // Alice was built.
            var speckle = Assert.Single(ApplicationBackendStorehouse.CollectVaultSpeckles(alice.Provider).Cast<VaultSpeckle>());
            Assert.True(speckle.StorehouseKey.Equals(alice.Vault.InstanceLocator));
            Assert.Equal("Alice Example", speckle.EntityName);
            var vault = Assert.IsType<Vault>(Assert.Single(ApplicationBackendStorehouse.CollectVaults(alice.Provider).Cast<ISheaf>()));
            Assert.True(vault.LocalUpnFingerprint.Equals(alice.Vault.LocalUpnFingerprint));

            // Exactly one account: the one made from Bob's presenter, so no other account or
            // request may be left by the letters fact.
            var account = Assert.Single(ApplicationBackendStorehouse.CollectAccountAndRequestSpeckles(alice.Provider).Cast<AccountOrRequestSpeckle>());
            Assert.True(account.StorehouseKey.Equals(alice.AccountLocator));
            Assert.Equal(("Alice Example", "Bob Example", TallyApprovals.PreApproved), (account.LocalEntityName, account.RemoteEntityName, account.Approval));
            Assert.True(account.RemoteUpnFingerprint.Equals(bob.Vault.LocalUpnFingerprint));
            // Bob's side is checked through his own account: its tally's remote UPN must be
            // Alice's.
            ApplicationBackendStorehouse.LoadVaultTally(bob.Provider, bob.AccountLocator, out var bobVault, out var aliceTally);
            Assert.True(aliceTally.RemoteUpn.Fingerprint.Equals(alice.Vault.LocalUpnFingerprint));
            Assert.Equal("Bob Example", bobVault.EntityName);

            // A Red peer is not blocked (PeerDocumentsConsts.NotBlockedAccountTallyApprovalMin) and gets the vault's
            // presenter; a Suspended one gets none.
            TestStorehouse.Run(alice.Provider, t => ActionProcessorStorehouseUtils.GetPresenter(t, Pool.GetMacAlg(), Pool.GetAsymmSigningPadding(), alice.Vault, TallyApprovals.Red, Pool.GetHashSerializer(false)));
            // Suspended is below the approval at which the presenter is given, so the call fails
            // with FatalCrossServiceException.
            Assert.Throws<FatalCrossServiceException>(() => TestStorehouse.Run(alice.Provider, t => ActionProcessorStorehouseUtils.GetPresenter(t, Pool.GetMacAlg(), Pool.GetAsymmSigningPadding(), alice.Vault, TallyApprovals.Suspended, Pool.GetHashSerializer(false))));

            // A vault's own presenter makes no account.
            Assert.ThrowsAny<ValidationException>(() => AddAccountWithPresenterOf(alice, alice));
        }

        [Fact]
        public void LettersAreQueuedListedFlaggedDeletedExportedAndImported()
        {
            Peer alice = Peers.Value[0], bob = Peers.Value[1];
            var provider = alice.Provider;
            // The backend takes flags by name, so the enum names are used as the realm texts.
            const string Main = nameof(PostFlags.Main), Archive = nameof(PostFlags.Archive), Favorite = nameof(PostFlags.Favorite);

            // As LettersModel.DraftQueueSendLetter, with the account's vault and tally.
            ApplicationBackendStorehouse.LoadVaultTally(provider, alice.AccountLocator, out var vault, out var tally);
            // Queues "Letter 0" to "Letter 4" from Alice to Bob; each one also queues a
            // SendLetterActionRequest, hence 5 counted in ActionRequestsToSend.
            var letters = Enumerable.Range(0, 5).Select(i =>
            {
                ApplicationBackendStorehouse.QueueSendLetter(provider, vault.LocalUpnFingerprint, tally.RemoteUpn.Fingerprint, vault.ProcessingIdentity, tally.ProcessingIdentity,
                    tally.ActionRequestValidity, "Letter " + i, "Smile", new AttachedFileNames(), false, Pool.GetMacAlg(), Pool.GetAsymmSigningPadding(), Pool.GetSerializer(), out var letterLocator);
                return letterLocator;
            }).ToList();
            Assert.Equal(5, ApplicationBackendStorehouse.CountLetterSpeckles(provider, Main));
            Assert.Equal(5, Count(provider, typeof(SendLetterActionRequest), "ActionRequestsToSend"));

            // Two pages of two: the first call gives Letter 4 and 3, the second Letter 2 and 1, so
            // Letter 0 is on neither.
            var paging = new CollectPaging(true, 0, 2);
            var newest = ApplicationBackendStorehouse.CollectLetterSpeckles(provider, Main, true, paging, null).Cast<LetterSpeckle>().ToList();
            var next = ApplicationBackendStorehouse.CollectLetterSpeckles(provider, Main, false, paging, null).Cast<LetterSpeckle>().ToList();
            Assert.Equal(new[] { "Letter 4", "Letter 3", "Letter 2", "Letter 1" }, newest.Concat(next).Select(l => l.MessageSummary));
            var alias = ApplicationBackendStorehouse.LoadAccountOrRequestSpeckle(provider, alice.AccountLocator).AliasTextualForm;
            Assert.All(newest.Concat(next), l => Assert.Equal((LocalPeerDirections.Outbound, "Alice Example", "Bob Example", alias), (l.LocalPeerDirection, l.InitiatorEntityName, l.RecipientEntityName, l.AccountAliasTextualForm)));
            // Queuing records a processing attempt on the letter straight away.
            Assert.NotNull(newest[0].LastProcessingAttempt);

            // Letter 0 leaves Main for Favorite, so moving Main to Archive updates only the other
            // four: Main 0, Archive 4, Favorite 1.
            ApplicationBackendStorehouse.UpdatePostFlag(provider, letters[0], Favorite);
            ApplicationBackendStorehouse.UpdatePostsFlag(provider, Main, Archive, typeof(Letter), null, out var updated);
            Assert.Equal(4, updated);
            Assert.Equal((0, 4, 1), (ApplicationBackendStorehouse.CountLetterSpeckles(provider, Main), ApplicationBackendStorehouse.CountLetterSpeckles(provider, Archive), ApplicationBackendStorehouse.CountLetterSpeckles(provider, Favorite)));

            // The accounts list holds a pending account request too (to a typed-in UPN whose text sorts first): the
            // letters' accounts are found past it.
            var upn = new Upn(Pool.GetUpnAlg(AlgorithmSecurityLevel.Normal), 4201, new byte[16]);
            var request = ApplicationBackendStorehouse.QueueCreateAccount(provider, vault.ProcessingIdentity, upn, null, TallyApprovals.UserApproved, new AlternativePeerAddress(),
                Pool.GetMacAlg(), Pool.GetAsymmSigningPadding(), Pool.GetHashSerializer(false));
            // The request is deleted right after the text is built, so the account list holds only
            // the one account again for the other fact.
            ApplicationBackendStorehouse.GetLettersAsText(provider, Archive, ApplicationBackendStorehouse.CollectAccountAndRequestSpeckles(provider), null, out var text, out var processed);
            ApplicationBackendStorehouse.DeleteAccountRequest(provider, request, new DummyActionServiceManager(), new DummyActionClientManager());
            Assert.Equal(4, processed);
            // Each archived letter appears once with its header line, message and blank line;
            // entries are numbered from "#1, ".
            for (var i = 1; i <= 4; i++)
                Assert.Contains(string.Format(": Alice Example -> Bob Example ({0})\nLetter {1}\n\n", alias, i), text);
            Assert.StartsWith("#1, ", text);
            Assert.Contains("#4, ", text);

            var deletedLocators = new Locators();
            // Main holds no letter at this point, and deleting from it must fail validation.
            Assert.ThrowsAny<ValidationException>(() => ApplicationBackendStorehouse.DeleteLetters(provider, Main, null, null, new DummyActionServiceManager(), new DummyActionClientManager(), out _));
            // The callback collects each deleted letter's locator; they must be exactly letters 1
            // to 4.
            ApplicationBackendStorehouse.DeleteLetters(provider, Archive, l => deletedLocators.Add(l), null, new DummyActionServiceManager(), new DummyActionClientManager(), out var deleted);
            Assert.Equal(4, deleted);
            Assert.Equal(letters.Skip(1).OrderBy(l => l.ToString()), deletedLocators.Cast<Locator>().OrderBy(l => l.ToString()));
            Assert.Equal(0, ApplicationBackendStorehouse.CountLetterSpeckles(provider, Archive));
            // Send requests drop from 5 to 1, and one action progress is left.
            Assert.Equal(1, Count(provider, typeof(SendLetterActionRequest), "ActionRequestsToSend"));
            Assert.Equal(1, Count(provider, typeof(ActionProgress), "ActionProgresses"));

            // The remaining letter goes to Bob by file: it lands under Main in his storehouse, once however often it is
            // imported, and only Bob can open it.
            var exported = ExportLetter(provider, letters[0], false);
            // Alice's own storehouse must refuse the letter she exported to Bob.
            Assert.ThrowsAny<ValidationException>(() => ApplicationBackendStorehouse.ImportLetter(provider, exported, Pool));
            // Importing plain and then hidden returns the same locator both times, and Bob's Main
            // still lists a single letter.
            Assert.True(letters[0].Equals(ApplicationBackendStorehouse.ImportLetter(bob.Provider, exported, Pool)));
            Assert.True(letters[0].Equals(ApplicationBackendStorehouse.ImportLetter(bob.Provider, ExportLetter(provider, letters[0], true), Pool)));
            var received = Assert.Single(ApplicationBackendStorehouse.CollectLetterSpeckles(bob.Provider, Main, true, new CollectPaging(true, 0, 10), null).Cast<LetterSpeckle>());
            Assert.Equal((LocalPeerDirections.Inbound, "Alice Example", "Bob Example", "Letter 0"), (received.LocalPeerDirection, received.InitiatorEntityName, received.RecipientEntityName, received.MessageSummary));
            // An imported letter shows as already processed, with a Completed attempt.
            Assert.Equal(ActionProcessingStates.Completed, received.LastProcessingAttempt.ProcessingState);
            // The signature is checked against the processing identity Bob's tally holds for
            // Alice.
            ApplicationBackendStorehouse.LoadLetter(bob.Provider, letters[0]).VerifySignature(ApplicationBackendStorehouse.LoadTallyOfAccount(bob.Provider, bob.AccountLocator).ProcessingIdentity);
        }

        // As ApplicationModel.SetNotification and NotifyOnStart, which pass whether an alternative peer address
        // will be accepted (PNRP's global cloud) as the last argument.
        [Theory]
        [InlineData(ApplicationNotifications.Standard, true, "All UPNs and services are started")]
        [InlineData(ApplicationNotifications.Standard, false, "All UPNs and services are started (No Internet PNRP)")]
        [InlineData(ApplicationNotifications.ErrorsUpn, true, "At least 1 UPN / service is not started")]
        [InlineData(ApplicationNotifications.ErrorsUpn, false, "At least 1 UPN / service is not started (No Internet PNRP)")]
        [InlineData(ApplicationNotifications.ErrorsNaked, false, "At least 1 UPN / service is not started (No Internet PNRP)")]
        [InlineData(ApplicationNotifications.NewTransientLetter, true, "You have a new letter")]
        [InlineData(ApplicationNotifications.NewTransientLetter, false, "You have a new letter (No Internet PNRP)")]
        public void TrayTooltipNamesTheNotificationState(ApplicationNotifications notification, bool alternativePeerAddressWillBeAccepted, string tooltip)
        {
            // When the alternative peer address won't be accepted, " (No Internet PNRP)" is added
            // to the state's text; ErrorsNaked gives the same text as ErrorsUpn.
            Assert.Equal(tooltip, ApplicationBackendUtils.GetApplicationNotificationTooltip(notification, alternativePeerAddressWillBeAccepted));
        }
    }
}
