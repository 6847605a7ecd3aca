/*
 * Names the realms that the transaction methods receive as their storehouseRealm string, one
 * constant per kind of stored data, such as configuration, accounts, photos, action requests,
 * stamps and posts. Each constant's value is the same text as its name.
 */
namespace Solrovex.Storehouse
{
    public static class StorehouseRealms
    {
        public const string StorehouseConfiguration = "StorehouseConfiguration";
        public const string UpnFingerprintReservations = "UpnFingerprintReservations";
        public const string ProcessingIdentityContainers = "ProcessingIdentityContainers";
        public const string Photos = "Photos";
        public const string Accounts = "Accounts";
        public const string Ephemerids = "Ephemerids";
        public const string ActionProgresses = "ActionProgresses";
        public const string ActionRequestsToSend = "ActionRequestsToSend";
        public const string ServiceReceivedActionRequests = "ServiceReceivedActionRequests";
        public const string ServiceSentActionResponses = "ServiceSentActionResponses";
        public const string InteractionSessions = "InteractionSessions";
        public const string Stamps = "Stamps";
        public const string Posts = "Posts";
        public const string ChargedFees = "ChargedFees";

        /// <summary>
        /// Storage and Archive are set apart from the data-kind realms above.
        /// </summary>
        public const string Storage = "Storage";
        public const string Archive = "Archive";
    }
}
