using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Solrovex.ActionProcessor;
using Solrovex.BinarySerialization;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Crypto.Hash;
using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Symmetric;
using Solrovex.DatabaseStorehouse;
using Solrovex.ImDocuments;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.Serialization;
using Solrovex.Storehouse;
using Xunit;

namespace Solrovex.Tests
{
    /// <summary>
    /// A storehouse created and opened as the program does it: the MsSqlCe provider and connection template that
    /// ImConfiguration names, and the header, entropy and serializer that AlgorithmPool gives.
    /// </summary>
    public static class TestStorehouse
    {
        public const string ProviderTypeName = "Solrovex.MsSqlCeDatabase.MsSqlCeDatabaseProvider";
        /// <summary>
        /// The braced names are placeholders for each storehouse's file and password. Default lock
        /// timeout=5000 is what a blocked writer waits, in milliseconds.
        /// </summary>
        public const string ConnectionTemplate = "Data source='{StorehouseFileName}'; Max database size=4091; File mode=Read Write; Encryption mode=Engine Default; Persist security info=False; Password={StorehouseAttachmentsPassword}; Enlist=False; Default lock timeout=5000; Autoshrink threshold=100;";

        /// <summary>
        /// A new access object on every read.
        /// </summary>
        public static DatabaseAccess Access => new DatabaseAccess(ProviderTypeName, ConnectionTemplate);

        /// <summary>
        /// A folder per file, so storehouses never share one. The folder is not created here, and
        /// callers must create it.
        /// </summary>
        public static string NewFileName() => Path.Combine(Path.GetTempPath(), "sh-" + Guid.NewGuid().ToString("N"), "Storehouse.vstore");

        public static IStorehouseProvider Create(string fileName, string password)
        {
            // Create can be a test's first call, so it does the setup itself.
            TestSetup.Init();
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            var header = new StorehouseHeader(CryptoUtils.GetLocator(), new Utf8(), new Bck(new Sha512()), new Gzip(),
                new Rijndael256(SymmPaddings.Zeros, SymmChainings.SerialNoFeedback), new Hpb(new Utf8(), new Bck(new Sha512()), 14, 1000000, 4));
            var provider = StorehouseUtils.CreateStorehouseProvider(ProviderTypeName, Access, fileName, password, header, new BinarySerializer(new Utf8()));
            var listeners = new ActionServiceListenerConfigurations();
            // One listener on a random processing port. GenerateIdentity takes the most recent
            // listener's port.
            listeners.Add(new ActionServiceListenerConfiguration(new Cofa(), ActionProcessorUtils.GetRandomServiceProcessingPort()));
            StorehouseUtils.CreateStorehouse(provider, null, new StorehouseEntropy(new Mash(new Utf8(), new Sha512(), new Rijndael256(SymmPaddings.None))),
                new ImStorehouseConfiguration(listeners));
            return provider;
        }

        public static IStorehouseProvider Open(string fileName, string password) =>
            StorehouseUtils.OpenStorehouse(ProviderTypeName, Access, fileName, password, new BinarySerializer(new Utf8()));

        /// <summary>
        /// Each call has a transaction of its own. It is committed if work returns, or rolled back
        /// and the exception rethrown unchanged if work throws.
        /// </summary>
        public static T Run<T>(IStorehouseProvider provider, Func<IStorehouseTransaction, T> work)
        {
            var transaction = provider.CreateTransaction();
            try
            {
                var result = work(transaction);
                transaction.Commit();
                return result;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }
    }

    public class StorageTests
    {
        private const string Realm = StorehouseRealms.Ephemerids;
        private static readonly PortableTypes Types = new PortableTypes(typeof(Ephemerid));

        /// <summary>
        /// Selects the ephemerids whose remote UPN fingerprint is the given locator.
        /// </summary>
        private static SpeckleFilters RemoteIs(Locator remote) => new SpeckleFilters(new SpeckleFilter(Ephemerid.RemoteUpnFingerprintFilterIdentifier, remote));

        [Fact]
        public void CreatesAndOpensWithItsPasswordOnly()
        {
            var fileName = TestStorehouse.NewFileName();
            TestStorehouse.Create(fileName, "FirstPassword1");
            Assert.ThrowsAny<Exception>(() => TestStorehouse.Open(fileName, "WrongPassword1"));
            var provider = TestStorehouse.Open(fileName, "FirstPassword1");
            Assert.IsType<ImStorehouseConfiguration>(StorehouseUtils.LoadConfiguration<ImStorehouseConfiguration>(provider));

            provider.ChangeHeaderUserPassword("SecondPassword2");
            // After the change the old password no longer opens the storehouse.
            Assert.ThrowsAny<Exception>(() => TestStorehouse.Open(fileName, "FirstPassword1"));
            provider = TestStorehouse.Open(fileName, "SecondPassword2");
            provider.CompactStorehouse(null, true);
            // The entropy must still load after compacting.
            Assert.NotNull(StorehouseUtils.LoadEntropy(provider));
        }

