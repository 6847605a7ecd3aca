// Stand-in for the PNRP types of the .NET Framework's System.Net.dll, because PNRP is a Windows service
// that Mono lacks. Referenced instead of the framework's System.Net away from Windows.
using System.Collections.ObjectModel;
using System.IO;

namespace System.Net.PeerToPeer
{
    /// <summary>
    /// The scope of a cloud.
    /// </summary>
    public enum PnrpScope
    {
        All = 0,
        Global = 1,
    }


    /// <summary>
    /// A PNRP cloud: here, a folder shared by the processes of this machine, one file per live registration.
    /// </summary>
    public class Cloud
    {
        /// <summary>
        /// The cloud of all the available clouds. Its folder is the PNRP_FOLDER environment variable, or a fixed
        /// folder: not one under $TMPDIR or $HOME, which differ between two instances of a program run side by side.
        /// </summary>
        public static readonly Cloud Available = new Cloud
        {
            Scope = PnrpScope.All,
            FolderName = Environment.GetEnvironmentVariable("PNRP_FOLDER") ?? "/tmp/pnrp",
        };


        /// <summary>
        /// The scope.
        /// </summary>
        public PnrpScope Scope { get; private set; }


        /// <summary>
        /// The folder holding the registrations, created on first use.
        /// </summary>
        internal string Folder => Directory.CreateDirectory(FolderName).FullName;

        private string FolderName;


        /// <summary>
        /// Gets the clouds this machine is connected to: the one folder.
        /// </summary>
        public static CloudCollection GetAvailableClouds()
        {
            return new CloudCollection { Available };
        }
    }


    /// <summary>
    /// A collection of clouds.
    /// </summary>
    public class CloudCollection : Collection<Cloud>
    {
    }


    /// <summary>
    /// A PNRP failure.
    /// </summary>
    public class PeerToPeerException : Exception
    {
    }
}
