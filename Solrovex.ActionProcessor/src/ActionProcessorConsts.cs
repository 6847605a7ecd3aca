/*
 * Holds compile-time limits and defaults for action processing: timeouts, a port range, cache and
 * frame sizes, request and record caps, timing roundoff bounds and download part sizes. Some
 * values are computed from others, so changing a base constant also moves the values derived from
 * it.
 */
using System;

namespace Solrovex.ActionProcessor
{
	public static class ActionProcessorConsts
	{
		public const int ClientStorehouseLoadTimespanMax = 60;

		/// <summary>
		/// UInt16.MinValue is 0, so this evaluates to 49152; with the maximum of 65535 the range is
		/// 49152 to 65535.
		/// </summary>
		public const ushort ServiceProcessingPortMin = (ushort)UInt16.MinValue+49152;

		public const ushort ServiceProcessingPortMax = (ushort)UInt16.MaxValue;

		public const ushort ServiceProcessingPortDef = 8676;

		public const int QueuedConnectionsMax = 20;

		public const int LargeCommunicationCacheSizeMax = 16777216;

		public const int LargeCommunicationCacheSizeDef = 200000;

		public const int CommunicationTimeoutPerBlob = 30;

		public const int CommunicationFrameSizeMax = 1048576;

		public const int ParallelRequestsMax = 10;

		public const int RecipientAccessStatesManagerRecordsCountMax = 10000;

		public const int TrafficFilterRecordsCountMax = 1000000;

		public const int TrafficFilterRecordResetTimespan = 24;

		public const int TrafficFilterAnonymousPeerIncomingRequestsCountMax = 2000000000;

		public const int TrafficFilterKnownPeerProcessableSizeMax = 50000000;

		public const double TimingAttackProtectionRoundoffMin = 0.01;

		public const double TimingAttackProtectionRoundoffMax = 1.0;

		/// <summary>
		/// Evaluates to 0.01 * 2 = 0.02 and follows any change to the minimum.
		/// </summary>
		public const double TimingAttackProtectionRoundoffDef = TimingAttackProtectionRoundoffMin*2;

		public const double MultiframeActionResponseUpdateUiTimespan = 2.0;

		public const int DownloadFilePartSizeMax = 200000;

		/// <summary>
		/// Integer division gives 200000 / 4 = 50000, so part sizes span 50000 to 200000.
		/// </summary>
		public const int DownloadFilePartSizeMin = (DownloadFilePartSizeMax/4);

		public const int DownloadFilesProgressMax = 100;
	}
}
