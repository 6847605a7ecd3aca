using System;
using System.IO;
using System.Linq;
using System.Text;
using Solrovex.ActionProcessor;
using Solrovex.BinarySerialization;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Hash;
using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Symmetric;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.Serialization;
using Xunit;

namespace Solrovex.Tests
{
    /// <summary>
    /// Documents made as AlgorithmPool makes them: Pream16 UPNs, Rsa2048 identities (the normal level),
    /// Bck(Sha512), Vshs/Vshe, Gzip, Rijndael256 (Zeros, SerialNoFeedback), Hpb, binary serializers.
    /// </summary>
    public class DocumentTests
    {
        /// <summary>
        /// Made lazily and only once because key generation is slow. ApplicationBackendTests uses
        /// the same two vaults.
        /// </summary>
        internal static readonly Lazy<Vault> Alice = new Lazy<Vault>(() => NewVault("Alice"));
        internal static readonly Lazy<Vault> Bob = new Lazy<Vault>(() => NewVault("Bob"));

        static DocumentTests()
        {
            TestSetup.Init();
        }

        private static MacAlg Mac() => new Bck(new Sha512());
        private static IAsymmSigningPaddingAlg Signing() => new Vshs(new Utf8(), new Sha512());
        private static SymmAlg Symm() => new Rijndael256(SymmPaddings.Zeros, SymmChainings.SerialNoFeedback);
        private static PasswordBlenderAlg Blender() => new Hpb(new Utf8(), new Bck(new Sha512()), 14, 1000000, 4);
        private static ISerializer Serializer() => new BinarySerializer(new Utf8());

        // As GenerateIdentityWindow: two key pairs, then the identity; then the vault that holds it.
        private static Vault NewVault(string entityName)
        {
            // A null callback, so progress is tracked but not reported.
            var lop = new LongOperationProgress(null);
            AsymmAlg encryptionAca = new Rsa2048(), signingAca = new Rsa2048();
            lop.Start();
            encryptionAca.GenerateKeyPair(lop);
            signingAca.GenerateKeyPair(lop);
            lop.Stop();
            var identity = new PrivateIdentity(new Pream16(), ActionProcessorUtils.GetRandomServiceProcessingPort(), encryptionAca, signingAca);
            // The entity name gets " Example" appended, and that full name is what the assertions
            // read back.
            return new Vault(CryptoUtils.GetLocator(), 32, identity, new Appendix(entityName + " Example"));
        }

        private static Presenter NewPresenter(Vault vault) =>
            vault.GetPresenter(CryptoUtils.GetLocator(), Mac(), Signing(), null, true, new BinaryHashSerializer(new Utf8(), false));

        /// <summary>
        /// The cast through object lets T be any type, including one unrelated to the
        /// deserializer's return type.
        /// </summary>
        private static T Reload<T>(byte[] buffer) => (T)(object)new BinaryDeserializer(new Utf8()).LoadFromBuffer(buffer, typeof(T));

        private static string TempFile(string name, int size)
        {
            // A fixed folder, so each run overwrites the same files. Their sizes are asserted
            // after the round trip.
            var folder = Path.Combine(Path.GetTempPath(), "SolrovexDocumentTests");
            Directory.CreateDirectory(folder);
            var fileName = Path.Combine(folder, name);
            File.WriteAllBytes(fileName, new byte[size]);
            return fileName;
        }

