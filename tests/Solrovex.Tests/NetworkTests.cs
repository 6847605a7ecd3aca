using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.PeerToPeer;
using System.Net.Sockets;
using System.Threading.Tasks;
using Solrovex.ActionProcessor;
using Solrovex.ActionService;
using Solrovex.BinarySerialization;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Hash;
using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Symmetric;
using Solrovex.Kernel;
using Solrovex.Networking;
using Solrovex.PeerDocuments;
using Solrovex.Pnrp;
using Xunit;

namespace Solrovex.Tests
{
    /// <summary>
    /// The rules the peer jobs rest on: framing over a loopback connection, PNRP registration and
    /// resolution (on the stand-in, in a folder of its own), and the service's traffic filter.
    /// </summary>
    public class NetworkTests
    {
        static NetworkTests()
        {
            TestSetup.Init();
            // Read once, when the PNRP cloud is first used.
            Environment.SetEnvironmentVariable("PNRP_FOLDER", Path.Combine(Path.GetTempPath(), "SolrovexNetworkTests" + Guid.NewGuid().ToString("N")));
        }

        // A listener on the loopback address; returns what the given frame receives from the first connection.
        private static Task<byte[]> ReceiveOne(CommunicationFrame frame, out int port)
        {
            // Port 0 lets the system choose a free port, which is read back below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener is started before the task runs. A client that connects first waits in
            // the backlog.
            return Task.Run(() =>
            {
                using (var socket = listener.AcceptSocket())
                {
                    // Stopped after the first accept, so the listener serves one connection only.
                    listener.Stop();
                    return frame.ReceiveMessage(socket);
                }
            });
        }

        [Fact]
        public async Task RequestSentOverLoopbackArrivesWholeAndVerifiedAndOversizedFrameIsRefused()
        {
            // The vaults are shared with DocumentTests.
            Vault alice = DocumentTests.Alice.Value, bob = DocumentTests.Bob.Value;
            Upn bobUpn = bob.LocalUpn;
            // As ActionClientChannel: a signed request in an envelope for the recipient UPN, obfuscated with its key.
            var request = new ResolveUpnAnonymousActionRequest(CryptoUtils.GetLocator(0), new Bck(new Sha512()), new Vshs(new Utf8(), new Sha512()),
                new BinaryHashSerializer(new Utf8(), false), alice.LocalUpnFingerprint, bobUpn, 23040, 0);
            // Signed before it goes into the envelope, so the signature covers the request as
            // sent.
            request.Sign(alice.ProcessingIdentity);
            var envelope = new UpnEncryptedEnvelope(CryptoUtils.GetLocator(), new Bck(new Sha512()), new Gzip(), new Rijndael256(SymmPaddings.Zeros, SymmChainings.SerialNoFeedback),
                new Hpb(new Utf8(), new Bck(new Sha512()), 14, 1000000, 4), bobUpn.Fingerprint);
            envelope.EncryptedDocumentBlockSize = 1024;
            envelope.EncryptableDocument = request;
            byte[] obfuscated = bobUpn.UpnAlg.SteganographicAlg.Obfuscate(envelope.SaveToBuffer(null, bobUpn.SymmEncryptionKey, new BinarySerializer(new Utf8())),
                bobUpn.SymmEncryptionKey, bobUpn.Fingerprint.Value, 0);

            var frame = new CommunicationFrame(bobUpn.UpnAlg.CommunicationFrameAlg, 10, 1000000);
            Task<byte[]> received = ReceiveOne(frame, out int port);
            // Both sends use the large frame; only the receiver's limit differs.
            using (Socket socket = frame.CreateSocketForSendMessage(IPAddress.Loopback.GetAddressBytes(), (ushort)port))
                frame.SendMessage(socket, obfuscated);
            // A finished task can be awaited again, so the bytes are read a second time below.
            Assert.Equal(obfuscated, await received);

            // As ActionServiceListenerWorker: revealed with the recipient's UPN, decrypted, and the signature verified.
            var opened = SymmEncryptedEnvelope.LoadFromBuffer(SteganographicAlg.Reveal(await received, bobUpn), bobUpn.SymmEncryptionKey, typeof(ActionRequest), out _);
            var arrived = Assert.IsType<ResolveUpnAnonymousActionRequest>(opened.EncryptableDocument);
            Assert.True(arrived.InstanceLocator.Equals(request.InstanceLocator));
            Assert.True(arrived.RecipientUpn.Equals(bobUpn));
            arrived.VerifySignature(alice.ProcessingIdentity.GetPublicIdentity());
            // The request was signed by Alice, so Bob's public identity must fail to verify it.
            Assert.ThrowsAny<Exception>(() => arrived.VerifySignature(bob.ProcessingIdentity.GetPublicIdentity()));

            // A receiver whose frames may hold 100 bytes refuses the same message.
            var smallFrame = new CommunicationFrame(bobUpn.UpnAlg.CommunicationFrameAlg, 10, 100);
            received = ReceiveOne(smallFrame, out port);
            using (Socket socket = frame.CreateSocketForSendMessage(IPAddress.Loopback.GetAddressBytes(), (ushort)port))
                frame.SendMessage(socket, obfuscated);
            // The refusal comes from the receiving side, surfacing through its task.
            await Assert.ThrowsAsync<ValidationException>(() => received);
        }

