using System.Net.PeerToPeer;

namespace Solrovex.Pnrp
{
    /// <summary>
    /// The PNRP constants.
    /// </summary>
    public static class PnrpConsts
    {
        /// <summary>
        /// The PNRP cloud to use.
        /// To be safe: Register on all the possible clouds.
        /// Note:
        /// We cannot register to the "LinkLocal/SiteLocal/Global/Private" cloud (the cloud whose scope is "All"), as it does not allow us to register our services (error:  Signature.Process: The parameter is incorrect).
        /// Register to all the clouds except the "LinkLocal/SiteLocal/Global/Private" one.
        /// * We can register manually only on:
        /// ** a specific cloud (unique per device)
        /// ** or all the global clouds  
        /// (PNRP IDs and scopes (pnrpcloudmgr.msc) : The PNRP ID "PNRP_ID_NET5" represents the first 8 bytes of the cloud ID, the scope represents the last 2 bytes of the cloud ID with the trailing 6 bytes padded in as 0)
        /// </summary>
        public static readonly Cloud Cloud = Cloud.Available;
    }
}