        [Fact]
        public void PresenterVerifiesWithSignerAndFailsAfterOneChangedByte()
        {
            var presenter = NewPresenter(Alice.Value);
            var alice = Alice.Value.ProcessingIdentity.GetPublicIdentity();
            presenter.VerifySignature(alice);
            presenter.VerifySelfSignature();
            // A signature made by Alice fails against Bob's identity.
            Assert.ThrowsAny<Exception>(() => presenter.VerifySignature(Bob.Value.ProcessingIdentity.GetPublicIdentity()));

            var buffer = Serializer().SaveToBuffer(presenter);
            var loaded = Reload<Presenter>(buffer);
            Assert.Equal("Alice Example", loaded.EntityName);
            Assert.True(loaded.CreatorUpnFingerprint.Equals(Alice.Value.LocalUpnFingerprint));
            loaded.VerifySignature(alice);

            // "Alice" becomes "Alicf" in the serialized form.
            var name = Encoding.UTF8.GetBytes("Alice Example");
            // First occurrence of the UTF-8 name bytes in the buffer. Offset 4 is its fifth byte,
            // 'e'.
            var at = Enumerable.Range(0, buffer.Length - name.Length).First(i => buffer.Skip(i).Take(name.Length).SequenceEqual(name));
            buffer[at + 4]++;
            var changed = Reload<Presenter>(buffer);
            Assert.Equal("Alicf Example", changed.EntityName);
            // Deserializing still succeeds; only the signature checks catch the change, both
            // against Alice and against the self-signature.
            Assert.Throws<InvalidSignatureException>(() => changed.VerifySignature(alice));
            Assert.Throws<InvalidSignatureException>(() => changed.VerifySelfSignature());
        }

        [Fact]
        public void AsymmEnvelopeOpensOnlyWithRecipientPrivateIdentity()
        {
            var presenter = NewPresenter(Alice.Value);
            // As ActionClientChannel: the recipient's published identity is the password.
            var envelope = new AsymmEncryptedEnvelope(CryptoUtils.GetLocator(), Mac(), new Gzip(), Symm(), new Vshe(new Utf8(), new Sha512()));
            envelope.EncryptedDocumentBlockSize = 1024;
            envelope.EncryptableDocument = presenter;
            // Encrypted to Bob's identity, so only his private identity can open it.
            var buffer = envelope.SaveToBuffer(null, CoreDocumentsUtils.GetSolitaryIdentity(Bob.Value.ProcessingIdentity), Serializer());

            var opened = AsymmEncryptedEnvelope.LoadFromBuffer(buffer, new AsymmDecryptionPassword(Bob.Value.ProcessingIdentity), typeof(Presenter), out _);
            var document = Assert.IsType<Presenter>(opened.EncryptableDocument);
            Assert.True(document.InstanceLocator.Equals(presenter.InstanceLocator));
            document.VerifySignature(Alice.Value.ProcessingIdentity.GetPublicIdentity());
            // Alice's private identity cannot open it, and loading throws instead of returning a
            // document.
            Assert.ThrowsAny<ValidationException>(() => AsymmEncryptedEnvelope.LoadFromBuffer(buffer, new AsymmDecryptionPassword(Alice.Value.ProcessingIdentity), typeof(Presenter), out _));
        }

        [Fact]
        public void UpnEnvelopeOpensOnlyWithRecipientUpnKey()
        {
            var upn = Bob.Value.LocalUpn;
            var envelope = new UpnEncryptedEnvelope(CryptoUtils.GetLocator(), Mac(), new Gzip(), Symm(), Blender(), upn.Fingerprint);
            envelope.EncryptedDocumentBlockSize = 1024;
            envelope.EncryptableDocument = NewPresenter(Alice.Value);
            var buffer = envelope.SaveToBuffer(null, upn.SymmEncryptionKey, Serializer());

            // Loaded through the base class. The result is a UpnEncryptedEnvelope, so the cast
            // holds.
            var opened = (UpnEncryptedEnvelope)SymmEncryptedEnvelope.LoadFromBuffer(buffer, upn.SymmEncryptionKey, typeof(Presenter), out _);
            Assert.True(opened.RecipientUpnFingerprint.Equals(upn.Fingerprint));
            Assert.Equal("Alice Example", ((Presenter)opened.EncryptableDocument).EntityName);
            Assert.ThrowsAny<ValidationException>(() => SymmEncryptedEnvelope.LoadFromBuffer(buffer, Alice.Value.LocalUpn.SymmEncryptionKey, typeof(Presenter), out _));
        }

