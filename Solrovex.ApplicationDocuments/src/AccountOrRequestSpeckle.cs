using System;
using Solrovex.ActionProcessor;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.StarkDocuments;
using Tuple = Solrovex.Kernel.Tuple;

namespace Solrovex.ApplicationDocuments
{
    /// <summary>
    /// <para>Represents a UPN relationship instance as stored in the account manager vault storehouse i.e. a  
    /// <see cref="Account"/> instance representing either a real account or an account creation request.</para>
    /// </summary>
    public class AccountOrRequestSpeckle : PossibleActionRequestSpeckle, IRecipientUpnFingerprintContainer
    {
        /// <summary>
        /// These entity names are set by the caller and are not read from the loaded speckle
        /// filters.
        /// </summary>
        private String _LocalEntityName;
        private String _RemoteEntityName;
        /// <summary>
        /// Kept separately from the loaded filters so the view can show an approval that differs
        /// from the stored account value.
        /// </summary>
        private TallyApprovals _Approval;

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="AccountOrRequestSpeckle"/> class.</para>
        /// </summary>
        protected AccountOrRequestSpeckle()
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="AccountOrRequestSpeckle"/> class.</para>
        /// </summary>
        /// <param name="storehouseKey">Value of <see cref="StorehouseKey"/> of this account or account  
        /// request.</param>
        /// <param name="sheafTypeName">Value of <see cref="SheafTypeName"/> of this account or account  
        /// request.</param>
        public AccountOrRequestSpeckle(Locator storehouseKey, String sheafTypeName)
            : base(storehouseKey, sheafTypeName)
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="AccountOrRequestSpeckle"/> class.</para>
        /// </summary>
        /// <param name="storehouseKey">Value of <see cref="StorehouseKey"/> of this account or account  
        /// request.</param>
        /// <param name="sheafTypeName">Value of <see cref="SheafTypeName"/> of this account or account  
        /// request.</param>
        /// <param name="loadedSpeckleFilters">Initial loaded speckle filters of this account or account  
        /// request.</param>
        public AccountOrRequestSpeckle(Locator storehouseKey, String sheafTypeName, SpeckleFilters loadedSpeckleFilters)
            : base(storehouseKey, sheafTypeName, loadedSpeckleFilters)
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="AccountOrRequestSpeckle"/> class.</para>
        /// </summary>
        /// <param name="sheaf">Sheaf to use to initialize this letter speckle.</param>
        public AccountOrRequestSpeckle(ISheaf sheaf)
            : base(sheaf)
        {
        }

        /// <summary>
        /// <para>Gets locator of the local peer's UPN fingerprint as loaded into this speckle instance.</para>
        /// </summary>
        public Locator LocalUpnFingerprint
        {
            get
            {
                // The filter key holds the property name plus a suffix; it must match the key
                // under which the filters were loaded.
                return GetLoadedSpeckleFilter<Locator>("Account.LocalUpnFingerprint#4");
            }
        }

        /// <summary>
        /// <para>Gets locator of the remote peer's UPN fingerprint as loaded into this speckle instance.</para>
        /// </summary>
        public Locator RemoteUpnFingerprint
        {
            get
            {
                return GetLoadedSpeckleFilter<Locator>("Account.RemoteUpnFingerprint#5");
            }
        }

        /// <summary>
        /// <para>Tries to get textual form of <see cref="AccountAlias"/> attached to this account.</para>
        /// </summary>
        /// <remarks>
        /// <para>Only the textual form is passed, since more information of the alias is not needed.</para>
        /// </remarks>
        public String AliasTextualForm
        {
            get
            {
                // The Try form is used, so a missing alias yields the default rather than failing.
                return TryGetLoadedSpeckleFilter<String>("Account.AliasTextualForm#6");
            }
        }

        /// <summary>
        /// <para>Tries to get <see cref="Account.RemotePeerMayRunLocalCommandLines"/> value attached to this  
        /// account.</para>
        /// </summary>
        /// <remarks>
        /// <para>If no account reference are present, the default value of <see langword="false"/> is  
        /// returned.</para>
        /// </remarks>
        public Boolean RemotePeerMayRunLocalCommandLines
        {
            get
            {
                // Defaults to false when the filter is absent, so an unloaded speckle never grants
                // command line access.
                return TryGetLoadedSpeckleFilter<Boolean>("Account.RemotePeerMayRunLocalCommandLines#7", false);
            }
        }

