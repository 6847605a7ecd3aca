/*
 * An image document tied to the UPN fingerprint of its creator: the fingerprint is required and
 * exposed as a filter, while the IPeerImage itself is optional and freely replaceable.
 * AccountContext holds one Photo for the local side and one for the remote side, and
 * Vault.GetPresenter embeds one in the Presenter it signs.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.CoreDocuments;

namespace Solrovex.PeerDocuments
{
    public class Photo: Sheaf, ICreatorUpnFingerprintContainer
    {
        #region Private/protected fields...
        Locator _CreatorUpnFingerprint;
        IPeerImage _Image;
        #endregion

        #region Constructors and destructor...
        /// <summary>
        /// CTOR. Required by <see cref="Serialize"/>.
        /// </summary>
        protected Photo()
        {
        }
        /// <summary>
        /// The image defaults to null, so a photo can be created before its image exists; the
        /// fingerprint goes through its checked setter.
        /// </summary>
        public Photo(Locator instanceLocator, Locator creatorUpnFingerprint, IPeerImage image = default):base(instanceLocator)
        {
            CreatorUpnFingerprint = creatorUpnFingerprint;
            Image = image;
        }
        #endregion

        #region Public properties...
        public const string CreatorUpnFingerprintFilterIdentifier = "Photo.CreatorUpnFingerprint#4";
        [Serialize]
        [SpeckleFilter(CreatorUpnFingerprintFilterIdentifier)]
        public Locator CreatorUpnFingerprint
        {
            get
            {
                return _CreatorUpnFingerprint;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(CreatorUpnFingerprint));
                _CreatorUpnFingerprint = value;
            }
        }
        /// <summary>
        /// The only public setter in this type, with no validation, so Image may be cleared to null
        /// at any time.
        /// </summary>
        [Serialize(MustBeDeserialized = false)]
        public IPeerImage Image
        {
            get
            {
                return _Image;
            }
            set
            {
                _Image = value;
            }
        }
        #endregion
    }
}
