using System;
using System.Collections.Generic;
using System.Globalization;

namespace Solrovex.Kernel
{
    /// <summary>
    /// Utility methods of the system.
    /// </summary>
    public static class SystemUtils
    {
        public static bool IsOsAtLeastWindows8()
        {
            var osVersion = Environment.OSVersion.Version;

            // Windows 8 reports version 6.2. Without an application manifest, later Windows
            // versions may also report 6.2.
            return osVersion.Major > 6 || (osVersion.Major == 6 && osVersion.Minor >= 2);
        }

        public static int GetProcessorCoresCount()
        {
            return Environment.ProcessorCount;
        }

        /// <summary>
        /// Gets the two-letter language code in ISO-639-1, e.g. "en", "fr".
        /// </summary>
        public static string GetUserCountryCode()
        {
            // This is the UI culture's language code, not a country.
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        }

        /// <summary>
        /// Windows system error codes that are expected to be returned
        /// for cross-service commands (repair, purchase, check...),
        /// e.g. because of insufficient permissions or unavailable path.
        /// </summary>
        public static bool IsCrossServiceWindowsErrorCode(int errorCode)
        {
            // https://msdn.microsoft.com/en-us/library/cc231199.aspx
            // Not to be confused with process exit codes:
            // https://support.microsoft.com/en-us/help/827452/description-of-windows-error-codes-and-message-texts-in-windows-xp-wind
            var crossServiceCodes = new HashSet<int>(new[]
            {
                2,  // ERROR_FILE_NOT_FOUND
                3,  // ERROR_PATH_NOT_FOUND
                5,  // ERROR_ACCESS_DENIED
                11, // ERROR_BAD_FORMAT
                15  // ERROR_INVALID_DRIVE
            });

            return crossServiceCodes.Contains(errorCode);
        }

        /// <summary>
        /// Gets a user-friendly explanation of the given application exit code.
        /// Returns null if there is no specific explanation for it.
        /// </summary>
        public static string GetUserFriendlyApplicationExitCode(int exitCode)
        {
            switch (exitCode)
            {
                // Zero means success, so it needs no explanation.
                case          0: return null;
                case          1: return "The command name may have been misspelled (command not recognized).";
                case          2: return "The file name can't be found.";
                case          3: return "The file path can't be found.";
                case          5: return "The user doesn't have enough access rights (access is denied).";
                case       9009: return "The application file name or path may have been misspelled (program not recognized).";
                // This negative value is the signed form of an NTSTATUS value that the process
                // returns when Ctrl+C ends it.
                case -1073741510: return "The application was terminated by the user (Ctrl + C was pressed).";
                default:
                    return null;
            }
        }
    }
}
