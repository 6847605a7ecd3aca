using Solrovex.Kernel;
using Solrovex.PeerDocuments;

namespace Solrovex.ApplicationDocuments
{
    /// <summary>
    /// <para>Represents a sorted list of <see cref="AccountOrRequestSpeckle"/> instances.</para>
    /// </summary>
    /// <remarks>
    /// <para>The list is sorted by the value of <see cref="AccountOrRequestSpeckle.SortKey"/>.</para>
	/// <para><see cref="AccountOrRequestSpeckles"/> is not threadsafe.</para>
    /// </remarks>
    public class AccountOrRequestSpeckles : KernelSortedList<Tuple, AccountOrRequestSpeckle>
    {
        /// <summary>
        /// <para>Initializes a new instance of the <see cref="AccountOrRequestSpeckles"/> class.</para>
        /// </summary>
        public AccountOrRequestSpeckles()
            : base(TupleComparer.Instance)
        {
        }

        /// <summary>
        /// <para>Gets a key used to sort <paramref name="item"/>.</para>
        /// </summary>
        /// <param name="item">Item to generate key for.</param>
        /// <returns>
        /// <para>A key to the corresponding to the search key value.</para>
        /// </returns>
        public override Tuple GetKey(AccountOrRequestSpeckle item)
        {
            // A null item cannot yield a key and would break the sorted order.
            ValidationUtils.ObjectHasContent(item, "item");

            return item.SortKey;
        }

        /// <summary>
        /// <para>Tries to find the account request identified by <paramref name="storehouseKey"/>.</para>
        /// </summary>
        /// <param name="storehouseKey">Locator of the account within the account manager vault
        /// storehouse.</param>
        /// <returns>
        /// <para>The <see cref="AccountOrRequestSpeckle"/> instance corresponding to  
        /// <paramref name="storehouseKey"/> or <see langword="null"/> if no matching instance exists in  
        /// this list.</para>
        /// </returns>
        public AccountOrRequestSpeckle FindByStorehouseKey(Locator storehouseKey)
        {
            ValidationUtils.ObjectHasContent(storehouseKey, "storehouseKey");

            // The search is linear because the list is ordered by the sort key, not by storehouse
            // key.
            foreach (AccountOrRequestSpeckle account in this)
            {
                // Returns the first match; storehouse keys are expected to be unique in the list.
                if (account.StorehouseKey.Equals(storehouseKey))
                    return account;
            }

            return null;
        }

        /// <summary>
        /// <para>Tries to find the account identified by <paramref name="localUpnFingerprint"/> and
        /// <paramref name="remoteUpnFingerprint"/>.</para>
        /// </summary>
        /// <param name="localUpnFingerprint"><see cref="LocatorFingerprintResource.Fingerprint"/> of the
        /// local peer's UPN.</param>
        /// <param name="remoteUpnFingerprint"><see cref="LocatorFingerprintResource.Fingerprint"/> of the  
        /// remote peer's UPN.</param>
        /// <returns>
        /// <para>The account speckle corresponding to <paramref name="localUpnFingerprint"/> and
        /// <paramref name="remoteUpnFingerprint"/> or <see langword="null"/> if no matching instance
        /// exists in this list.</para>
        /// </returns>
        public AccountOrRequestSpeckle FindByUpnFingerprints(Locator localUpnFingerprint, Locator remoteUpnFingerprint)
        {
            ValidationUtils.ObjectHasContent(localUpnFingerprint, "localUpnFingerprint");
            ValidationUtils.ObjectHasContent(remoteUpnFingerprint, "remoteUpnFingerprint");

            foreach (AccountOrRequestSpeckle item in this)
            {
                // Both fingerprints must match; the first such entry in sort order is returned.
                // Account requests hold no account fingerprints and are passed over.
                if (item.RefersRealAccount() && item.LocalUpnFingerprint.Equals(localUpnFingerprint) && item.RemoteUpnFingerprint.Equals(remoteUpnFingerprint))
                    return item;
            }

            return null;
        }

        /// <summary>
        /// <para>Tries to find a storehouse key of the account uniquely identified by
        /// <paramref name="accountAlias"/>.</para>
        /// </summary>
        /// <param name="accountAlias"><see cref="AccountAlias"/> to process.</param>
        /// <returns>
        /// <para>The storehouse key corresponding to <paramref name="accountAlias"/> or
        /// <see langword="null"/> if no matching account exists in this list or more than one account is
        /// identified by the <paramref name="accountAlias"/>.</para>
        /// </returns>
        public Locator FindStorehouseKeyOfAccountUniquelyIdentifiedByAlias(AccountAlias accountAlias)
        {
            // An alias without content never matches, so null is returned before scanning.
            if (AccountAlias.NoContent(accountAlias))
                return null;

            Locator accountLocator = null;
            int matchCount = 0;

            foreach (AccountOrRequestSpeckle speckle in this)
            {
                // Speckles whose alias is absent come back with the Try default and are skipped
                // unless that equals the alias text.
                if (!TextUtils.Equals(speckle.AliasTextualForm, accountAlias.TextualForm))
                    continue;

                // Only the last match is kept, which is enough because any result other than
                // exactly one match is discarded.
                accountLocator = speckle.StorehouseKey;
                ++matchCount;
            }

            // Zero matches or an ambiguous alias both yield null, so the caller never gets an
            // arbitrary account.
            if (matchCount != 1)
                return null;

            return accountLocator;
        }
    }
}
