/*
 * A Post sent to one recipient, identified by UPN fingerprint, that carries a set of attached
 * files and two flags about media files and an image preview. The recipient, the attachment count
 * and both flags each have a speckle filter identifier, and the count's identifier also names
 * HasAttachedFiles after a '>'. AttachedFiles starts as an empty collection and its setter rejects
 * null, so AttachedFilesCount and HasAttachedFiles read Count without a null check.
 */
using Solrovex.CoreDocuments;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.PeerDocuments
{
    public class Letter : Post, IRecipientUpnFingerprintContainer
    {
        #region Constructors

        protected Letter() { }


        public Letter(
            Locator instanceLocator,
            Crypto.Mac.MacAlg macAlg,
            IAsymmSigningPaddingAlg asymmSigningPaddingAlg,
            IHashSerializer signatureHashSerializer,
            Locator initiatorUpnFingerprint,
            string message,
            string emoticonSymbol,
            bool isTransient,
            Locator recipientUpnFingerprint,
            AttachedFiles attachedFiles,
            bool hasAttachedMediaFiles,
            bool hasImagePreview)
            : base(instanceLocator, macAlg, asymmSigningPaddingAlg, signatureHashSerializer, initiatorUpnFingerprint, message, emoticonSymbol, isTransient)
        {
            RecipientUpnFingerprint = recipientUpnFingerprint;

            // A null attachedFiles fails validation here instead of keeping the empty default.
            AttachedFiles = attachedFiles;
            HasAttachedMediaFiles = hasAttachedMediaFiles;
            HasImagePreview = hasImagePreview;
        }
        #endregion


        #region SpeckleFilter identifier constants

        public const string RecipientUpnFingerprintFilterIdentifier = "Letter.RecipientUpnFingerprint#10";
        public const string AttachedFilesCountFilterIdentifier = "Letter.AttachedFilesCount#11>Letter.HasAttachedFiles";
        public const string HasAttachedMediaFilesFilterIdentifier = "Letter.HasAttachedMediaFiles#12";
        public const string HasImagePreviewFilterIdentifier = "Letter.HasImagePreview#13";

        #endregion


        #region Properties

        [SpeckleFilter(AttachedFilesCountFilterIdentifier)]
        public int AttachedFilesCount => this.AttachedFiles.Count;


        /// <summary>
        /// Uses the same Count as AttachedFilesCount and has no SpeckleFilter attribute of its own.
        /// </summary>
        public bool HasAttachedFiles => this.AttachedFiles.Count > 0;


        [Serialize]
        [SpeckleFilter(RecipientUpnFingerprintFilterIdentifier)]
        public Locator RecipientUpnFingerprint
        {
            get { return _RecipientUpnFingerprint; }
            protected set
            {
                // A null recipient fails validation, so every letter made through the public
                // constructor names a recipient.
                ValidationUtils.ObjectHasContent(value, "RecipientUpnFingerprint");
                _RecipientUpnFingerprint = value;
            }
        }
        private Locator _RecipientUpnFingerprint;


        [Serialize]
        public AttachedFiles AttachedFiles
        {
            get { return _AttachedFiles; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, "AttachedFiles");
                _AttachedFiles = value;
            }
        }
        /// <summary>
        /// Initialized here so an instance from the protected constructor still has a collection
        /// before anything assigns one.
        /// </summary>
        private AttachedFiles _AttachedFiles = new AttachedFiles();


        [Serialize(MustBeDeserialized = false, DontHashSerializeValue = false)]
        [SpeckleFilter(HasAttachedMediaFilesFilterIdentifier)]
        public bool HasAttachedMediaFiles
        {
            get { return _HasAttachedMediaFiles; }
            protected set { _HasAttachedMediaFiles = value; }
        }
        private bool _HasAttachedMediaFiles;


        [Serialize(MustBeDeserialized = false, HashSerialization = HashSerializations.IncludesValueOnly)]
        [SpeckleFilter(HasImagePreviewFilterIdentifier)]
        public bool HasImagePreview
        {
            get { return _HasImagePreview; }
            protected set { _HasImagePreview = value; }
        }
        private bool _HasImagePreview;

        #endregion
    }
}
