using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Solrovex.ActionProcessor;
using Solrovex.ApplicationBackend;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.ImBackend;
using Solrovex.ImDocuments;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.Serialization;
using Solrovex.StarkDocuments;
using Solrovex.Storehouse;
using Xunit;

namespace Solrovex.Tests
{
    /// <summary>
    /// ImBackendStorehouse's operations through the methods their dialogs call, on MsSqlCe storehouses of two peers,
    /// Alice and Bob. Where a dialog works (GenerateIdentityWindow, the Process...DocumentWindows), the test does what
    /// the window does; the file the user picks is a temporary one.
    /// </summary>
    [Collection(nameof(ImConfiguration))]
    public class ImBackendTests
    {
        private const string Password = "APassword123";
        private static readonly AlgorithmPool Pool = AlgorithmPool.Instance;

        private sealed class Peer
        {
            public readonly IStorehouseProvider Provider;
            public readonly Vault Vault;

            // CreateStorehouse once the dialogs have given the file and password, then AddVault at the normal level.
            public Peer(string entityName)
            {
                // NewFileName points into a fresh folder that does not exist yet.
                var fileName = TestStorehouse.NewFileName();
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                Provider = ImBackendStorehouse.CreateStorehouse(TestStorehouse.Access, fileName, Password, Pool, Pool.GetActionServiceListenerConfiguration());
                // The identity takes the port of the storehouse's most recent listener, so it can
                // only be made after CreateStorehouse.
                Vault = ImBackendStorehouse.NewVault(GenerateIdentity(Provider, AlgorithmSecurityLevel.Normal));
                // Set before AddVault so the stored speckle carries the name; the tests look for
                // "Alice Im" and "Bob Im".
                Vault.Appendix.EntityName = entityName;
                ImBackendStorehouse.AddVault(Provider, Vault, new Photo(CryptoUtils.GetLocator(0), Vault.LocalUpnFingerprint));
            }
        }

        /// <summary>
        /// Each peer is made once, on first use, and shared by every test in the class. A test that
        /// edits a vault must keep its entity name, which the other tests look for.
        /// </summary>
        private static readonly Lazy<Peer> Alice = new Lazy<Peer>(() => new Peer("Alice Im"));
        private static readonly Lazy<Peer> Bob = new Lazy<Peer>(() => new Peer("Bob Im"));

        static ImBackendTests()
        {
            // Must run before any peer or storehouse is made.
            TestSetup.Init();
        }

        // As AddVault and GenerateIdentityWindow: the level's algorithms, on the storehouse's most recent port.
        internal static PrivateIdentity GenerateIdentity(IStorehouseProvider provider, AlgorithmSecurityLevel level)
        {
            ushort port = StorehouseUtils.LoadConfiguration<ImStorehouseConfiguration>(provider).ActionServiceListeners.GetMostRecent().ProcessingPort;
            // Two separate instances, so the encryption and signing keys are separate key pairs.
            AsymmAlg encryptionAca = Pool.GetAsymmAlg(level), signingAca = Pool.GetAsymmAlg(level);
            // Key generation is given a progress object that has been started; it has no window.
            var lop = new LongOperationProgress(null);
            lop.Start(null);
            encryptionAca.GenerateKeyPair(lop);
            signingAca.GenerateKeyPair(lop);
            return new PrivateIdentity(Pool.GetUpnAlg(level), port, encryptionAca, signingAca);
        }

        private static string TempFile(string name, string text)
        {
            // Each file sits in a folder of its own, so fixed names such as "report.txt" never
            // collide between tests or runs.
            var fileName = Path.Combine(Path.GetTempPath(), "im-" + Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.WriteAllText(fileName, text);
            return fileName;
        }

        // What ProcessAttestingDocumentWindow and ProcessSecuringDocumentWindow run.
        private static byte[] Process(AttestingDocument document, string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                return document.Process(stream, null);
        }

        private static byte[] Process(SecuringDocument document, string sourceFileName, string destinationFileName, bool isEncrypt)
        {
            // FileMode.Create replaces any earlier content, so the same destination can be
            // unpacked into twice.
            using (var source = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read))
            using (var destination = new FileStream(destinationFileName, FileMode.Create, FileAccess.Write))
                return document.Process(source, destination, isEncrypt, null);
        }

