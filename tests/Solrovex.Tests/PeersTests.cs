using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Solrovex.ActionClient;
using Solrovex.ActionProcessor;
using Solrovex.ActionService;
using Solrovex.ApplicationBackend;
using Solrovex.ApplicationDocuments;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.ImBackend;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.Storehouse;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Solrovex.Tests
{
    [CollectionDefinition(nameof(PeersTests), DisableParallelization = true)]
    public class PeersCollection { }

    /// <summary>
    /// Two users, Alice and Bob, each running the program: a storehouse with one vault, listening on its own
    /// loopback port, found through the PNRP stand-in, port forwarding off. StorehouseModel is WPF, which Mono
    /// lacks, so each peer starts what StorehouseModel starts: ActionClientManager with ImClient and ActionServiceManager
    /// with ImService, on the program's hosts over a running dispatcher. The program runs one service manager
    /// per process (a static lock), so each peer runs in an application domain of its own, as in a process of
    /// its own. The tests follow one another (ByName); the peers' requests are polled for with time limits.
    /// </summary>
    [Collection(nameof(PeersTests))]
    [TestCaseOrderer("Solrovex.Tests.PeersTests+ByName", "Solrovex.Tests")]
    public class PeersTests : IClassFixture<PeersTests.TwoPeers>
    {
        public sealed class ByName : ITestCaseOrderer
        {
            public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
                testCases.OrderBy(t => t.TestMethod.Method.Name);
        }

        public sealed class TwoPeers : IDisposable
        {
            public readonly Peer Alice, Bob;
            private readonly AppDomain[] Domains;

            public TwoPeers()
            {
                Environment.SetEnvironmentVariable("PNRP_FOLDER", Path.Combine(Path.GetTempPath(), "pnrp-" + Guid.NewGuid().ToString("N")));
                // Kernel finds the program's assemblies from the entry assembly, which a new domain has once it runs one:
                // here an empty program.
                var program = new AssemblyName("PeerProgram");
                var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "peer-" + Guid.NewGuid().ToString("N"))).FullName;
                var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(program, AssemblyBuilderAccess.Save, folder);
                var type = builder.DefineDynamicModule(program.Name, program.Name + ".exe").DefineType("Program");
                var main = type.DefineMethod("Main", MethodAttributes.Static | MethodAttributes.Public, null, null);
                main.GetILGenerator().Emit(OpCodes.Ret);
                type.CreateType();
                builder.SetEntryPoint(main);
                builder.Save(program.Name + ".exe");
                Domains = new[] { "Alice", "Bob" }.Select(n => AppDomain.CreateDomain(n, null, AppDomain.CurrentDomain.SetupInformation)).ToArray();
                var peers = Domains.Select(d => Task.Run(() =>
                {
                    d.ExecuteAssembly(Path.Combine(folder, program.Name + ".exe"));
                    return (Peer)d.CreateInstanceAndUnwrap(typeof(Peer).Assembly.FullName, typeof(Peer).FullName, false, 0, null, new object[] { d.FriendlyName + " Example" }, null, null);
                })).ToArray();
                Alice = peers[0].Result;
                Bob = peers[1].Result;
            }

            public void Dispose()
            {
                Alice.Stop(true);
                Bob.Stop(true);
                Array.ForEach(Domains, AppDomain.Unload);
            }
        }

        /// <summary>
        /// One user's program in its own application domain: what StorehouseModel opens and starts, and the
        /// work the views' commands do once their windows have given what the user typed.
        /// </summary>
        public sealed class Peer : MarshalByRefObject
        {
            private static readonly AlgorithmPool Pool = AlgorithmPool.Instance;
            private readonly ConcurrentQueue<string> Logs = new ConcurrentQueue<string>();
            private readonly PeerModel Model;
            private readonly IStorehouseProvider Provider;
            private readonly Locator VaultLocator;
            private IActionClientManager Client;
            private IActionServiceManager Service;
            public readonly string Upn;

            /// <summary>
            /// ApplicationModel as App builds it, less the views and the tray; its dispatcher runs on a thread of its own.
            /// </summary>
            private sealed class PeerModel : ApplicationModel
            {
                public PeerModel(ImConfiguration configuration)
                {
                    var started = new ManualResetEventSlim();
                    new Thread(() => { Dispatcher = Dispatcher.CurrentDispatcher; started.Set(); Dispatcher.Run(); }) { IsBackground = true }.Start();
                    started.Wait();
                    Configuration = configuration;
                    ActionClientHost = new ActionClientHost(this);
                    ActionServiceHost = new ActionServiceHost(this);
                }
            }

            public Peer(string entityName)
            {
                TestSetup.Init();
                PortableTypes.RegisterGlobal(typeof(ImClient));
                PortableTypes.RegisterGlobal(typeof(ImService));
                LogManager.Added += r => Logs.Enqueue(r.GetLogMessage());
                var configuration = new ImConfiguration();
                configuration.ActionProcessor.ForwardPorts = false;
                configuration.ActionProcessor.RootSaveFolderName = Path.Combine(Path.GetTempPath(), "peer-" + Guid.NewGuid().ToString("N"));
                Model = new PeerModel(configuration);

                // CreateStorehouse, then AddVault with an identity generated at the normal level, as in ImBackendTests.
                var fileName = TestStorehouse.NewFileName();
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                Provider = ImBackendStorehouse.CreateStorehouse(configuration.StorehouseAccess, fileName, ImBackendConsts.StorehousePasswordDef, Pool, configuration.ActionServiceListenerTemplate);
                var vault = ImBackendStorehouse.NewVault(ImBackendTests.GenerateIdentity(Provider, AlgorithmSecurityLevel.Normal));
                vault.Appendix.EntityName = entityName;
                ImBackendStorehouse.AddVault(Provider, vault, new Photo(CryptoUtils.GetLocator(0), vault.LocalUpnFingerprint));
                VaultLocator = vault.InstanceLocator;
                Upn = vault.LocalUpn.ToString();
                Start(true);
            }

            public override object InitializeLifetimeService() => null;

            // StorehouseModel.StartActionService, waiting until the vaults are registered and listened for.
            public void Start(bool restartClient)
            {
                Stop(restartClient);
                var processor = Model.Configuration.ActionProcessor;
                if (restartClient)
                    Client = new ActionClientManager(Provider, new Strings { typeof(ImClient).FullName }, Pool, Pool, processor, Model.ActionClientHost);
                var service = new ActionServiceManager(Provider, new Strings { typeof(ImService).FullName }, processor, Model.ActionServiceHost, Client);
                Service = service;
                for (var watch = Stopwatch.StartNew(); service.AreAllRegisteredAndListening() != ActionServiceManagerStates.Working && watch.Elapsed.TotalSeconds < 30;)
                    Thread.Sleep(50);
            }

            // StorehouseModel.StopActionService.
            public void Stop(bool stopClient)
            {
                if (stopClient)
                    Client?.Stop();
                Service?.Stop();
            }

            public string[] Log() => Logs.ToArray();

            public int Requests() => TestStorehouse.Run(Provider, t => t.CountSpeckles(PortableTypes.FindAllDerived(typeof(ActionRequest)), null, StorehouseRealms.ActionRequestsToSend));

            private Locator Account() => ApplicationBackendStorehouse.HasAccount(Provider, out Locator account) ? account : throw new InvalidOperationException("No account.");

            // VaultsModel.QueueCreateAccountWithUpn, with the window's defaults and the UPN typed in it.
            public void QueueCreateAccount(string upnText)
            {
                var upn = CoreDocumentsUtils.ExtractUpnAlg(upnText).Parse(upnText);
                var vault = ApplicationBackendStorehouse.LoadVault(Provider, VaultLocator);
                Client.Add(ApplicationBackendStorehouse.QueueCreateAccount(Provider, vault.ProcessingIdentity, upn, null, TallyApprovals.UserApproved, new AlternativePeerAddress(),
                    Pool.GetMacAlg(), Pool.GetAsymmSigningPadding(), Pool.GetHashSerializer(false)), true);
            }

            public string[] Accounts() => ApplicationBackendStorehouse.CollectAccountAndRequestSpeckles(Provider).Cast<AccountOrRequestSpeckle>()
                .Select(a => (a.RefersAccountRequest() ? "Request " + a.LastProcessingAttempt?.ProcessingState : "Account") + " " + a.LocalEntityName + " > " + a.RemoteEntityName).ToArray();

            // LettersModel.DraftQueueSendLetter in the account's letters.
            public void SendLetter(string message, string attachedFileName)
            {
                ApplicationBackendStorehouse.LoadVaultTally(Provider, Account(), out var vault, out var tally);
                var fileNames = new AttachedFileNames();
                if (attachedFileName != null)
                    fileNames.Add(new AttachedFileName(attachedFileName));
                Client.Add(ApplicationBackendStorehouse.QueueSendLetter(Provider, vault.LocalUpnFingerprint, tally.RemoteUpn.Fingerprint, vault.ProcessingIdentity, tally.ProcessingIdentity,
                    tally.ActionRequestValidity, message, null, fileNames, false, Pool.GetMacAlg(), Pool.GetAsymmSigningPadding(), Pool.GetSerializer(), out _), true);
            }

            private LetterSpeckle[] LetterSpeckles() =>
                ApplicationBackendStorehouse.CollectLetterSpeckles(Provider, nameof(PostFlags.Main), true, new CollectPaging(true, 0, 100), null).Cast<LetterSpeckle>().ToArray();

            // The letters of the Inbox, as the letters view shows them: direction, state, text.
            public string[] Letters() => LetterSpeckles().Select(l => l.LocalPeerDirection + " " + l.LastProcessingAttempt?.ProcessingState + " " + l.MessageSummary).ToArray();

            // The received file of a letter where the download saves it, or null while it isn't whole.
            public byte[] SavedFile(string message)
            {
                var letter = ApplicationBackendStorehouse.LoadLetter(Provider, LetterSpeckles().Single(l => l.MessageSummary == message).StorehouseKey);
                var file = letter.AttachedFiles.Cast<AttachedFile>().Single();
                var fileName = AttachedFilesUtils.GetSaveFileName(file.RelativeFileName, Model.Configuration.ActionProcessor.RootSaveFolderName, letter.InstanceLocator, letter.CreationTime);
                return File.Exists(fileName) && new FileInfo(fileName).Length == file.Size ? File.ReadAllBytes(fileName) : null;
            }

            // VaultsModel.EditVault: the window's change stored, then the presenter pushed to the vault's accounts.
            public void EditVault(string emailAddress)
            {
                var vault = ImBackendStorehouse.LoadVault(Provider, VaultLocator, out var photo);
                vault.Appendix.VirtualIdentity.EmailAddress = emailAddress;
                ImBackendStorehouse.UpdateVault(Provider, vault, photo);
                new QueuePushUpdatePresenterEngine(Provider, VaultLocator, Pool, Client);
            }

            // AccountsModel.QueuePullUpdatePresenter.
            public void PullPresenter() => Client.Add(ApplicationBackendStorehouse.QueuePullUpdatePresenter(Provider, Account(), Pool.GetMacAlg(), Pool.GetAsymmSigningPadding(), Pool.GetHashSerializer(false)), true);

            // The contact's presenter that this peer holds: its locator and e-mail address.
            public string RemotePresenter()
            {
                var remote = ApplicationBackendStorehouse.LoadTallyOfAccount(Provider, Account()).RemoteUpnFingerprint;
                var presenter = (Presenter)TestStorehouse.Run(Provider, t => t.CollectFirstSheaf(PortableTypes.FindAllDerived(typeof(Presenter), false),
                    new SpeckleFilters(new SpeckleFilter("Sheaf.ProcessingIdentityUpnFingerprint#3", remote)), StorehouseRealms.ProcessingIdentityContainers, SheafLocks.None, out _));
                return presenter.InstanceLocator + " " + presenter.Appendix.VirtualIdentity.EmailAddress;
            }

            // LettersModel.RetrySendLetter.
            public void RetrySending() => Client.RecipientAccessStatesManager.RetrySendingRequestsAsSoonAsPossible(ApplicationBackendStorehouse.LoadTallyOfAccount(Provider, Account()).RemoteUpnFingerprint);

            // DeleteAccountWindow's work.
            public void DeleteAccount() => ApplicationBackendStorehouse.DeleteAccount(Provider, Account(), Service, Client, null);

            // DeleteVaultWindow's work, then VaultsModel.DeleteVault's restart of the service.
            public void DeleteVault()
            {
                ApplicationBackendStorehouse.DeleteVault(Provider, VaultLocator, Service, Client, null);
                Start(false);
            }
        }

        private readonly Peer Alice, Bob;

        public PeersTests(TwoPeers peers)
        {
            Alice = peers.Alice;
            Bob = peers.Bob;
        }

        // Polls the peers until the condition holds; past the time limit, fails with both peers' logs.
        private void Until(Func<bool> condition, int seconds)
        {
            for (var watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(200))
                if (watch.Elapsed.TotalSeconds > seconds)
                    Assert.Fail(string.Join("\n", new[] { "Timed out." }.Concat(Alice.Log().Select(l => "Alice: " + l)).Concat(Bob.Log().Select(l => "Bob: " + l))));
        }

        [Fact]
        public void T1_AccountIsCreatedFromTheContactsUpnOnBothSides()
        {
            // Bob has queued his request first: Alice doesn't know him yet and tells him to retry. Bob's
            // own request is what lets him answer Alice's at once; his is answered on its retry.
            Bob.QueueCreateAccount(Alice.Upn);
            Until(() => Bob.Accounts().Single().StartsWith("Request " + ActionProcessingStates.MustRetry), 20);
            Alice.QueueCreateAccount(Bob.Upn);
            Until(() => Alice.Accounts().SequenceEqual(new[] { "Account Alice Example > Bob Example" }), 20);
            Until(() => Bob.Accounts().SequenceEqual(new[] { "Account Bob Example > Alice Example" }), 75);
            Assert.Equal((0, 0), (Alice.Requests(), Bob.Requests()));
            // Each found the other through PNRP and authenticated it with an anonymous ResolveUpn request.
            Assert.Contains(Alice.Log(), l => l.Contains("has been authenticated"));
            Assert.Contains(Bob.Log(), l => l.Contains("has been authenticated"));
        }

        [Fact]
        public void T2_LettersReachTheInboxAndAreSentBothWays()
        {
            Alice.SendLetter("Hello, Bob.", null);
            Until(() => Bob.Letters().Contains("Inbound " + ActionProcessingStates.Completed + " Hello, Bob."), 20);
            Until(() => Alice.Letters().Contains("Outbound " + ActionProcessingStates.Sent + " Hello, Bob."), 20);
            // Bob replies in the letter's account.
            Bob.SendLetter("Hello, Alice.", null);
            Until(() => Alice.Letters().Contains("Inbound " + ActionProcessingStates.Completed + " Hello, Alice."), 20);
            Until(() => Bob.Letters().Contains("Outbound " + ActionProcessingStates.Sent + " Hello, Alice."), 20);
            Assert.Equal((0, 0), (Alice.Requests(), Bob.Requests()));
        }

        [Fact]
        public void T3_AttachedFileIsDownloadedInFramesByTheRecipient()
        {
            // Larger than DownloadFilePartSizeMax, so it takes several frames.
            var content = new byte[700000];
            new Random(7).NextBytes(content);
            var fileName = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "file-" + Guid.NewGuid().ToString("N"))).FullName, "photo.bin");
            File.WriteAllBytes(fileName, content);
            Alice.SendLetter("A file for you.", fileName);
            Until(() => Bob.Letters().Any(l => l.EndsWith(" A file for you.")) && Bob.SavedFile("A file for you.") != null, 30);
            Assert.Equal(content, Bob.SavedFile("A file for you."));
            Until(() => Bob.Requests() == 0, 20);
        }

        [Fact]
        public void T4_EditedPresenterIsPushedAndPulled()
        {
            var before = Bob.RemotePresenter();
            Alice.EditVault("alice@example.org");
            Until(() => Bob.RemotePresenter().EndsWith(" alice@example.org"), 20);
            var pushed = Bob.RemotePresenter();
            Assert.NotEqual(before.Split(' ')[0], pushed.Split(' ')[0]);
            // Bob pulls it again: a new presenter from Alice, with the same details.
            Bob.PullPresenter();
            Until(() => Bob.RemotePresenter() != pushed, 20);
            Assert.EndsWith(" alice@example.org", Bob.RemotePresenter());
            Until(() => Alice.Requests() == 0 && Bob.Requests() == 0, 20);
        }

        [Fact]
        public void T5_LetterWaitsUntilTheRecipientListensAndIsSentOnRetry()
        {
            Bob.Stop(true);
            Alice.SendLetter("Are you there?", null);
            Until(() => Alice.Letters().Contains("Outbound " + ActionProcessingStates.MustRetry + " Are you there?"), 30);
            Assert.Equal(1, Alice.Requests());
            Bob.Start(true);
            // Sending to Bob is retried as soon as possible, at the client's next look at its queue.
            Alice.RetrySending();
            Until(() => Bob.Letters().Contains("Inbound " + ActionProcessingStates.Completed + " Are you there?"), 75);
            Until(() => Alice.Letters().Contains("Outbound " + ActionProcessingStates.Sent + " Are you there?"), 20);
        }

        [Fact]
        public void T6_DeletedVaultRefusesLettersAndDeletedAccountSendsNoMore()
        {
            // Bob deletes his vault: his service still listens on the storehouse's port, but no vault holds the UPN.
            Bob.DeleteVault();
            Alice.SendLetter("Still there?", null);
            Until(() => Alice.Letters().Contains("Outbound " + ActionProcessingStates.MustRetry + " Still there?"), 30);
            Until(() => Bob.Log().Any(l => l.Contains("can't be steganographically revealed because there are no service vaults")), 5);
            // Alice deletes her account with Bob: its letters and what was queued for him go with it.
            Alice.DeleteAccount();
            Assert.Empty(Alice.Accounts());
            Assert.Empty(Alice.Letters());
            Assert.Equal(0, Alice.Requests());
        }
    }
}