using System;

using Solrovex.Kernel;
using Solrovex.Crypto.Hash;

namespace Solrovex.CoreDocuments
{
    /// <summary>
    /// This is a parsing algorithm. Upns are input to this algorithm and data used to form a Veilid route is output.
    /// </summary>
    /// <see cref="Prea" />
    public abstract class Prea : UpnAlg
    {
        /// <summary>
        /// Parse treats any output body size below this as "use the full hash length", and
        /// GenerateBody does not shorten the hash below it. A size of 0 therefore means the full
        /// hash.
        /// </summary>
        public const int OutputBodySizeMin = 16;
        /// <summary>
        /// Passed to every BinaryNodeStream, so reading and writing use the same per-value size
        /// prefix. If one side changes it, UPNs no longer parse.
        /// </summary>
        public const int ValueSizeBufferSize = 1;
        /// <summary>
        /// The four seeds are mixed into every body hash, and each one is also prefixed to one
        /// derived value. Changing any of them changes every body, fingerprint, label, classifier
        /// and key.
        /// </summary>
        public const string FingerprintSeedDef = "Just as a cell doesn't define us, so we aren't just a thought or an instinct.";
        public const string HostLabelSeedDef = "Upon a frozen see of stars, a ship is sailing in eternity.";
        public const string ClassifierSeedDef = "I am not a part of the primordial soup where all life forms are one entity.";
        public const string SymmEncryptionKeySeedDef = "Aim for the stars. Even if you fail, you'll be in good company.";

        protected Prea(TextEncoding textEncoding, HashAlg hashAlg, SteganographicAlg steganographicAlg, ICommunicationFrameAlg communicationFrameAlg, int outputBodySize, string fingerprintSeed, string hostLabelSeed, string classifierSeed, string symmEncryptionKeySeed)
            : base(textEncoding, hashAlg, steganographicAlg, communicationFrameAlg, outputBodySize, fingerprintSeed, hostLabelSeed, classifierSeed, symmEncryptionKeySeed) { }

        /// <param name="buffer">A buffer that is a potentially parsable UpnAlg.</param>
        public static UpnAlg GetParsingAlgorithm(byte[] buffer, Type parsingAlgType)
        {
            // An empty buffer or a null type throws here rather than returning null. Only a wrong
            // algorithm name yields null.
            ValidationUtils.ArrayHasContent(buffer, nameof(buffer));
            ValidationUtils.ObjectHasContent(parsingAlgType, nameof(parsingAlgType));

            BinaryNodeStream strm = new BinaryNodeStream(ValueSizeBufferSize, buffer);
            // If the first node cannot be read within 150, the input is taken as not being a UPN
            // of this kind, and the method returns null instead of throwing.
            if (!strm.CanReadFirstNode(150)) return null;

            string algName = (string)strm.ReadValue(typeof(string));
            // The name stored at the start of the buffer must match the registered name of the
            // requested type exactly. Otherwise the method returns null, so callers can try each
            // algorithm in turn.
            if (TextUtils.Equals(RegistrableAlgorithmUtils.GetAlgorithmName(parsingAlgType), algName)) return (UpnAlg)RegistrableAlgorithms.InstantiateGlobal(algName, parsingAlgType);
            return null;
        }

        /// <param name="data">A textual representation of a bufferized, parsable UpnAlg.</param>
        public static UpnAlg GetParsingAlgorithm(string data, Type parsingAlgType)
        {
            // Whitespace is removed first, so the grouped text from GenerateTextualUpn can be
            // pasted back in as it is.
            data = TextUtils.DeleteWhitespaces(data);

            int dataLen = data.Length;
            // This bounds the text before it is decoded. The 150 limit is the same one used for
            // the first node in the buffer overload.
            if (dataLen < ValueSizeBufferSize || dataLen > 150) return null;

            // The decoded bytes are flipped back here because GenerateTextualUpn flips them before
            // encoding.
            return GetParsingAlgorithm(BufferUtils.Flip(TextUtils.Text32ToArray(data)), parsingAlgType);
        }

        /// <summary>
        /// Called during the parsing of a Veilid route. Parse should be called after a call to GetParsingAlgorithm.
        /// </summary>
        /// <param name="upnData">The result of GenerateBinaryUpn.</param>
        public override Upn Parse(byte[] upnData)
        {
            ValidationUtils.ArrayHasContent(upnData, nameof(upnData));

            BinaryNodeStream strm = new BinaryNodeStream(ValueSizeBufferSize, upnData);

            // Fields are read in the order GenerateBinaryUpn writes them: name, port, body,
            // checksum. Reordering either side breaks every stored UPN.
            UpnAlg upnAlg = RegistrableAlgorithms.InstantiateGlobal((string)strm.ReadValue(typeof(string)), GetType()) as UpnAlg;
            ushort upnPort = (ushort)strm.ReadValue(typeof(ushort));

            // For example, Pream16 expects 16 bytes. Pream0 (size 0) and any size under 16 expect
            // HashAlg.AlgSizeBytes.
            int bodySize = OutputBodySize >= OutputBodySizeMin ? OutputBodySize : HashAlg.AlgSizeBytes;
            byte[] body = (byte[])strm.ReadValue(typeof(byte[]));
            int bodyLength = body != null ? body.Length : 0;
            // A missing body counts as length 0, so it fails here with a clear message rather than
            // later in the Upn constructor.
            if (bodyLength != bodySize) throw new ValidationException(
                $"The UPN algorithm \"{RegistrableAlgorithmUtils.GetAlgorithmName(upnAlg)}\" requires a body size {bodySize} not {bodyLength}.");

            // The position is captured before the checksum is read, so the recomputation sees the
            // data that preceded it.
            int checkSumIndex = strm.Position;
            ushort checkSum = (ushort)strm.ReadValue(typeof(ushort));
            ushort checkSum2 = BufferUtils.ComputeChecksum16(strm.ToArray(), checkSumIndex);
            // A checksum mismatch throws rather than returning null, unlike GetParsingAlgorithm.
            if (checkSum != checkSum2) throw new ValidationException("The UPN checksum is invalid.");

            // The Upn constructor rejects port 0, so a parsed port of 0 throws there.
            return new Upn(upnAlg, upnPort, body);
        }