        // ExportPresenter where the save dialog points, then AddAccountWithFile with the file the open dialog gives.
        private static Locator AddAccountWithPresenterOf(Peer to, Peer from)
        {
            // The presenter of 'from' is imported by 'to'. Going through a saved file checks that
            // the export serializer and the loader agree.
            var presenter = from.Vault.GetPresenter(CryptoUtils.GetLocator(0), Pool.GetMacAlg(), Pool.GetAsymmSigningPadding(), null, true, Pool.GetHashSerializer(false));
            var fileName = TempFile(from.Vault.EntityName + FileExtensions.Presenter, "");
            Pool.GetSerializerForExport().SaveToFile(presenter, null, fileName);
            var loaded = (Presenter)SerializationUtils.LoadFromFile(fileName, typeof(Presenter), out _);
            // The account is added as pre-approved, so no approval step is needed before it is
            // used.
            return ActionProcessorStorehouseUtils.AddAccountFromPresenter(to.Provider, to.Vault.InstanceLocator, loaded, null, TallyApprovals.PreApproved, null);
        }

        [Fact]
        public void ConfigurationIsSavedAndLoadedBack()
        {
            var configuration = ImConfiguration.Load();
            var fileName = TestStorehouse.NewFileName();
            configuration.LastOpenedStorehouseFileName = fileName;
            configuration.ShowPreviewsForAttachedImageFilesCount = 2;
            configuration.Save();
            // A save cut short leaves a partial temporary file beside the saved one, which stays what is read.
            var temporaryFileName = AssemblyUtils.GetApplicationDataFileName(null, ImConfiguration.FileTitle) + FileUtils.TempFileExtension;
            File.WriteAllText(temporaryFileName, "<Im");

            var loaded = ImConfiguration.Load();
            // Deleted before the asserts, so a failed assert cannot leave the partial file behind
            // for a later Load.
            File.Delete(temporaryFileName);
            Assert.Equal(fileName, loaded.LastOpenedStorehouseFileName);
            Assert.Equal(2, loaded.ShowPreviewsForAttachedImageFilesCount);
            // Values the test did not set must come back as they were saved.
            Assert.Equal(configuration.ActionServiceListenerTemplate.ProcessingPort, loaded.ActionServiceListenerTemplate.ProcessingPort);
            Assert.Equal(ImConfiguration.StorehouseProviderTypeName, loaded.StorehouseAccess.StorehouseProviderTypeName);
            Assert.Equal(configuration.ActionProcessor.UseUpnResolvers, loaded.ActionProcessor.UseUpnResolvers);
        }

        [Fact]
        public void StorehouseIsCreatedAndOpenedWithItsPasswordOnly()
        {
            var fileName = TestStorehouse.NewFileName();
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            var template = Pool.GetActionServiceListenerConfiguration();
            var created = ImBackendStorehouse.CreateStorehouse(TestStorehouse.Access, fileName, Password, Pool, template);
            // The draft is kept in the storehouse configuration, so it has to survive closing and
            // reopening.
            ImBackendStorehouse.SaveDraftLetterMessage(created, "A draft");

            // Only that opening fails is checked; the exception type is not pinned.
            Assert.ThrowsAny<Exception>(() => ImBackendStorehouse.OpenStorehouse(TestStorehouse.Access, fileName, "WrongPassword1", Pool.GetSerializer()));
            var opened = ImBackendStorehouse.OpenStorehouse(TestStorehouse.Access, fileName, Password, Pool.GetSerializer());
            var configuration = StorehouseUtils.LoadConfiguration<ImStorehouseConfiguration>(opened);
            Assert.Equal(template.ProcessingPort, configuration.ActionServiceListeners.GetMostRecent().ProcessingPort);
            Assert.Equal("A draft", configuration.DraftLetterMessage);
        }

