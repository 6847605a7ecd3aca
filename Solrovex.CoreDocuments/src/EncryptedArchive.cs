using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Symmetric;
using Solrovex.Kernel;
using Solrovex.Serialization;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
    /// <summary>Encloses documents as binary blobs in a SymmEncryptedEnvelope.
    /// Used to transfer documents in secure ways, without the burden of
    /// (de)serializing the documents.</summary>
    public class EncryptedArchive
      : SymmEncryptedEnvelope
    {
        #region Instance values

        /// <summary>
        /// Null until documents are assigned; the property may stay null through deserialization
        /// since it is not required there.
        /// </summary>
        private Locatables _Documents = null;

        #endregion


        #region Construction

        /// <summary>For serialization.</summary>
        protected EncryptedArchive()
          : base()
          {
            return;
        }

        /// <summary>Archives documents in an encrypted envelope.</summary>
        /// <param name="instanceLocator">The instance locator.</param>
        /// <param name="macAlg">The authenticator tag algorithm.</param>
        /// <param name="symmAlg">The symmetric encryption algorithm.</param>
        /// <param name="compressionAlg">The symmetric compression algorithm.</param>
        /// <param name="passwordBlenderAlg">The symmetric password blender algorithm.</param>
        public EncryptedArchive(Locator instanceLocator, MacAlg macAlg, SymmAlg symmAlg,
          CompressionAlg compressionAlg, PasswordBlenderAlg passwordBlenderAlg)
          : base(instanceLocator, macAlg, compressionAlg, symmAlg, passwordBlenderAlg)
          {
            return;
        }

        #endregion


        #region Properties

        /// <summary>Gets the documents.</summary>
        [Serialize(MustBeDeserialized = false)]
        public Locatables Documents
          {
            get
            { return _Documents; }
            set
            { _Documents = value; }
        }

        #endregion
    }
}
