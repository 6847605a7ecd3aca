/*
 * Sets the Windows desktop wallpaper to an image file, first writing the current user's centered,
 * non-tiled style values to the registry and then calling SystemParametersInfo.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Solrovex.Kernel;

namespace Solrovex.ApplicationBackend
{
    public static class SystemWallpaperUtils
    {
        private class NativeApi
        {
            public const int SPI_SETDESKWALLPAPER = 20;

            public const int SPIF_UPDATEINIFILE = 1;

            public const int SPIF_SENDWININICHANGE = 2;

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, string pvParam, uint fWinIni);
        }

        private const string DesktopRegistryKey = "Control Panel\\Desktop";

        public static void Set(string fileName)
        {
            ValidationUtils.TextHasContent(fileName, nameof(fileName));

            // The style values are written before the wallpaper call so that they are in place
            // when the change is applied. TileWallpaper 0 with WallpaperStyle 0 centers the image.
            using (var key = Registry.CurrentUser.OpenSubKey(DesktopRegistryKey, true))
            {
                key.SetValue("TileWallpaper", "0");
                key.SetValue("WallpaperStyle", "0");
            }

            // SPIF_UPDATEINIFILE stores the setting in the user profile, and SPIF_SENDWININICHANGE
            // broadcasts the change to running applications.
            NativeApi.SystemParametersInfo(NativeApi.SPI_SETDESKWALLPAPER, 0, fileName,
                NativeApi.SPIF_UPDATEINIFILE | NativeApi.SPIF_SENDWININICHANGE);
        }
    }
}