        [Fact]
        public void VaultIsAddedAtTheNormalLevelAndEdited()
        {
            var peer = Alice.Value;
            // The normal level gives Rsa2048 for encryption.
            Assert.IsType<Rsa2048>(peer.Vault.ProcessingIdentity.EncryptionAca);
            // Alice's storehouse holds exactly one vault. A second AddVault of the same vault is
            // refused, so this stays true.
            var speckle = Assert.Single(ApplicationBackendStorehouse.CollectVaultSpeckles(peer.Provider));
            Assert.Equal("Alice Im", speckle.EntityName);

            // EditVault: the vault and its photo loaded, changed by the window, then stored.
            var vault = ImBackendStorehouse.LoadVault(peer.Provider, peer.Vault.InstanceLocator, out var photo);
            vault.Appendix.VirtualIdentity.EmailAddress = "alice@example.org";
            vault.PrivateNote = "Edited";
            // UpdateVault returns the stored speckle, and editing other fields leaves the entity
            // name unchanged.
            Assert.Equal("Alice Im", ImBackendStorehouse.UpdateVault(peer.Provider, vault, photo).EntityName);
            var edited = ApplicationBackendStorehouse.LoadVault(peer.Provider, peer.Vault.InstanceLocator);
            Assert.Equal("alice@example.org", edited.Appendix.VirtualIdentity.EmailAddress);
            Assert.Equal("Edited", edited.PrivateNote);
            // Adding a vault that is already stored is refused.
            Assert.Throws<ValidationException>(() => ImBackendStorehouse.AddVault(peer.Provider, peer.Vault, photo));
        }

        [Fact]
        public void AttestingDocumentVerifiesAndFailsForAChangedFile()
        {
            var peer = Alice.Value;
            var fileName = TempFile("report.txt", "The report, as it was signed.");
            var attestingDocument = ImBackendStorehouse.GetAttestingDocument(Pool, peer.Vault);
            var attestingFileName = fileName + FileExtensions.AttestingDocument;
            // The value Process returns for the file is saved with the document, and verification
            // later compares against it.
            ImBackendStorehouse.SaveAttestingDocument(attestingDocument, Process(attestingDocument, fileName), peer.Vault, Pool.GetSerializerForExport(), attestingFileName);

            // As the storehouse's and the vault's VerifyAttestingDocument.
            var loaded = ImBackendStorehouse.LoadAttestingDocument(attestingFileName);
            // With true and no vault, the signer is looked up across the storehouse. The second
            // call checks against the given vault instead.
            Assert.Contains("\"Alice Im\"", ImBackendStorehouse.GetSigningEntityNames(peer.Provider, loaded, Process(loaded, fileName), false, null, null, true, null));
            Assert.Contains("\"Alice Im\"", ImBackendStorehouse.GetSigningEntityNames(peer.Provider, loaded, Process(loaded, fileName), false, null, null, false, peer.Vault));

            // A changed file makes verification throw rather than return no names.
            File.WriteAllText(fileName, "The report, as it was changed");
            Assert.Throws<ValidationException>(() => ImBackendStorehouse.GetSigningEntityNames(peer.Provider, loaded, Process(loaded, fileName), false, null, null, true, null));
        }

