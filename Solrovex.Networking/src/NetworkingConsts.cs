/*
 * Holds two shared integer constants used by the networking code: a blob size and a connection
 * wait value.
 */
namespace Solrovex.Networking
{
    public static class NetworkingConsts
    {
        #region Constants

        public const int CommunicationTimeoutBlobSize = 250000;
        public const int SleepWaitingConnection = 1000000;

        #endregion
    }
}
