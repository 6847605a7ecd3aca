// Stand-in for the PNRP types of the .NET Framework's System.Net.dll, because PNRP is a Windows service
// that Mono lacks. Referenced instead of the framework's System.Net away from Windows.
using System.Diagnostics;
using System.IO;

namespace System.Net.PeerToPeer
{
    /// <summary>
    /// Registers a peer name in a cloud: a file "classifier pid port guid" in the cloud's folder, from Start to Stop.
    /// </summary>
    public class PeerNameRegistration
    {
        private readonly int Port;

        private readonly Cloud Cloud;

        private string FileName;


        public PeerNameRegistration(PeerName name, int port, Cloud cloud)
        {
            PeerName = name;
            Port = port;
            Cloud = cloud;
        }


        /// <summary>
        /// The registered name.
        /// </summary>
        public PeerName PeerName { get; private set; }


        /// <summary>
        /// Whether the endpoints are this machine's addresses: they always are (the loopback addresses).
        /// </summary>
        public bool UseAutoEndPointSelection { get; set; }


        /// <summary>
        /// Publishes the name to the processes of this machine.
        /// </summary>
        public void Start()
        {
            FileName = Path.Combine(Cloud.Folder, string.Format("{0}{1} {2} {3:N}", PeerName.FilePrefix, Process.GetCurrentProcess().Id, Port, Guid.NewGuid()));
            File.Create(FileName).Dispose();
        }


        /// <summary>
        /// Withdraws the name.
        /// </summary>
        public void Stop()
        {
            if (FileName != null)
                File.Delete(FileName);
            FileName = null;
        }


        /// <summary>
        /// Whether the name is registered.
        /// </summary>
        public bool IsRegistered()
        {
            return FileName != null && File.Exists(FileName);
        }
    }
}
