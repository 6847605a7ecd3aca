/*
 * A typed list of IPeerImage values built on KernelList, adding nothing beyond a parameterless
 * constructor.
 */
using Solrovex.Kernel;

namespace Solrovex.PeerDocuments
{
    public class PeerImages: KernelList<IPeerImage>
    {
        #region Constructors and destructor...
        /// <summary>
        /// CTOR.
        /// </summary>
        public PeerImages(): base()
        {
        }
        #endregion

        #region Public properties...
        #endregion

        #region Public methods...
        #endregion
    }
}
