// Stand-in for the PNRP types of the .NET Framework's System.Net.dll, because PNRP is a Windows service
// that Mono lacks. Referenced instead of the framework's System.Net away from Windows.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;

namespace System.Net.PeerToPeer
{
    /// <summary>
    /// A resolved registration.
    /// </summary>
    public class PeerNameRecord
    {
        /// <summary>
        /// The endpoints of the registering peer.
        /// </summary>
        public Collection<IPEndPoint> EndPointCollection { get; } = new Collection<IPEndPoint>();
    }


    /// <summary>
    /// A collection of resolved registrations.
    /// </summary>
    public class PeerNameRecordCollection : Collection<PeerNameRecord>
    {
    }


    /// <summary>
    /// Resolves peer names in a cloud.
    /// </summary>
    public class PeerNameResolver
    {
        /// <summary>
        /// Resolves a name to one record per live registration (its process still running), each holding the loopback
        /// addresses with the registered port; an unknown name gives an empty collection. Files left by ended processes are removed.
        /// </summary>
        public PeerNameRecordCollection Resolve(PeerName peerName, Cloud cloud)
        {
            var records = new PeerNameRecordCollection();
            foreach (string fileName in Directory.GetFiles(cloud.Folder, peerName.FilePrefix + "*"))
            {
                // classifier pid port guid
                string[] fields = Path.GetFileName(fileName).Split(' ');
                try
                {
                    Process.GetProcessById(int.Parse(fields[1])).Dispose();
                }
                catch (ArgumentException)
                {
                    File.Delete(fileName);
                    continue;
                }

                var record = new PeerNameRecord();
                record.EndPointCollection.Add(new IPEndPoint(IPAddress.IPv6Loopback, int.Parse(fields[2])));
                record.EndPointCollection.Add(new IPEndPoint(IPAddress.Loopback, int.Parse(fields[2])));
                records.Add(record);
            }

            return records;
        }
    }
}
