using System;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// An action request corresponds to an action that the recipient account is requested to perform and holds the information necessary to carry it out. It is signed on behalf of the initiator, so that the initiator is known to have actually requested the action.
    /// </summary>
    public abstract class ActionRequest : SignedDocument, IInitiatorUpnFingerprintContainer, IRecipientUpnFingerprintContainer
    {
        /// <summary>
        /// Document filter identifier for <see cref="InitiatorUpnFingerprint"/>.
        /// </summary>
        public const string InitiatorUpnFingerprintFilterIdentifier = "ActionRequest.InitiatorUpnFingerprint#4";

        /// <summary>
        /// Document filter identifier for <see cref="RecipientUpnFingerprint"/>.
        /// </summary>
        public const string RecipientUpnFingerprintFilterIdentifier = "ActionRequest.RecipientUpnFingerprint#5";

        /// <summary>
        /// Document filter identifier for <see cref="RecipientTextualUpn"/>.
        /// </summary>
        public const string RecipientTextualUpnFilterIdentifier = "ActionRequest.RecipientTextualUpn#6";

        /// <summary>
        /// Document filter identifier for <see cref="TransportedSheafLocator"/>.
        /// </summary>
        public const string TransportedSheafLocatorFilterIdentifier = "ActionRequest.TransportedSheafLocator#7";

        /// <summary>
        /// Document filter identifier for <see cref="DocumentExpirationTime"/>.
        /// </summary>
        public const string DocumentExpirationTimeFilterIdentifier = "ActionRequest.DocumentExpirationTime#8";

        /// <summary>
        /// Set only through the validating setter, so it is never null once the public constructor
        /// has run; the protected constructor leaves it unset until deserialization fills it.
        /// </summary>
        private Locator _InitiatorUpnFingerprint;
        /// <summary>
        /// Stays at MaxValue when no validity is given, so the minimum taken in ExpirationTime then
        /// falls to the base expiration and the recipient UPN expiration alone.
        /// </summary>
        private DateTime _DocumentExpirationTime = DateTime.MaxValue;
        /// <summary>
        /// Read by ExpirationTime and by both recipient filter properties, so those members need
        /// this to be set before they are used.
        /// </summary>
        private Upn _RecipientUpn;
        /// <summary>
        /// Holds the key in clear, exactly as it is serialized; the response service uses it to
        /// encrypt the response.
        /// </summary>
        private byte[] _ResponseEncryptionKey;

        /// <summary>
        /// Gets the type of the action response supposed to be sent in return.
        /// </summary>
        public abstract Type ActionResponseType { get; }

        /// <summary>
        /// <see cref="Document.Document()"/>.
        /// </summary>
        protected ActionRequest() 
        {
        }

        /// <summary>
        /// <see cref="SignedDocument.SignedDocument(Locator, MacAlg, IAsymmSigningPaddingAlg, IHashSerializer)"/>.
        /// </summary>
        /// <param name="initiatorUpnFingerprint">Fingerprint of the UPN of the account on whose behalf the action request is made. Must have content.</param>
        /// <param name="recipientUpn">UPN of the account to perform the action. Must have content.</param>
        /// <param name="actionRequestValidity">Number of minutes, from <see cref="Sheaf.CreationTime"/>, until which the action request is valid. No limit if the number is zero or negative.</param>
        /// <param name="responseEncryptionKeySize">Size in bytes of the symmetric encryption key that the action response service must use to encrypt the response. If zero or negative, 32 is taken.</param>
        public ActionRequest(Locator instanceLocator, MacAlg macAlg, IAsymmSigningPaddingAlg asymmSigningPaddingAlg, IHashSerializer signatureHashSerializer, Locator initiatorUpnFingerprint, Upn recipientUpn, int actionRequestValidity, int responseEncryptionKeySize) : base(instanceLocator, macAlg, asymmSigningPaddingAlg, signatureHashSerializer)
        {
            // The setters validate their values, so a fingerprint or UPN without content throws
            // here, before any expiry or key work is done.
            InitiatorUpnFingerprint = initiatorUpnFingerprint;
            RecipientUpn = recipientUpn;

            // Zero or negative means no limit, and the field keeps MaxValue. For example, a
            // validity of 30 with a creation time of 10:00 gives an expiry of 10:30.
            if (actionRequestValidity > 0)
                DocumentExpirationTime = CreationTime.AddMinutes(actionRequestValidity);

            // A size of zero or less falls back to 32 bytes. Any size outside 16 to 128 is
            // rejected by the setter below.
            if (responseEncryptionKeySize <= 0)
                responseEncryptionKeySize = 32;

            // A fresh random key is drawn for every request, so two requests never share a
            // response key through this constructor.
            ResponseEncryptionKey = EntropyPool.GetBytes(responseEncryptionKeySize, true);
        }

        /// <summary>
        /// Gets a value indicating whether the client may update itself before sending the action request.
        /// </summary>
        public virtual bool NeedsUpdateBeforeSending => false;

        /// <summary>
        /// Gets a value indicating whether the service will save the action request after it has validated it and before it has executed it.
        /// </summary>
        public virtual bool ServiceSavesReceivedActionRequest => false;

        /// <summary>
        /// Gets a value indicating whether the service will save the data it generates and that are necessary to complete the action and allow it to be resumed.
        /// <para>If true, <see cref="TransportedSheafLocator"/> must not be null.</para>
        /// </summary>
        public virtual bool ServiceSavesProgress => false;

        /// <summary>
        /// Gets a value indicating whether the service will ignore the action request if <see cref="TransportedSheaf"/> already exists in its repository.
        /// </summary>
        public virtual bool ServiceIgnoresActionRequestIfTransportedSheafExists => true;

        /// <summary>
        /// Gets a value indicating whether the service will save the <see cref="ActionResponse"/> after it has built it and before it sends it to the client.
        /// </summary>
        public virtual bool ServiceSavesSentActionResponse => false;

        /// <summary>
        /// Gets a value indicating whether the returned response can be recreated by the constructor <see cref="ActionResponse(Locator, ActionRequest, SecondaryProcessingState)"/>.
        /// </summary>
        public virtual bool ServiceResponseIsConsistentWithStandardConstructor => false;

        /// <summary>
        /// Gets a value indicating whether the service must compress the response if the latter must be encrypted before sending it.
        /// </summary>
        public virtual bool ServiceShouldCompressResponse => true;

        /// <summary>
        /// Gets a value indicating whether the service may update the user interface when an exception occurs.
        /// </summary>
        public virtual bool ServiceMayUpdateUiOnException => false;

        /// <summary>
        /// Gets a value indicating whether the action response needs a larger communication cache.
        /// </summary>
        public virtual bool ActionResponseRequiresLargeCommunicationCacheSize => false;

        /// <summary>
        /// <see cref="Solrovex.Kernel.Serialization.IDocument.ExpirationTime"/>.
        /// <para>Action request has an additional expiration date defined by <see cref="DocumentExpirationTime"/>, and it can be passed earlier when the UPN of the recipient expires.</para>
        /// </summary>
        public override DateTime ExpirationTime
        {
            // The earliest of the three expirations wins. A request can therefore expire before
            // its own DocumentExpirationTime when the recipient UPN expires first.
            get => KernelUtils.MinTime(base.ExpirationTime, DocumentExpirationTime, RecipientUpn.ExpirationTime);
        }

        /// <summary>
        /// Gets the fingerprint of the UPN that is to perform the requested action.
        /// <para>Document filter identifier is <see cref="RecipientUpnFingerprintFilterIdentifier"/>.</para>
        /// </summary>
        [SpeckleFilter(RecipientUpnFingerprintFilterIdentifier)]
        public Locator RecipientUpnFingerprint => RecipientUpn.Fingerprint;

        /// <summary>
        /// Gets the textual representation of the UPN that is to perform the requested action.
        /// <para>Document filter identifier is <see cref="RecipientTextualUpnFilterIdentifier"/>.</para>
        /// </summary>
        [SpeckleFilter(RecipientTextualUpnFilterIdentifier)]
        public string RecipientTextualUpn => RecipientUpn.ToString();

        /// <summary>
        /// If the action request is known to transport a sheaf, returns it.
        /// </summary>
        public virtual ISheaf TransportedSheaf { get => null; }

        /// <summary>
        /// Gets the locator of <see cref="TransportedSheaf"/>. Returns null if <see cref="TransportedSheaf"/> is null.
        /// <para>Document filter identifier is <see cref="TransportedSheafLocatorFilterIdentifier"/>.</para>
        /// </summary>
        [SpeckleFilter(TransportedSheafLocatorFilterIdentifier)]
        public Locator TransportedSheafLocator { get => TransportedSheaf == null ? null : TransportedSheaf.InstanceLocator; }

        /// <summary>
        /// Gets the fingerprint of the UPN that requests to perform the action.
        /// <para>Document filter identifier is <see cref="InitiatorUpnFingerprintFilterIdentifier"/>.</para>
        /// </summary>
        [Serialize, SpeckleFilter(InitiatorUpnFingerprintFilterIdentifier)]
        public Locator InitiatorUpnFingerprint
        {
            get => _InitiatorUpnFingerprint;
            // The setter is protected so that only derived types and deserialization can assign
            // the value; it rejects values without content.
            protected set
            {
                ValidationUtils.ObjectHasContent(value);
                _InitiatorUpnFingerprint = value;
            }
        }

        /// <summary>
        /// Gets the upn of the account that is to perform the requested action.
        /// </summary>
        [Serialize]
        public Upn RecipientUpn
        {
            get => _RecipientUpn;
            protected set
            {
                ValidationUtils.ObjectHasContent(value);
                _RecipientUpn = value;
            }
        }

        /// <summary>
        /// Gets the expiration time specific to this document, and which is defined at its creation.
        /// <para>Document filter identifier is <see cref="DocumentExpirationTimeFilterIdentifier"/>.</para>
        /// </summary>
        [Serialize, SpeckleFilter(DocumentExpirationTimeFilterIdentifier)]
        public DateTime DocumentExpirationTime { get => _DocumentExpirationTime; protected set => _DocumentExpirationTime = value; }

        /// <summary>
        /// Gets key (in clear) that the action response service must use to encrypt the action response.
        /// </summary>
        [Serialize]
        public byte[] ResponseEncryptionKey
        {
            get => _ResponseEncryptionKey;
            protected set
            {
                // The length must lie between 16 and 128 bytes. This check runs on deserialized
                // values as well as on the key generated by the constructor.
                ValidationUtils.Array(value, 16, 128);
                _ResponseEncryptionKey = value;
            }
        }

        /// <summary>
        /// Validates the action request.
        /// </summary>
        protected virtual void Validate()
        {
            // A request that saves progress has to point at its transported sheaf, so that the
            // saved progress can be tied to it. Derived types that return true for
            // ServiceSavesProgress must also override TransportedSheaf.
            if (ServiceSavesProgress && TransportedSheafLocator == null)
                throw new ValidationException("The progress associated to the action request is saved, so the locator of the transported sheaf must exist.", null, null, new ExceptionDetail("Action request type", GetType().FullName), new ExceptionDetail("Action request locator", InstanceLocator));
        }

        /// <summary>
        /// Validates the action request before it is serialized.
        /// </summary>
        protected virtual void Serializing()
        {
            // Validation runs on both sides, before serialization and after deserialization, so an
            // inconsistent request is neither sent nor accepted.
            Validate();
        }

        /// <summary>
        /// Validates the action request after it has been deserialized.
        /// </summary>
        protected virtual void Deserialized()
        {
            // Runs after the fields are filled, so the overridden flags and TransportedSheaf
            // already reflect the received data.
            Validate();
        }
    }
}
