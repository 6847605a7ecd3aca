using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Solrovex.ActionProcessor;
using Solrovex.Kernel;

namespace Solrovex.ActionService
{
    /// <summary>
    /// Admission control of the action service per initiator IP address, over the limits of
    /// <see cref="TrafficFilterConfiguration"/>: an address that is not a known peer may send
    /// AnonymousPeerIncomingRequestsCountMax requests, a known peer KnownPeerProcessableSizeMax bytes of
    /// requests, per RecordResetTimespan hours. Shared by all the listeners of the process.
    /// </summary>
    public static class TrafficFilter
    {
        private class TrafficRecord
        {
            public DateTime StartTime = DateTime.UtcNow;
            public ulong RequestsCount;
            public ulong DataSize;
            public bool IsKnownPeer;
        }

        private static readonly object RecordsLock = new object();
        private static readonly Dictionary<string, TrafficRecord> Records = new Dictionary<string, TrafficRecord>();

        private static string GetKey(byte[] ipAddress) => new IPAddress(ipAddress).ToString();

        private static TrafficRecord GetRecord(string key, TrafficFilterConfiguration configuration)
        {
            DateTime now = DateTime.UtcNow;
            if (Records.TryGetValue(key, out TrafficRecord record) && (now - record.StartTime).TotalHours < configuration.RecordResetTimespan)
                return record;

            if (record != null)
            {
                // A new period starts; whether the address is a known peer is kept.
                record.StartTime = now;
                record.RequestsCount = record.DataSize = 0;
                return record;
            }

            if (Records.Count >= configuration.RecordsCountMax)
            {
                // Make room: first the records of ended periods, else the oldest record.
                string oldestKey = null;
                foreach (KeyValuePair<string, TrafficRecord> pair in new List<KeyValuePair<string, TrafficRecord>>(Records))
                {
                    if ((now - pair.Value.StartTime).TotalHours >= configuration.RecordResetTimespan)
                        Records.Remove(pair.Key);
                    else if (oldestKey == null || pair.Value.StartTime < Records[oldestKey].StartTime)
                        oldestKey = pair.Key;
                }
                if (Records.Count >= configuration.RecordsCountMax && oldestKey != null)
                    Records.Remove(oldestKey);
            }

            record = new TrafficRecord();
            Records.Add(key, record);
            return record;
        }

        /// <summary>
        /// Accepts the next connection of the service socket and returns the initiator's IP address.
        /// An address past its limits is refused with a ValidationException; the accepted socket is
        /// then in <paramref name="workerSocket"/> for the caller to close.
        /// </summary>
        public static byte[] AcceptRequest(Socket serviceSocket, ActionServiceConfiguration configuration, out Socket workerSocket)
        {
            ValidationUtils.ObjectHasContent(serviceSocket, nameof(serviceSocket));
            ValidationUtils.ObjectHasContent(configuration, nameof(configuration));

            workerSocket = serviceSocket.Accept();
            byte[] ipAddress = ((IPEndPoint)workerSocket.RemoteEndPoint).Address.GetAddressBytes();
            TrafficFilterConfiguration limits = configuration.TrafficFilterConfiguration;

            lock (RecordsLock)
            {
                TrafficRecord record = GetRecord(GetKey(ipAddress), limits);
                if (record.IsKnownPeer ? record.DataSize >= limits.KnownPeerProcessableSizeMax : record.RequestsCount >= limits.AnonymousPeerIncomingRequestsCountMax)
                {
                    throw new ValidationException(string.Format(
                        "The action service has refused a request from the IP address \"{0}\", which has reached its traffic limit of {1}.",
                        GetKey(ipAddress), record.IsKnownPeer ? limits.KnownPeerProcessableSizeMax + " bytes" : limits.AnonymousPeerIncomingRequestsCountMax + " requests"));
                }
                record.RequestsCount++;
            }
            return ipAddress;
        }

        /// <summary>
        /// Records whether the address belongs to a peer with a known tally.
        /// </summary>
        public static void UpdateKnownPeer(byte[] ipAddress, bool isKnownPeer)
        {
            if (ipAddress.NoContent()) return;
            lock (RecordsLock)
            {
                if (Records.TryGetValue(GetKey(ipAddress), out TrafficRecord record))
                    record.IsKnownPeer = isKnownPeer;
            }
        }

        /// <summary>
        /// Adds the size of a received request to the address's data.
        /// </summary>
        public static void UpdateDataSize(byte[] ipAddress, int size)
        {
            if (ipAddress.NoContent()) return;
            lock (RecordsLock)
            {
                if (Records.TryGetValue(GetKey(ipAddress), out TrafficRecord record))
                    record.DataSize += (ulong)Math.Max(size, 0);
            }
        }
    }
}