        [Fact]
        public void VaultUpnsResolveWhileRegisteredAndNotAfterStop()
        {
            Vault alice = DocumentTests.Alice.Value;
            // The unsecured peer name is built from the UPN's classifier in the cloud the service
            // uses.
            Func<Upn, PeerNameRecordCollection> resolve = upn => new PeerNameResolver().Resolve(new PeerName(upn.Classifier, PeerNameType.Unsecured), PnrpConsts.Cloud);
            var registration = new VaultPeerRegistration(alice);
            registration.Start();
            try
            {
                Assert.True(registration.AreAllRegistered());
                foreach (Upn upn in alice.GenerateUpns())
                    Assert.Contains(NetworkingUtils.GetPeerIpAddressesByPriority(resolve(upn)), IPAddress.IsLoopback);
            }
            finally
            {
                // Stopped in finally, so a failed assert does not leave the names registered in
                // the shared folder.
                registration.Stop();
            }
            Assert.False(registration.AreAllRegistered());
            foreach (Upn upn in alice.GenerateUpns())
                Assert.Empty(resolve(upn));
        }

        [Fact]
        public void TrafficFilterRefusesAnAddressPastItsLimits()
        {
            var configuration = new ActionServiceConfiguration();
            // An unknown peer gets two requests, and a known peer 1000 bytes.
            configuration.TrafficFilterConfiguration.AnonymousPeerIncomingRequestsCountMax = 2;
            configuration.TrafficFilterConfiguration.KnownPeerProcessableSizeMax = 1000;
            // A loopback address of its own, which no other test connects from.
            var peer = new IPEndPoint(IPAddress.Parse("127.0.0.77"), 0);
            using (var service = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                service.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                service.Listen(10);
                Func<byte[]> accept = () =>
                {
                    using (var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                    {
                        // Port 0 gives each connection its own port from the same address, so the
                        // filter sees one peer.
                        client.Bind(peer);
                        client.Connect(service.LocalEndPoint);
                        Socket worker = null;
                        // The accepted socket is closed even when the filter throws.
                        try { return TrafficFilter.AcceptRequest(service, configuration, out worker); }
                        finally { NetworkingUtils.CloseSocket(worker); }
                    }
                };

                // The filter returns the peer's address bytes, which key its later updates.
                byte[] address = accept();
                Assert.Equal(peer.Address.GetAddressBytes(), address);
                // The second request from the unknown peer is still within the limit.
                accept();
                // An unknown peer may send two requests.
                Assert.Throws<ValidationException>(() => accept());

                // A known peer is limited by the size of its requests instead.
                TrafficFilter.UpdateKnownPeer(address, true);
                // Once known, the request count no longer refuses the peer.
                accept();
                // Recording 1000 bytes, equal to the configured maximum, is enough for the next
                // request to be refused.
                TrafficFilter.UpdateDataSize(address, 1000);
                Assert.Throws<ValidationException>(() => accept());
            }
        }
    }
}
