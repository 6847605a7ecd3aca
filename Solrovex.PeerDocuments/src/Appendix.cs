/*
 * Describes a peer for publication: an entity name, a revocation flag, action service type names
 * and processing settings, plus an optional virtual identity, physical address and public note.
 * Vault stores one as its Appendix and derives its own EntityName and ExpirationTime from it. When
 * Vault builds a Presenter without intimate details, it deep-clones the appendix and blanks the
 * identity and address. ExpirationTime and GenerateAutomatedUpns are virtual: here the first
 * imposes no limit and the second yields null, which Vault.GenerateUpns turns into a set holding
 * only the local UPN.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;

namespace Solrovex.PeerDocuments
{
    /// <summary>
    /// Describes the Peer and its services. This type MUST NOT be sealed, since more information can be added as inheritance.
    /// </summary>
    public class Appendix: IExpirableAlgorithm
    {
        #region Private/protected fields...
        bool _IsRevoked;
        string _EntityName;
        /// <summary>
        /// Initialized to an empty collection behind a protected setter, so outside code can work
        /// with the existing collection but cannot replace it.
        /// </summary>
        Strings _ActionServiceTypeNames = new Strings();
        bool _UseOnlyEmbeddedActionServices;
        string _ActionProcessingUrl;
        /// <summary>
        /// The default bypasses the setter but lies within its accepted range of 1 to int.MaxValue;
        /// zero or negative values cannot be assigned later.
        /// </summary>
        int _ActionRequestValidity = 23040;

        VirtualIdentity _VirtualIdentity;
        PhysicalAddress _PhysicalAddress;
        string _PublicNote;
        #endregion

        #region Constructors and destructor...

        /// <summary>
        /// CTOR.
        /// </summary>
        public Appendix()
        {
        }

        /// <summary>
        /// CTOR.
        /// </summary>
        /// <param name="entityName"></param>
        public Appendix(string entityName)
        {
            this.EntityName = entityName;
        }
        #endregion

        #region Public virtual methods...
        #region Public properties...
        public virtual DateTime ExpirationTime
        {
            get
            {
                // DateTime.MaxValue never bounds the owning Vault's expiry, because Vault takes
                // the minimum of this and its other times; a derived type can override it to
                // shorten that expiry.
                return DateTime.MaxValue;
            }
        }
        [Serialize]
        public bool IsRevoked
        {
            get
            {
                return _IsRevoked;
            }
            set
            {
                _IsRevoked = value;
            }
        }
        [Serialize]
        public string EntityName
        {
            get
            {
                return _EntityName;
            }
            set
            {
                // Validated as a printable row with throwOnEmpty: true; the two -1 arguments stand
                // where PublicNote passes KernelTextValidations.CheckedAny.
                ValidationUtils.Text(value, -1, -1, KernelTextValidations.PrintableRow, nameof(EntityName), throwOnEmpty: true);
                _EntityName = value;
            }
        }
        [Serialize]
        public bool UseOnlyEmbeddedActionServices
        {
            get
            {
                return _UseOnlyEmbeddedActionServices;
            }
            set
            {
                _UseOnlyEmbeddedActionServices = value;
            }
        }
        [Serialize]
        public Strings ActionServiceTypeNames
        {
            get
            {
                return _ActionServiceTypeNames;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(ActionServiceTypeNames));
                _ActionServiceTypeNames = value;
            }
        }
        [Serialize(MustBeDeserialized = false)]
        public string ActionProcessingUrl
        {
            get
            {
                return _ActionProcessingUrl;
            }
            set
            {
                // No validation: any string, including null, is stored.
                _ActionProcessingUrl = value;
            }
        }
        [Serialize]
        public int ActionRequestValidity
        {
            get
            {
                return _ActionRequestValidity;
            }
            set
            {
                ValidationUtils.Integer(value, 1, int.MaxValue, nameof(ActionRequestValidity));
                _ActionRequestValidity = value;
            }
        }
        /// <summary>
        /// Optional; when intimate information is excluded, Vault.GetPresenter replaces it with an
        /// empty PersonVirtualIdentity on the clone it publishes, and it treats PhysicalAddress the
        /// same way.
        /// </summary>
        [Serialize(MustBeDeserialized = false)]
        public VirtualIdentity VirtualIdentity
        {
            get
            {
                return _VirtualIdentity;
            }
            set
            {
                _VirtualIdentity = value;
            }
        }
        [Serialize(MustBeDeserialized = false)]
        public PhysicalAddress PhysicalAddress
        {
            get
            {
                return _PhysicalAddress;
            }
            set
            {
                _PhysicalAddress = value;
            }
        }
        [Serialize(MustBeDeserialized = false)]
        public string PublicNote
        {
            get
            {
                return _PublicNote;
            }
            set
            {
                ValidationUtils.Text(value, KernelTextValidations.CheckedAny, -1, KernelTextValidations.PrintableParagraph, nameof(PublicNote), throwOnEmpty: true);
                _PublicNote = value;
            }
        }
        #endregion

        #region Public methods...
        /// <summary>
        /// Generates the automated UPNs of the Peer. No automated UPNs are generated by default.
        /// </summary>
        /// <param name="upnAlg"></param>
        /// <returns></returns>
        public virtual Upns GenerateAutomatedUpns(UpnAlg upnAlg)
        {
            // The algorithm argument is checked first, then null is returned; Vault.GenerateUpns
            // turns that null into a set holding only the local UPN.
            ValidationUtils.ObjectHasContent(upnAlg, nameof(upnAlg));
            return null;
        }
        #endregion
        #endregion
    }
}
