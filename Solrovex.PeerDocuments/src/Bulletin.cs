/*
 * A Post variant that adds a minimum TallyApprovals level, which the public constructor sets once
 * and which defaults to Yellow otherwise.
 */
using Solrovex.Crypto.Asymmetric;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.PeerDocuments
{
    public class Bulletin : Post
    {
        #region Constructors

        protected Bulletin() { }


        public Bulletin(Locator instanceLocator, Crypto.Mac.MacAlg macAlg, IAsymmSigningPaddingAlg asymmSigningPaddingAlg, IHashSerializer signatureHashSerializer, Locator initiatorUpnFingerprint, string message, string emoticonSymbol, bool isTransient, TallyApprovals minimumApproval)
            : base(instanceLocator, macAlg, asymmSigningPaddingAlg, signatureHashSerializer, initiatorUpnFingerprint, message, emoticonSymbol, isTransient)
        {
            MinimumApproval = minimumApproval;
        }
        #endregion


        #region Properties

        public TallyApprovals MinimumApproval
        {
            get { return _MinimumApproval; }
            protected set { _MinimumApproval = value; }
        }
        /// <summary>
        /// The Yellow default holds only when no constructor sets the value, as with the protected
        /// parameterless one.
        /// </summary>
        private TallyApprovals _MinimumApproval = TallyApprovals.Yellow;

        #endregion
    }
}