        [Fact]
        public void StoresCollectsPagesAndDeletesSheafs()
        {
            var provider = TestStorehouse.Create(TestStorehouse.NewFileName(), "APassword123");
            Locator remote = CryptoUtils.GetLocator(), other = CryptoUtils.GetLocator();
            // Three ephemerids for one remote and one for another, so the filter has something to
            // exclude.
            var added = Enumerable.Range(0, 3).Select(i => new Ephemerid(CryptoUtils.GetLocator(), remote)).ToList();
            foreach (var ephemerid in added)
                TestStorehouse.Run(provider, t => { t.AddSheaf(ephemerid, Realm); return 0; });
            TestStorehouse.Run(provider, t => { t.AddSheaf(new Ephemerid(CryptoUtils.GetLocator(), other), Realm); return 0; });

            Assert.Equal(3, TestStorehouse.Run(provider, t => t.CountSpeckles(Types, RemoteIs(remote), Realm)));
            // Pages are sorted by string because only which sheafs come back is compared, not
            // their order.
            Func<CollectPaging, Locator[]> page = paging => TestStorehouse.Run(provider, t => t.CollectSheafs(Types, RemoteIs(remote), Realm, paging, SheafLocks.None, null, out _))
                .Cast<Ephemerid>().Select(e => e.InstanceLocator).OrderBy(l => l.ToString()).ToArray();
            Func<int[], Locator[]> expected = indexes => indexes.Select(i => added[i].InstanceLocator).OrderBy(l => l.ToString()).ToArray();
            // (true, 0, 2) gives the last two added. (false, 0, 1) gives the first. (false, 1, 5)
            // skips one and gets the two that remain.
            Assert.Equal(expected(new[] { 2, 1 }), page(new CollectPaging(true, 0, 2)));
            Assert.Equal(expected(new[] { 0 }), page(new CollectPaging(false, 0, 1)));
            Assert.Equal(expected(new[] { 1, 2 }), page(new CollectPaging(false, 1, 5)));

            var loaded = (Ephemerid)TestStorehouse.Run(provider, t => t.LoadSheaf(added[0].InstanceLocator, Realm, typeof(Ephemerid), SheafLocks.UpdateLock, out _));
            // A second copy of the same sheaf, loaded before the first copy is updated.
            var stale = (Ephemerid)TestStorehouse.Run(provider, t => t.LoadSheaf(added[0].InstanceLocator, Realm, typeof(Ephemerid), SheafLocks.UpdateLock, out _));
            loaded.IpAddress = new PeerIpAddress(new byte[] { 127, 0, 0, 1 });
            TestStorehouse.Run(provider, t => { t.UpdateSheaf(loaded, Realm); return 0; });
            // Storing the stale copy after the other was saved must fail.
            Assert.ThrowsAny<Exception>(() => TestStorehouse.Run(provider, t => { t.UpdateSheaf(stale, Realm); return 0; }));
            var updated = (Ephemerid)TestStorehouse.Run(provider, t => t.LoadSheaf(added[0].InstanceLocator, Realm, typeof(Ephemerid), SheafLocks.None, out _));
            Assert.Equal(new byte[] { 127, 0, 0, 1 }, updated.IpAddress.IpAddress);

            TestStorehouse.Run(provider, t => { t.DeleteSheaf(added[0].InstanceLocator, Realm); return 0; });
            // DeleteSheafs returns the count deleted: the two left after deleting one of the
            // three.
            Assert.Equal(2, TestStorehouse.Run(provider, t => t.DeleteSheafs(Types, RemoteIs(remote), Realm)));
            Assert.Equal(0, TestStorehouse.Run(provider, t => t.CountSpeckles(Types, RemoteIs(remote), Realm)));
            // The ephemerid for the other remote is untouched.
            Assert.Equal(1, TestStorehouse.Run(provider, t => t.CountSpeckles(Types, null, Realm)));
        }

        [Fact]
        public void ASecondWriterTimesOutOnALockedStorehouse()
        {
            var provider = TestStorehouse.Create(TestStorehouse.NewFileName(), "APassword123");
            // The first transaction is held open with a write, so the second writer waits out the
            // lock timeout and fails.
            var first = provider.CreateTransaction();
            try
            {
                first.AddSheaf(new Ephemerid(CryptoUtils.GetLocator(), CryptoUtils.GetLocator()), Realm);
                var exception = Assert.ThrowsAny<Exception>(() => TestStorehouse.Run(provider, t => { t.AddSheaf(new Ephemerid(CryptoUtils.GetLocator(), CryptoUtils.GetLocator()), Realm); return 0; }));
                Assert.True(provider.IsTimeoutException(exception), exception.ToString());
            }
            finally
            {
                // Rolled back in finally, which releases the lock even when an assert fails.
                first.Rollback();
            }
        }
    }
}