        /// <summary>
        /// <para>Gets or sets value of the name of the local entity of this account/request.</para>
        /// </summary>
        /// <exception cref="ValidationException"><c>LocalEntityName</c> is assigned either an empty value or  
        /// a <see langword="null"/> value.</exception>
        public String LocalEntityName
        {
            get
            {
                return _LocalEntityName;
            }
            set
            {
                // Null or empty names are rejected before assignment, so the field keeps its
                // previous value on failure.
                ValidationUtils.TextHasContent(value, "LocalEntityName");

                _LocalEntityName = value;
            }
        }

        /// <summary>
        /// <para>Gets or sets value of the name of the remote entity of this account/request.</para>
        /// </summary>
        /// <exception cref="ValidationException"><c>RemoteEntityName</c> is assigned either an empty value  
        /// or a <see langword="null"/> value.</exception>
        public String RemoteEntityName
        {
            get
            {
                return _RemoteEntityName;
            }
            set
            {
                // Null or empty names are rejected before assignment, so the field keeps its
                // previous value on failure.
                ValidationUtils.TextHasContent(value, "RemoteEntityName");

                _RemoteEntityName = value;
            }
        }

        /// <summary>
        /// <para>Gets value of the UPN fingerprint of the intended receiver of the account or the account  
        /// request. If the account itself is helt by the local peer, the value is equal to  
        /// <see cref="RemoteUpnFingerprint"/>. If the account is a creation request, the value is equal to  
        /// <see cref="ActionRequestDocument.RecipientUpnFingerprint"/> of the associated action request.</para>
        /// </summary>
        public Locator RecipientUpnFingerprint
        {
            get
            {
                String key;

                // For an account creation request, the recipient comes from the action request,
                // because the remote fingerprint is only on real accounts.
                if (RefersAccountRequest())
                    key = "ActionRequest.RecipientUpnFingerprint#5";
                else
                    key = "Account.RemoteUpnFingerprint#5";

                // The Get form is used here, so the chosen filter is expected to be loaded.
                return GetLoadedSpeckleFilter<Locator>(key);
            }
        }

        /// <summary>
        /// <para>Gets or sets value of the approval state of the local peer regarding the account and the  
        /// remote peer.</para>
        /// </summary>
        /// <remarks>
        /// <para>This value may differ from <see cref="Account.Approval"/> loaded into this speckle since  
        /// it is possible that the message has been logged to the account audit.</para>
        /// </remarks>
        public TallyApprovals Approval
        {
            get
            {
                return _Approval;
            }
            set
            {
                _Approval = value;
            }
        }

        /// <summary>
        /// <para>Gets an instance that can be used as a key for a sort operation. Source properties in the  
        /// following order: <see cref="LocalEntityName"/>, <see cref="RemoteEntityName"/>,  
        /// <see cref="Speckle.CreationTime"/>, and <see cref="Speckle.StorehouseKey"/>.</para>
        /// </summary>
        public Tuple SortKey
        {
            get
            {
                // The storehouse key comes last so that two speckles with equal names and creation
                // time still get distinct keys in the sorted list.
                return new Tuple(LocalEntityName, RemoteEntityName, CreationTime, StorehouseKey);
            }
        }

        /// <summary>
        /// <para>Determines if this speckle refers to <see cref="Account"/> instance.</para>
        /// </summary>
        /// <returns><see langword="true"/> if the speckle refers to <see cref="Account"/> instance;  
        /// otherwise <see langword="false"/>.</returns>
        public Boolean RefersRealAccount()
        {
            // The type check goes by the stored type name, so it also holds when only filters are
            // loaded and no sheaf instance exists.
            return PortableTypes.GetGlobal(SheafTypeName, typeof(Account), false) != null;
        }

        /// <summary>
        /// <para>Determines if this speckle refers to <see cref="CreateAccountAnonymousActionRequest"/>  
        /// instance.</para>
        /// </summary>
        /// <returns><see langword="true"/> if the speckle refers to  
        /// <see cref="CreateAccountAnonymousActionRequest"/> instance; otherwise  
        /// <see langword="false"/>.</returns>
        public Boolean RefersAccountRequest()
        {
            // A speckle may match neither check, and then RecipientUpnFingerprint falls back to
            // the account key.
            return PortableTypes.GetGlobal(SheafTypeName, typeof(CreateAccountAnonymousActionRequest), false) != null;
        }
    }
}
