using System;

using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Crypto;
using Solrovex.Crypto.Hash;

namespace Solrovex.CoreDocuments
{
    /// <summary>
    /// UpnAlg specifies the algorithms used to parse a Veilid route and about how it generates data from a Veilid route.
    /// An algorithm should provide its own static class GetParsingAlgorithm for parsing Upns.
    /// </summary>
    public abstract class UpnAlg : IParsingAlgorithm, IImmutableAlgorithm, IDocument
    {
        private TextEncoding _TextEncoding;
        private HashAlg _HashAlg;
        private SteganographicAlg _SteganographicAlg;
        private ICommunicationFrameAlg _CommunicationFrameAlg;

        /// <summary>
        /// This size and the seeds are set once in the constructor and are not serialized, so they
        /// come from the concrete type's constructor.
        /// </summary>
        protected int OutputBodySize;
        protected string FingerprintSeed;
        protected string HostLabelSeed;
        protected string ClassifierSeed;
        protected string SymmEncryptionKeySeed;

        public abstract Upn Parse(byte[] upnData);
        public abstract Upn Parse(string upnData);
        public abstract byte[] GenerateBody(IUpnBodySource upnBodySource);

        public abstract byte[] GenerateBinaryUpn(Upn upn);
        public abstract string GenerateTextualUpn(Upn upn);

        public abstract Locator GenerateFingerprint(Upn upn);
        public abstract string GenerateHostLabel(Upn upn, bool generateLongHostLabel);
        public abstract string GenerateClassifier(Upn upn);
        public abstract byte[] GenerateSymmEncryptionKey(Upn upn);

        /// <summary>
        /// Seeds must be non-empty and the four algorithms non-null. The property setters throw on
        /// null.
        /// </summary>
        protected UpnAlg(TextEncoding textEncoding, HashAlg hashAlg, SteganographicAlg steganographicAlg, ICommunicationFrameAlg communicationFrameAlg, int outputBodySize, string fingerprintSeed, string hostLabelSeed, string classifierSeed, string symmEncryptionKeySeed)
        {
            // Seeds are checked before anything is assigned, so a bad seed leaves no half-built
            // object.
            ValidationUtils.TextHasContent(fingerprintSeed, nameof(fingerprintSeed));
            ValidationUtils.TextHasContent(hostLabelSeed, nameof(hostLabelSeed));
            ValidationUtils.TextHasContent(classifierSeed, nameof(classifierSeed));
            ValidationUtils.TextHasContent(symmEncryptionKeySeed, nameof(symmEncryptionKeySeed));

            OutputBodySize = outputBodySize;
            FingerprintSeed = fingerprintSeed;
            HostLabelSeed = hostLabelSeed;
            ClassifierSeed = classifierSeed;
            SymmEncryptionKeySeed = symmEncryptionKeySeed;

            TextEncoding = textEncoding;
            HashAlg = hashAlg;
            SteganographicAlg = steganographicAlg;
            CommunicationFrameAlg = communicationFrameAlg;
        }

        /// <seealso cref="IExpirableAlgorithm.ExpirationTime" />
        public virtual DateTime ExpirationTime
        {
            get
            {
                // The earliest of the hash and steganographic expirations. The frame algorithm and
                // encoding do not count.
                return KernelUtils.MinTime(HashAlg.ExpirationTime, SteganographicAlg.ExpirationTime);
            }
        }

        /// <summary>
        /// The text encoding used with this algorithm.
        /// </summary>
        [SerializeAttribute]
        public TextEncoding TextEncoding
        {
            get
            {
                return _TextEncoding;
            }
            protected set
            {
                // The encoding turns seeds and names into bytes, so any change alters every hash
                // this algorithm produces.
                ValidationUtils.ObjectHasContent(value, nameof(TextEncoding));
                _TextEncoding = value;
            }
        }

        /// <summary>
        /// Used to create the body, fingerprints, host labels, classifers and encryption keys.
        /// </summary>
        [SerializeAttribute]
        public HashAlg HashAlg
        {
            get
            {
                return _HashAlg;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(HashAlg));
                _HashAlg = value;
            }
        }

        /// <summary>
        /// Used to hide the port number a Veilid route is masquerading as.
        /// </summary>
        [SerializeAttribute]
        public SteganographicAlg SteganographicAlg
        {
            get
            {
                return _SteganographicAlg;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(SteganographicAlg));
                _SteganographicAlg = value;
            }
        }

        /// <summary>
        /// Primarily used to encrypt the packet key used in a Veilid Route so others cannot see it.
        /// </summary>
        [SerializeAttribute]
        public ICommunicationFrameAlg CommunicationFrameAlg
        {
            get
            {
                return _CommunicationFrameAlg;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(CommunicationFrameAlg));
                _CommunicationFrameAlg = value;
            }
        }
    }
}
