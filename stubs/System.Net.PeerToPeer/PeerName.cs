// Stand-in for the PNRP types of the .NET Framework's System.Net.dll, because PNRP is a Windows service
// that Mono lacks. Referenced instead of the framework's System.Net away from Windows.

namespace System.Net.PeerToPeer
{
    /// <summary>
    /// The kind of a peer name.
    /// </summary>
    public enum PeerNameType
    {
        Unsecured = 1,
    }


    /// <summary>
    /// A peer name: an unsecured name is its classifier.
    /// </summary>
    public class PeerName
    {
        public PeerName(string classifier, PeerNameType peerNameType)
        {
            Classifier = classifier;
        }


        /// <summary>
        /// The classifier.
        /// </summary>
        public string Classifier { get; private set; }


        /// <summary>
        /// The start of the file names of this name's registrations: the escaped classifier (it holds no space) and a space.
        /// </summary>
        internal string FilePrefix => Uri.EscapeDataString(Classifier) + " ";
    }
}