        [Fact]
        public void SymmEnvelopeOpensOnlyWithItsPassword()
        {
            var envelope = new SymmEncryptedEnvelope(CryptoUtils.GetLocator(), Mac(), new Gzip(), Symm(), Blender());
            envelope.EncryptableDocument = NewPresenter(Alice.Value);
            var buffer = envelope.SaveToBuffer(null, "CorrectHorse7", Serializer());

            var opened = SymmEncryptedEnvelope.LoadFromBuffer(buffer, "CorrectHorse7", typeof(Presenter), out _);
            Assert.Equal("Alice Example", ((Presenter)opened.EncryptableDocument).EntityName);
            // A password one character off fails as a ValidationException.
            Assert.ThrowsAny<ValidationException>(() => SymmEncryptedEnvelope.LoadFromBuffer(buffer, "CorrectHorse8", typeof(Presenter), out _));
        }

        [Fact]
        public void UpnTextParsesBackToSameFingerprint()
        {
            var upn = Alice.Value.LocalUpn;
            var text = upn.ToString();
            // As QueueCreateAccountWithUpnWindow: the algorithm is read from the text, then the text is parsed.
            var upnAlg = CoreDocumentsUtils.ExtractUpnAlg(text);
            Assert.IsType<Pream16>(upnAlg);
            var parsed = upnAlg.Parse(text);
            Assert.True(parsed.Fingerprint.Equals(upn.Fingerprint));
            Assert.Equal(upn.Port, parsed.Port);
            Assert.Equal(upn.SymmEncryptionKey, parsed.SymmEncryptionKey);
            // Two different vaults have different UPN fingerprints.
            Assert.False(parsed.Fingerprint.Equals(Bob.Value.LocalUpnFingerprint));
        }

        [Fact]
        public void LetterWithAttachedFilesReadsBackEqual()
        {
            // The files are written to disk with the sizes asserted later: 10 and 300 bytes.
            var names = new AttachedFileNames { new AttachedFileName(TempFile("notes.txt", 10)), new AttachedFileName(TempFile("photo.png", 300)) };
            var letter = new Letter(CryptoUtils.GetLocator(0), Mac(), Signing(), new BinaryHashSerializer(new Utf8(), false), Alice.Value.LocalUpnFingerprint,
                "Hello, Bob.", "Smile", false, Bob.Value.LocalUpnFingerprint, new AttachedFiles(names), AttachedFilesUtils.HasMediaFiles(names), AttachedFilesUtils.HasImageFile(names));
            letter.Sign(Alice.Value.ProcessingIdentity);

            var buffer = Serializer().SaveToBuffer(letter);
            var loaded = Reload<Letter>(buffer);
            // Re-serializing the loaded letter gives identical bytes, so a round trip neither
            // loses nor reorders anything.
            Assert.Equal(buffer, Serializer().SaveToBuffer(loaded));
            Assert.Equal("Hello, Bob.", loaded.Message);
            Assert.Equal("Smile", loaded.EmoticonSymbol);
            Assert.True(loaded.RecipientUpnFingerprint.Equals(Bob.Value.LocalUpnFingerprint));
            // Set from HasImageFile over the names; photo.png makes it true.
            Assert.True(loaded.HasImagePreview);
            Assert.Equal(2, loaded.AttachedFilesCount);
            // Attached files are keyed by file name without the folder.
            Assert.Equal(300, loaded.AttachedFiles["photo.png"].Size);
            Assert.Equal(names["notes.txt"].AbsoluteFileName, loaded.AttachedFiles["notes.txt"].AbsoluteFileName);
            Assert.True(loaded.AttachedFiles.SameFiles(letter.AttachedFiles));
            loaded.VerifySignature(Alice.Value.ProcessingIdentity.GetPublicIdentity());
        }
    }
}
