using Solrovex.Kernel;
using Solrovex.Crypto;
using Solrovex.Crypto.Hash;
using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Symmetric;

namespace Solrovex.CoreDocuments
{
    /// <summary>
    /// This is a parsing algorithm. Upns are input to this algorithm and data used to form a Veilid route is output.
    /// This algorithm is intended to be used with veiled security, provides 64 bytes of Shs512 body hash cash by default and can be optionally changed.
    /// This class uses the following security algorithms: Sha512, Bck, Rijndael*, Cofa, Mist
    /// </summary>
    /// <see cref="Prea" />
    public abstract class Pream : Prea
    {
        /// <param name="outputBodySize">The number of bytes the body should output. A value of less than Prea.OutputBodySizeMin or greater than Sha512.AlgSizeBytes will result in an output size of Sha512.AlgSizeBytes.</param>
        protected Pream(int outputBodySize) : base(new Utf8(), new Sha512(), new Mist(new Bck(new Sha512()), new Rijndael256(SymmPaddings.Pkcs7, SymmChainings.Cbc), 1024), new Cofa(), outputBodySize, FingerprintSeedDef, HostLabelSeedDef, ClassifierSeedDef, SymmEncryptionKeySeedDef) { }
    }

    /// <summary>
    /// This is a parsing algorithm This algorithm is intended specifically for every person in a group. Upns are input to this algorithm and data used to form a Veilid route is output.
    /// This algorithm is intended to be used with veiled security and provides 64 bytes of Shs512 body hash cash.
    /// This class uses the following security algorithms: Sha512, Bck, Rijndael*, Cofa, Mist
    /// </summary>
    /// <see cref="Pream" />
    public class Pream0 : Pream
    {
        /// <summary>
        /// Size 0 falls below OutputBodySizeMin, so bodies use the full hash length.
        /// </summary>
        public Pream0() : base(0) { }

        /// <param name="buffer">A buffer that is a potentially parsable UpnAlg.</param>
        public static UpnAlg GetParsingAlgorithm(byte[] buffer)
        {
            // Returns a Pream0 only when the buffer names Pream0; otherwise it returns null.
            return Prea.GetParsingAlgorithm(buffer, typeof(Pream0));
        }

        /// <param name="data">A textual representation of a bufferized, parsable UpnAlg.</param>
        public static UpnAlg GetParsingAlgorithm(string data)
        {
            return Prea.GetParsingAlgorithm(data, typeof(Pream0));
        }
    }

    /// <summary>
    /// This is a parsing algorithm This algorithm is intended specifically for 16 people in a group. Upns are input to this algorithm and data used to form a Veilid route is output.
    /// This algorithm is intended to be used with veiled security, provides 16 bytes of Shs512 body hash cash as per Prea.OutputBodySizeMin.
    /// This class uses the following security algorithms: Sha512, Bck, Rijndael*, Cofa, Mist
    /// </summary>
    /// <see cref="Pream" />
    public class Pream16 : Pream
    {
        /// <summary>
        /// Size 16 equals OutputBodySizeMin, so bodies are the first 16 bytes of the hash.
        /// </summary>
        public Pream16() : base(16) { }

        /// <param name="buffer">A buffer that is a potentially parsable UpnAlg.</param>
        public static UpnAlg GetParsingAlgorithm(byte[] buffer)
        {
            return Prea.GetParsingAlgorithm(buffer, typeof(Pream16));
        }

        /// <param name="data">A textual representation of a bufferized, parsable UpnAlg.</param>
        public static UpnAlg GetParsingAlgorithm(string data)
        {
            return Prea.GetParsingAlgorithm(data, typeof(Pream16));
        }
    }

    /// <summary>
    /// This is a parsing algorithm This algorithm is intended specifically for 32 people in a group. Upns are input to this algorithm and data used to form a Veilid route is output.
    /// This algorithm is intended to be used with veiled security and provides 32 bytes of Shs512 body hash cash.
    /// This class uses the following security algorithms: Sha512, Bck, Rijndael*, Cofa, Mist
    /// </summary>
    /// <see cref="Pream" />
    public class Pream32 : Pream
    {
        /// <summary>
        /// Bodies are the first 32 bytes of the hash.
        /// </summary>
        public Pream32() : base(32) { }

        /// <param name="buffer">A buffer that is a potentially parsable UpnAlg.</param>
        public static UpnAlg GetParsingAlgorithm(byte[] buffer)
        {
            return Prea.GetParsingAlgorithm(buffer, typeof(Pream32));
        }

        /// <param name="data">A textual representation of a bufferized, parsable UpnAlg.</param>
        public static UpnAlg GetParsingAlgorithm(string data)
        {
            return Prea.GetParsingAlgorithm(data, typeof(Pream32));
        }
    }
}
