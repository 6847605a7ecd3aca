using System;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Hash;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Crypto.Mac;

namespace Solrovex.CoreDocuments
{
    /// <summary>Container of signing information.</summary>
    public class Signature
      : IExpirableAlgorithm
    {
        #region Construction

        /// <summary>For deserialization.</summary>
        protected Signature()
          : base()
          {
            return;
        }

        /// <summary>Container of signing information.</summary>
        /// <param name="upnFingerprint">The upn fingerprint.</param>
        /// <param name="groupUpnFingerprint">The group UPN fingerprint.</param>
        /// <param name="macAlg">The signing algorithm.</param>
        /// <param name="asymmSigningPaddingAlg">The signing padding algorithm.</param>
        /// <param name="sigAuthInfo">The signed authenticated info.</param>
        /// <param name="value">The signature.</param>
        public Signature(Locator upnFingerprint, Locator groupUpnFingerprint,
          MacAlg macAlg, IAsymmSigningPaddingAlg asymmSigningPaddingAlg,
          SignatureAuthenticatedInfo sigAuthInfo, byte[] value)
        {
            // Each required value goes through its validating setter, so a signature cannot be
            // built with a null algorithm, info or empty value.
            UpnFingerprint = upnFingerprint;
            // The group fingerprint is the only field left unvalidated; it may be null when no
            // group applies.
            GroupUpnFingerprint = groupUpnFingerprint;
            MacAlg = macAlg;
            AsymmSigningPaddingAlg = asymmSigningPaddingAlg;
            AuthenticatedInfo = sigAuthInfo;
            Value = value;

            return;
        }

        #endregion


        #region IExpirableAlgorithm Required Overrides

        /// <summary>Gets the absolute time moment of expiration.
        /// <see cref="DateTime.MaxValue"/> when no expiration.</summary>
        public virtual DateTime ExpirationTime
          => KernelUtils.MinTime(MacAlg.ExpirationTime,
            AsymmSigningPaddingAlg.ExpirationTime, AuthenticatedInfo.ExpirationTime);

        #endregion


        #region Instance values

        private Locator _UpnFingerprint = default(Locator);

        private Locator _GroupUpnFingerprint = default(Locator);

        private MacAlg _MacAlg = default(MacAlg);

        private IAsymmSigningPaddingAlg _AsymmSigningPaddingAlg
        = default(IAsymmSigningPaddingAlg);

        private SignatureAuthenticatedInfo _AuthenticatedInfo
        = default(SignatureAuthenticatedInfo);

        private byte[] _Value = default(byte[]);

        #endregion


        #region Properties

        /// <summary>Gets the UPN fingerprint of the signer. The cross-reference is complete:
        /// the signer publisher has an identity or upri with this fingerprint.</summary>
        [Serialize]
        public Locator UpnFingerprint
        {
            get { return _UpnFingerprint; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(UpnFingerprint));
                _UpnFingerprint = value;
            }
        }

        /// <summary>Gets the group UPN fingerprint. The cross-reference is complete:
        /// the group identity can be resolved or it is not locally needed.</summary>
        [Serialize(MustBeDeserialized = false)]
        public Locator GroupUpnFingerprint
        {
            get { return _GroupUpnFingerprint; }
            protected set
            { _GroupUpnFingerprint = value; }
        }

        /// <summary>Gets the message digest algorithm.</summary>
        [Serialize]
        public MacAlg MacAlg
        {
            get { return _MacAlg; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(MacAlg));
                _MacAlg = value;
            }
        }

        /// <summary>Gets the signing padding algorithm.</summary>
        [Serialize]
        public IAsymmSigningPaddingAlg AsymmSigningPaddingAlg
        {
            get { return _AsymmSigningPaddingAlg; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(AsymmSigningPaddingAlg));
                _AsymmSigningPaddingAlg = value;
            }
        }

        /// <summary>Gets the signed authenticated information.</summary>
        [Serialize]
        public SignatureAuthenticatedInfo AuthenticatedInfo
        {
            get { return _AuthenticatedInfo; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(AuthenticatedInfo));
                _AuthenticatedInfo = value;
            }
        }

        /// <summary>Gets the signature.</summary>
        [Serialize]
        public byte[] Value
        {
            get { return _Value; }
            protected set
            {
                // An empty signature value is rejected along with a null one.
                ValidationUtils.ArrayHasContent(value, nameof(Value));
                _Value = value;
            }
        }

        #endregion
    }
}
