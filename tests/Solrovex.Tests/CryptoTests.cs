using System;
using System.Linq;
using System.Text;
using Solrovex.BinarySerialization;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Hash;
using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Symmetric;
using Solrovex.Kernel;
using Xunit;

namespace Solrovex.Tests
{
    /// <summary>
    /// The algorithms AlgorithmPool picks: Sha512, Bck(Sha512), Rijndael256, Rsa2048 (the smallest
    /// size, at the normal level) with Vshe and Vshs, and Mash as the entropy pool.
    /// </summary>
    public class CryptoTests
    {
        /// <summary>
        /// Static counter bumped by every progress report of the one shared key generation.
        /// </summary>
        private static int ProgressReports;
        private static readonly LongOperationProgress Progress = new LongOperationProgress(lop => ProgressReports++);
        /// <summary>
        /// Generated once for the class because key generation is slow. Two tests share the pair.
        /// </summary>
        private static readonly Lazy<Rsa2048> KeyPair = new Lazy<Rsa2048>(() =>
        {
            var rsa = new Rsa2048();
            Progress.Start();
            rsa.GenerateKeyPair(Progress);
            Progress.Stop();
            return rsa;
        });

        static CryptoTests()
        {
            TestSetup.Init();
        }

        /// <summary>
        /// Two hex digits per byte, for example "0aff" gives { 0x0A, 0xFF }. An odd trailing digit
        /// is dropped.
        /// </summary>
        private static byte[] Hex(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();

        [Fact]
        public void Sha512MatchesPublishedVector()
        {
            // FIPS 180-2, "abc".
            var expected = Hex("ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f");
            Assert.Equal(expected, new Sha512().Compute(Encoding.ASCII.GetBytes("abc")));
            // Fed in two pieces, the stream worker must give the same digest as one Compute call.
            var worker = new Sha512().CreateStreamWorker();
            worker.Process(Encoding.ASCII.GetBytes("a"));
            worker.Process(Encoding.ASCII.GetBytes("bc"));
            Assert.Equal(expected, worker.ProcessFinal());
        }

        [Fact]
        public void BckMatchesHmacAndRefusesChangedMessage()
        {
            var bck = new Bck(new Sha512());
            var key = Encoding.ASCII.GetBytes("Jefe");
            var message = Encoding.ASCII.GetBytes("what do ya want for nothing?");
            // RFC 4231, test case 2 (HMAC-SHA-512).
            var mac = bck.Compute(key, null, false, message);
            Assert.Equal(Hex("164b7a7bfcf819e2e395fbe73b56e0a387bd64222e831fd610270cd7ea2505549758bf75c05a994a6d034f65f8f0e6fdcaeab1a34d4a6b4b636e070a38bce737"), mac);
            // Flipping one bit of byte 5 must change the MAC.
            message[5] ^= 1;
            Assert.False(BufferUtils.Equals(mac, bck.Compute(key, null, false, message)));
        }

        [Fact]
        public void Rijndael256EncryptsAndRoundTrips()
        {
            var key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
            var block = Enumerable.Range(0, 32).Select(i => (byte)(i * 17)).ToArray();
            // The salt is random, yet the expected ciphertext below is fixed. Under
            // SerialNoFeedback with no padding, the salt does not change the output.
            var salt = EntropyPool.GetBytes(32);
            // One block, as an independent Rijndael implementation (256-bit block and key) gives it.
            var ecb = new Rijndael256(SymmPaddings.None, SymmChainings.SerialNoFeedback);
            Assert.Equal(Hex("288fa9d23d00d9dc0a39b33fa92867c6488b5e0f18a6f74c072078ec815462e6"), ecb.Encrypt(block, salt, key));
            // No feedback repeats a repeated block; CBC does not.
            var twice = block.Concat(block).ToArray();
            var serial = ecb.Encrypt(twice, salt, key);
            var chained = new Rijndael256(SymmPaddings.None, SymmChainings.CBC).Encrypt(twice, salt, key);
            Assert.Equal(serial.Take(32), serial.Skip(32));
            Assert.NotEqual(chained.Take(32), chained.Skip(32));

            // AlgorithmPool's default (Zeros, SerialNoFeedback), Pream's (Pkcs7, Cbc), and the paddings
            // the envelopes pass per call (PKCS7, ZeroVectorForFilling).
            var data = EntropyPool.GetBytes(45);
            foreach (var chaining in new[] { SymmChainings.SerialNoFeedback, SymmChainings.Cbc })
            {
                var zeros = new Rijndael256(SymmPaddings.Zeros, chaining);
                // 45 bytes are zero-padded to two 32-byte blocks (45 + 19 = 64). Decrypt does not
                // strip the zeros, so 19 of them come back.
                Assert.Equal(data.Concat(new byte[19]), zeros.Decrypt(zeros.Encrypt(data, salt, key), salt, key));
                Assert.Equal(block, zeros.Decrypt(zeros.Encrypt(block, SymmPaddings.ZeroVectorForFilling, chaining, salt, key), SymmPaddings.ZeroVectorForFilling, chaining, salt, key));
                var pkcs7 = new Rijndael256(SymmPaddings.Pkcs7, chaining);
                // PKCS7 always pads, so one full 32-byte block grows to 64 bytes.
                Assert.Equal(64, pkcs7.Encrypt(block, salt, key).Length);
                // Encrypted with PKCS7 passed per call and decrypted with the instance's Pkcs7;
                // the two must agree.
                Assert.Equal(data, pkcs7.Decrypt(pkcs7.Encrypt(data, SymmPaddings.PKCS7, chaining, salt, key), salt, key));
            }
        }

        [Fact]
        public void RsaEncryptsThroughVsheAndSignsThroughVshs()
        {
            var keyPair = KeyPair.Value;
            // More than two reports shows that generation reported progress as it ran.
            Assert.True(ProgressReports > 2);
            // A 256-byte modulus, 2048 bits.
            Assert.Equal(256, keyPair.M.Length);
            var publicAlg = keyPair.GetPublicAlg();
            var encryption = new Vshe(new Utf8(), new Sha512());
            var signing = new Vshs(new Utf8(), new Sha512());

            var sessionKey = EntropyPool.GetBytes(32);
            // A leading zero byte must survive the round trip.
            sessionKey[0] = 0;
            var encrypted = publicAlg.EncryptData(sessionKey, encryption);
            // The same key encrypts differently each time, so the encryption is randomized.
            Assert.NotEqual(encrypted, publicAlg.EncryptData(sessionKey, encryption));
            Assert.Equal(sessionKey, keyPair.DecryptData(encrypted, encryption));
            // One changed bit makes decryption throw rather than return altered data.
            encrypted[100] ^= 1;
            Assert.ThrowsAny<ValidationException>(() => keyPair.DecryptData(encrypted, encryption));

            var document = Encoding.UTF8.GetBytes("A letter to sign.");
            var signature = keyPair.SignData(document, signing);
            publicAlg.VerifyDataSignature(document, signature, signing);
            document[0] ^= 1;
            Assert.Throws<InvalidSignatureException>(() => publicAlg.VerifyDataSignature(document, signature, signing));
        }

        [Fact]
        public void SavedKeyPairLoadsAndStillSigns()
        {
            var buffer = new BinarySerializer(new Utf8()).SaveToBuffer(KeyPair.Value, "Rsa2048");
            var loaded = (Rsa2048)new BinaryDeserializer(new Utf8()).LoadFromBuffer(buffer, typeof(AsymmAlg));
            var signing = new Vshs(new Utf8(), new Sha512());
            var document = Encoding.UTF8.GetBytes("A letter to sign.");
            KeyPair.Value.GetPublicAlg().VerifyDataSignature(document, loaded.SignData(document, signing), signing);
            Assert.True(loaded.VerifyKeyPair());
        }
    }
}
