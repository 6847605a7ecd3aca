using System;

using Solrovex.Kernel;
using Solrovex.Crypto;
using Solrovex.Crypto.Hash;
using Solrovex.Crypto.Symmetric;

namespace Solrovex.CoreDocuments
{
    /// <summary>
    /// This is a parsing algorithm. Upns are input to this algorithm and data used to form a Veilid route is output.
    /// This algorithm is intended to be used with basic security, provides 64 bytes of Shs512 body hash cash by default and can be optionally changed.
    /// This class uses the following security algorithms: Sha512, Rijndael*, Cofa, Bist
    /// </summary>
    /// <see cref="Prea" />
    [Obsolete]
    public abstract class Preab : Prea
    {
        /// <param name="outputBodySize">The number of bytes the body should output. A value of less than Prea.OutputBodySizeMin or greater than Sha512.AlgSizeBytes will result in an output size of Sha512.AlgSizeBytes.</param>
        protected Preab(int outputBodySize) : base(new Utf8(), new Sha512(), new Bist(new Sha512(), new Rijndael256(SymmPaddings.Pkcs7, SymmChainings.Cbc), 1024), new Cofa(), outputBodySize, FingerprintSeedDef, HostLabelSeedDef, ClassifierSeedDef, SymmEncryptionKeySeedDef) { }
    }

    /// <summary>
    /// This is a parsing algorithm This algorithm is intended specifically for every person in a group. Upns are input to this algorithm and data used to form a Veilid route is output.
    /// This algorithm is intended to be used with basic security and provides 64 bytes of Shs512 body hash cash.
    /// This class uses the following security algorithms: Sha512, Rijndael*, Cofa, Bist
    /// </summary>
    /// <see cref="Preab" />
    [Obsolete]
    public class Prea0 : Preab
    {
        /// <summary>
        /// Size 0 falls below OutputBodySizeMin, so bodies use the full hash length.
        /// </summary>
        public Prea0() : base(0) { }

        /// <param name="buffer">A buffer that is a potentially parsable UpnAlg.</param>
        public static UpnAlg GetParsingAlgorithm(byte[] buffer)
        {
            // Returns a Prea0 only when the buffer names Prea0; otherwise it returns null.
            return Prea.GetParsingAlgorithm(buffer, typeof(Prea0));
        }

        /// <param name="data">A textual representation of a bufferized, parsable UpnAlg.</param>
        public static UpnAlg GetParsingAlgorithm(string data)
        {
            return Prea.GetParsingAlgorithm(data, typeof(Prea0));
        }
    }

    /// <summary>
    /// This is a parsing algorithm This algorithm is intended specifically for 16 people in a group. Upns are input to this algorithm and data used to form a Veilid route is output.
    /// This algorithm is intended to be used with basic security, provides 16 bytes of Shs512 body hash cash as per Prea.OutputBodySizeMin.
    /// This class uses the following security algorithms: Sha512, Rijndael*, Cofa, Bist
    /// </summary>
    /// <see cref="Preab" />
    [Obsolete]
    public class Prea16 : Preab
    {
        /// <summary>
        /// Size 16 equals OutputBodySizeMin, so bodies are the first 16 bytes of the hash.
        /// </summary>
        public Prea16() : base(16) { }

        /// <param name="buffer">A buffer that is a potentially parsable UpnAlg.</param>
        public static UpnAlg GetParsingAlgorithm(byte[] buffer)
        {
            return Prea.GetParsingAlgorithm(buffer, typeof(Prea16));
        }

        /// <param name="data">A textual representation of a bufferized, parsable UpnAlg.</param>
        public static UpnAlg GetParsingAlgorithm(string data)
        {
            return Prea.GetParsingAlgorithm(data, typeof(Prea16));
        }
    }

    /// <summary>
    /// This is a parsing algorithm This algorithm is intended specifically for 32 people in a group. Upns are input to this algorithm and data used to form a Veilid route is output.
    /// This algorithm is intended to be used with basic security and provides 32 bytes of Shs512 body hash cash.
    /// This class uses the following security algorithms: Sha512, Rijndael*, Cofa, Bist
    /// </summary>
    /// <see cref="Preab" />
    [Obsolete]
    public class Prea32 : Preab
    {
        /// <summary>
        /// Bodies are the first 32 bytes of the hash.
        /// </summary>
        public Prea32() : base(32) { }

        /// <param name="buffer">A buffer that is a potentially parsable UpnAlg.</param>
        public static UpnAlg GetParsingAlgorithm(byte[] buffer)
        {
            // Returns a Prea32 only when the buffer names Prea32; otherwise it returns null.
            return Prea.GetParsingAlgorithm(buffer, typeof(Prea32));
        }

        /// <param name="data">A textual representation of a bufferized, parsable UpnAlg.</param>
        public static UpnAlg GetParsingAlgorithm(string data)
        {
            return Prea.GetParsingAlgorithm(data, typeof(Prea32));
        }
    }
}
