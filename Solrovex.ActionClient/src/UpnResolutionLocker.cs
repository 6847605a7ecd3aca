namespace Solrovex.ActionClient
{
    using Solrovex.Kernel;

    /// <summary>Prevents the locked portion of the resolution of <see cref="CoreDocuments.Upn">UPNs</see> by channels.</summary> 
    public class UpnResolutionLocker
    {
        private readonly object RecordsLock = new();
        private readonly UpnResolutionLockerRecords _Records = new();

        private UpnResolutionLockerRecords Records => _Records;

        /// <summary>Prevents the resolution of the indicated <see cref="CoreDocuments.Upn"/> by another channel, until <see cref="Ended(CoreDocuments.Upn)"/> is called.</summary>
        public void Starting(CoreDocuments.Upn upn)
        {
            ValidationUtils.ObjectHasContent(upn, "upn");

            // Lookup and insert are done under the same lock, so two channels cannot both see no
            // record and both proceed.
            lock (RecordsLock)
            {
                var record = Records[upn.Fingerprint];

                if (record == null)
                {
                    record = new UpnResolutionLockerRecord(upn);

                    Records.AddOrUpdate(record);
                }
                else
                {
                    // A second Starting for the same fingerprint throws instead of waiting, so the
                    // caller must handle UpnResolutionInProgressException.
                    throw new UpnResolutionInProgressException("The resolution of the UPN is already in progress.", null, new ExceptionDetail[] { new ExceptionDetail("UPN", upn.ToString()) });
                }
            }
        }

        /// <summary>Releases the lock on further locked resolution of the indicated <see cref="CoreDocuments.Upn"/> by another channel.</summary>
        public void Ended(CoreDocuments.Upn upn)
        {
            ValidationUtils.ObjectHasContent(upn, "upn");

            lock (RecordsLock)
            {
                // Removal is by fingerprint and applies even if no record exists, so calling Ended
                // twice is harmless here.
                Records.Remove(upn.Fingerprint);
            }
        }
    }
}
