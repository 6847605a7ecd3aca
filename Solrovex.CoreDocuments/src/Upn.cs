using System;

using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
    /// <summary>
    /// An Upn is a data type that can be used to create a packet encryption key and route used for communication in a Veilid route.
    /// The Port and Body values of an Upn are used to the create a Veilid route.
    /// A Locator of the Upn can be used to create a fingerprint. The fingerprint works as a unique primary encryption domain.
    /// Host labels can be used in a URI to create a route. They form the beginning part of the URI domain.
    /// A classifier maps people to rooms.
    /// Every session key established in a Veilid route should include a packet key. Its purpose is to increase security and is not intended to be secret.
    /// </summary>
    public class Upn : IExpirableAlgorithm, IDocument
    {
        private Locator _Fingerprint;
        private string _LongHostLabel;
        private string _ShortHostLabel;
        private string _Classifier;
        private byte[] _SymmEncryptionKey;

        private UpnAlg _UpnAlg;
        private ushort _Port;
        private byte[] _Body;

        /// <summary>
        /// Parameterless constructor for subclasses. It runs none of the setter validation.
        /// </summary>
        protected Upn()
        {
        }

        /// <param name="upnAlg">The UPN algorithm.</param>
        /// <param name="port">The port the UPN is using.</param>
        /// <param name="body">The body from the UPN.</param>
        public Upn(UpnAlg upnAlg, ushort port, byte[] body)
        {
            // UpnAlg is set without a null check. A null algorithm only fails when a derived value
            // or ToString is first used.
            UpnAlg = upnAlg;
            Port = port;
            Body = body;
        }

        /// <summary>
        /// Used to create unique primary encryption domains.
        /// </summary>
        public Locator Fingerprint
        {
            get
            {
                // Each derived value is computed on first access and cached until a setter clears
                // it.
                if (_Fingerprint == null) _Fingerprint = GenerateFingerprint();
                return _Fingerprint;
            }
        }

        /// <summary>
        /// The long form of the host label.
        /// </summary>
        /// <seealso cref="ShortHostLabel" />
        public string LongHostLabel
        {
            get
            {
                // The long and short labels are cached separately, although both come from the
                // same hash.
                if (_LongHostLabel == null) _LongHostLabel = GenerateHostLabel(true);
                return _LongHostLabel;
            }
        }

        /// <summary>
        /// The short form of the host label.
        /// </summary>
        /// <seealso cref="LongHostLabel" />
        public string ShortHostLabel
        {
            get
            {
                if (_ShortHostLabel == null) _ShortHostLabel = GenerateHostLabel(false);
                return _ShortHostLabel;
            }
        }

        /// <summary>
        /// Used route classification purposes. Different from a classification document.
        /// </summary>
        public string Classifier
        {
            get
            {
                if (_Classifier == null) _Classifier = GenerateClassifier();
                return _Classifier;
            }
        }

        public byte[] SymmEncryptionKey
        {
            get
            {
                if (_SymmEncryptionKey == null) _SymmEncryptionKey = GenerateSymmEncryptionKey();
                return _SymmEncryptionKey;
            }
        }

        /// <seealso cref="IExpirableAlgorithm.ExpirationTime" />
        public virtual DateTime ExpirationTime
        {
            get
            {
                return UpnAlg.ExpirationTime;
            }
        }

        [SerializeAttribute]
        public UpnAlg UpnAlg
        {
            get
            {
                return _UpnAlg;
            }
            protected set
            {
                // Every setter clears all five caches, because each derived value depends on the
                // algorithm, port and body together.
                _UpnAlg = value;
                _Fingerprint = null;
                _LongHostLabel = null;
                _ShortHostLabel = null;
                _Classifier = null;
                _SymmEncryptionKey = null;
            }
        }

        [SerializeAttribute]
        public ushort Port
        {
            get
            {
                return _Port;
            }
            protected set
            {
                // Port 0 is rejected; the range is 1 to 65535.
                ValidationUtils.Integer(value, 1, 65535, nameof(Port));
                _Port = value;
                _Fingerprint = null;
                _LongHostLabel = null;
                _ShortHostLabel = null;
                _Classifier = null;
                _SymmEncryptionKey = null;
            }
        }

        [SerializeAttribute]
        public byte[] Body
        {
            get
            {
                return _Body;
            }
            protected set
            {
                // A null or empty body throws. The array is kept by reference, so changing it
                // afterwards leaves stale cached values.
                ValidationUtils.ArrayHasContent(value, nameof(Body));
                _Body = value;
                _Fingerprint = null;
                _LongHostLabel = null;
                _ShortHostLabel = null;
                _Classifier = null;
                _SymmEncryptionKey = null;
            }
        }

        /// <summary>
        /// Call to get the textual representation of a UPN.
        /// </summary>
        public override string ToString()
        {
            return UpnAlg.GenerateTextualUpn(this);
        }

        public bool Equals(Upn upn)
        {
            ValidationUtils.ObjectHasContent(upn, nameof(upn));
            // Two UPNs are equal when their fingerprints match. This computes both fingerprints,
            // and a null argument throws instead of returning false.
            return Fingerprint.Equals(upn.Fingerprint);
        }

        public bool Equals(Locator upnFingerprint)
        {
            ValidationUtils.ObjectHasContent(upnFingerprint, nameof(upnFingerprint));
            return Fingerprint.Equals(upnFingerprint);
        }

        /// <summary>
        /// Recomputes on every call and does not fill the cache; the Fingerprint property does.
        /// </summary>
        public Locator GenerateFingerprint()
        {
            return UpnAlg.GenerateFingerprint(this);
        }

        public string GenerateHostLabel(bool generateLongHostLabel)
        {
            return UpnAlg.GenerateHostLabel(this, generateLongHostLabel);
        }

        public string GenerateClassifier()
        {
            return UpnAlg.GenerateClassifier(this);
        }

        public byte[] GenerateSymmEncryptionKey()
        {
            return UpnAlg.GenerateSymmEncryptionKey(this);
        }

        /// <summary>
        /// Call to generate and cache all derived data.
        /// </summary>
        public void GenerateAllLazyLoaded()
        {
            // Fills every cache at once, for example so that no hashing happens later on first
            // access.
            _Fingerprint = GenerateFingerprint();
            _LongHostLabel = GenerateHostLabel(true);
            _ShortHostLabel = GenerateHostLabel(false);
            _Classifier = GenerateClassifier();
            _SymmEncryptionKey = GenerateSymmEncryptionKey();
        }
    }
}
