using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
    /// <summary>
    /// A sheaf located by a UPN fingerprint, which holds that fingerprint as reserved.
    /// </summary>
    public class ReservedUpnFingerprintSheaf : Sheaf
    {
        protected ReservedUpnFingerprintSheaf() { }

        /// <summary>
        /// The fingerprint is passed to Sheaf as this sheaf's locator.
        /// </summary>
        public ReservedUpnFingerprintSheaf(Locator upnFingerprint) : base(upnFingerprint)
        {
        }
    }
}