        [Fact]
        public void SecuringDocumentMadeForAnAccountUnpacksOnTheOtherSide()
        {
            Peer alice = Alice.Value, bob = Bob.Value;
            // aliceAccount is the account in Alice's storehouse for Bob, made from Bob's
            // presenter, and bobAccount the other way round.
            var aliceAccount = AddAccountWithPresenterOf(alice, bob);
            var bobAccount = AddAccountWithPresenterOf(bob, alice);

            // Bob's CreateSecuringDocument for his account with Alice.
            var fileName = TempFile("letter.txt", "For Alice's eyes only.");
            var securingFileName = fileName + FileExtensions.SecuringDocument;
            // The encrypted content goes to its own file beside the securing document.
            var secureFileName = Path.ChangeExtension(securingFileName, FileExtensions.SecureFile);
            var bobContext = ImBackendStorehouse.LoadAccountContext(bob.Provider, bobAccount, SheafLocks.None);
            var securingDocument = ImBackendStorehouse.GetSecuringDocument(Pool, bobContext.Vault, bobContext.Tally);
            ImBackendStorehouse.SaveSecuringDocument(Pool, securingDocument, Process(securingDocument, fileName, secureFileName, true), bobContext.Vault, bobContext.Tally, securingFileName);
            // The document was made for Alice, so Bob's own storehouse cannot load it.
            Assert.ThrowsAny<ValidationException>(() => ImBackendStorehouse.LoadSecuringDocument(bob.Provider, securingFileName, true, null));

            // Alice's UnpackSecuringDocument with her account with Bob, and with any identity of her storehouse.
            var aliceContext = ImBackendStorehouse.LoadAccountContext(alice.Provider, aliceAccount, SheafLocks.None);
            var unpackedFileName = TempFile("unpacked.txt", "");
            var received = ImBackendStorehouse.LoadSecuringDocument(alice.Provider, securingFileName, false, aliceContext.Vault);
            // With isEncrypt false the content is decrypted. The returned value is what the signer
            // check below is given.
            var macValue = Process(received, secureFileName, unpackedFileName, false);
            Assert.Equal("For Alice's eyes only.", File.ReadAllText(unpackedFileName));
            Assert.Contains("\"Bob Im\"", ImBackendStorehouse.GetSigningEntityNames(alice.Provider, received, macValue, false, null, null, false, aliceContext.Tally));
            // With true and no vault, Alice's storehouse finds the identity the document was made
            // for without her account being named.
            received = ImBackendStorehouse.LoadSecuringDocument(alice.Provider, securingFileName, true, null);
            Assert.Contains("\"Bob Im\"", ImBackendStorehouse.GetSigningEntityNames(alice.Provider, received, Process(received, secureFileName, unpackedFileName, false), false, null, null, true, null));

            // Editing Bob's vault pushes his new presenter to his accounts.
            new QueuePushUpdatePresenterEngine(bob.Provider, bob.Vault.InstanceLocator, Pool, new DummyActionClientManager());
            // Every type derived from the request type is counted, not the base type alone.
            var requests = PortableTypes.FindAllDerived(typeof(PushUpdatePresenterActionRequest));
            var watch = Stopwatch.StartNew();
            // Polls every 100 ms for up to 30 s. Afterwards exactly one request is expected, for
            // Bob's one account.
            while (TestStorehouse.Run(bob.Provider, t => t.CountSpeckles(requests, null, StorehouseRealms.ActionRequestsToSend)) == 0 && watch.Elapsed.TotalSeconds < 30)
                Thread.Sleep(100);
            Assert.Equal(1, TestStorehouse.Run(bob.Provider, t => t.CountSpeckles(requests, null, StorehouseRealms.ActionRequestsToSend)));
        }

        // ApplicationModel's public constructor puts up the tray icon, which needs a display: the log records model
        // gets one made with the protected constructor, and the records as LogManager makes them.
        private sealed class HeadlessApplicationModel : ApplicationModel
        {
        }

        [Fact]
        public void LogRecordsModelKeepsAtMostItsLimit()
        {
            var model = new LogRecordsModel(new HeadlessApplicationModel());
            // Goes 100 records past the limit so that dropping old records has to happen.
            for (int i = 0; i < ImBackendConsts.LogRecordsCountMax + 100; i++)
                model.AddLogRecord(new LogRecord(-1, false, LogRecordModes.Info) { Fields = { new LogRecordField(null, "Log record " + i, true, LogRecordFieldPriorities.End) } });
            // Only the bounds are checked, not an exact count.
            Assert.InRange(model.LogRecords.Count, 1, ImBackendConsts.LogRecordsCountMax);
            Assert.True(model.HasLogRecords);
        }
    }
}