        /// <summary>
        /// Called during the parsing of a Veilid route. Parse should be called after a call to GetParsingAlgorithm.
        /// </summary>
        /// <param name="upnData">The result of GenerateTextualUpn.</param>
        public override Upn Parse(string upnData)
        {
            upnData = TextUtils.DeleteWhitespaces(upnData);
            // The text is validated after whitespace removal, so input that is only whitespace is
            // rejected.
            ValidationUtils.Text(upnData, -1, -1, TextValidations.MinOne | TextValidations.HasContent, nameof(upnData));
            byte[] buffer = BufferUtils.Flip(TextUtils.Text32ToArray(upnData));
            return Parse(buffer);
        }

        /// <param name="upnBodySource">The domain that this UPN is intended for.</param>
        /// <returns>The body hash, shortened to the output body size when one is set.</returns>
        public override byte[] GenerateBody(IUpnBodySource upnBodySource)
        {
            ValidationUtils.ObjectHasContent(upnBodySource, nameof(upnBodySource));

            // body
            byte[] body = HashAlg.Compute(TextEncoding, true, FingerprintSeed, HostLabelSeed, ClassifierSeed, SymmEncryptionKeySeed, upnBodySource.GetUpnBodySource());
            // The hash is shortened only when a size of at least 16 is set and that size is below
            // the hash length.
            if (OutputBodySize >= OutputBodySizeMin && OutputBodySize < body.Length)
            {
                int takeCount = Math.Min(body.Length, OutputBodySize);
                byte[] body2 = new byte[takeCount];
                System.Buffer.BlockCopy(body, 0, body2, 0, takeCount);
                return body2;
            }
            return body;
        }

        /// <param name="upn">An UPN.</param>
        public override byte[] GenerateBinaryUpn(Upn upn)
        {
            ValidationUtils.ObjectHasContent(upn, nameof(upn));

            // format
            BinaryNodeStream strm = new BinaryNodeStream(ValueSizeBufferSize, TextEncoding);
            strm.WriteValue(RegistrableAlgorithmUtils.GetAlgorithmName(upn.UpnAlg));
            strm.WriteValue(upn.Port);
            strm.WriteValue(upn.Body);

            // hash
            ushort checkSum = BufferUtils.ComputeChecksum16(strm.ToArray(), 0);
            strm.WriteValue(checkSum);
            return strm.ToArray();
        }

        /// <param name="upn">An UPN.</param>
        public override string GenerateTextualUpn(Upn upn)
        {
            // The bytes are flipped before text encoding, and the string overloads flip them back.
            // The text is grouped by 4 with spaces, which parsing strips out.
            return TextUtils.ArrayToMoteText32(BufferUtils.Flip(GenerateBinaryUpn(upn)), 4, " ");
        }

        /// <param name="upn">The UPN that this fingerprint should be generated from.</param>
        /// <remarks>The fingerprint works as a unique primary encryption domain.</remarks>
        public override Locator GenerateFingerprint(Upn upn)
        {
            // Every derived value hashes the full binary UPN, so the algorithm name, port and
            // checksum all affect the result, not just the body.
            byte[] body = GenerateBinaryUpn(upn);
            return new Locator(HashAlg.Compute(TextEncoding, true, FingerprintSeed, body));
        }

        /// <param name="upn">The UPN that this host label should be generated from.</param>
        /// <seealso cref="Upn.ShortHostLabel" />
        /// <seealso cref="Upn.LongHostLabel" />
        public override string GenerateHostLabel(Upn upn, bool generateLongHostLabel)
        {
            byte[] body = GenerateBinaryUpn(upn);
            string hostLabel = TextUtils.ArrayToText16(HashAlg.Compute(TextEncoding, true, HostLabelSeed, body), false, 0, null);
            // A long label is 63 characters, the DNS label length limit; a short label is 32. Both
            // are cut from the text form of the hash.
            int takeCount = generateLongHostLabel ? 63 : 32;
            return TextUtils.GetBeginning(hostLabel, takeCount, false, 1, null);
        }

        /// <param name="upn">The UPN that this Veilid route classifier should be generated from.</param>
        /// <remarks>Used for mapping Veilid routes to rooms. All members of a room share the same Veilid route classifier.</remarks>
        public override string GenerateClassifier(Upn upn)
        {
            byte[] body = GenerateBinaryUpn(upn);
            // The classifier is capped at CoreDocumentsConsts.UpnClassifierSizeMax characters.
            // Members share a room only if their binary UPNs hash alike.
            return TextUtils.GetBeginning(TextUtils.ArrayToText16(HashAlg.Compute(TextEncoding, true, ClassifierSeed, body), false, 0, null), CoreDocumentsConsts.UpnClassifierSizeMax);
        }

        /// <param name="upn">The UPN that this Veilid route packet key should be generated fro.</param>
        /// <remarks>Used to increase of the difficulty of decrypting packets inside a Veilid route. This value doesn't need to be a secret.</remarks>
        public override byte[] GenerateSymmEncryptionKey(Upn upn)
        {
            byte[] body = GenerateBinaryUpn(upn);
            // The key is the full hash output under its own seed, so it differs from the
            // fingerprint for the same UPN.
            return HashAlg.Compute(TextEncoding, true, SymmEncryptionKeySeed, body);
        }
    }
}
