namespace Solrovex.PeerDocuments
{
    /// <summary>
    /// The names of the storehouse collections (realms) that hold the peer documents.
    /// </summary>
    public static class DataCollectionNames
    {
        public const string Accounts = "Accounts";
        public const string ActionProgresses = "ActionProgresses";
        public const string ActionRequestsToSend = "ActionRequestsToSend";
        public const string Ephemerids = "Ephemerids";
        public const string Photos = "Photos";
        public const string ProcessingIdentityContainers = "ProcessingIdentityContainers";
        public const string UpnFingerprintReservations = "UpnFingerprintReservations";
    }
}
