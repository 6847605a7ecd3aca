/*
 * Shared constants: resource-name prefixes for embedded images, a fixed thumbnail preview width, a
 * time threshold, and a netsh command for PNRP cloud statistics.
 */
using System.Windows;

namespace Solrovex.Im
{
	static public class ImConsts
	{
		public const string AppNotificationResourcePrefix = "Resources.Images.ApplicationNotifications.";
		public const string RootPresentersResourcePrefix = "Solrovex.Im.Resources.RootPresenters.";
		/// <summary>
		/// Declared static readonly rather than const because GridLength is a struct, which C#
		/// constants cannot hold.
		/// </summary>
		static public readonly GridLength ThumbSizedImagePreviewWidth = new GridLength( 192, GridUnitType.Pixel );
		public const string MissingPeerPhotoFileName = "";
		public const double TimePassedFromLastReceivedLetterTimeToClearIt = 2.0;
		public const string ViewPnrpStateCommandLine = "netsh p2p pnrp cloud show statistics Global_";
	}
}
