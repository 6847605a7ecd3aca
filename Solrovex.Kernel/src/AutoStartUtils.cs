/*
 * Registers, checks and detects starting the application at user logon through a value in the
 * current user's Windows Run registry key. Get and Set build the same quoted executable path
 * followed by the -AutoStart switch and use the product full name as the value name, so Get
 * reports true only for the exact command line that Set writes. IsAutoStarting then recognises
 * that switch when the launched process receives it.
 */
using Microsoft.Win32;

namespace Solrovex.Kernel
{
    public static class AutoStartUtils
    {
        private const string CommandLineTemplate = "\"{0}\" {1}";

        private const string RunRegistryKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

        public const string AutoStartCommandLineParameter = "-AutoStart";

        public static bool Get()
        {
            // For an executable app.exe this yields "app.exe" in quotes followed by -AutoStart;
            // the quotes keep a path with spaces as one argument.
            string commandLine = string.Format(CommandLineTemplate, AssemblyUtils.ApplicationFileName, AutoStartCommandLineParameter);
            string name = AssemblyUtils.ApplicationBuildInfo.ProductFullName;

            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(RunRegistryKey))
            {
                if (registryKey == null)
                {
                    return false;
                }

                string value = registryKey.GetValue(name) as string;
                if (value == null)
                {
                    return false;
                }

                // A value written for an earlier install location no longer matches, so it reads
                // as off.
                return TextUtils.Equals(value, commandLine);
            }
        }

        public static void Set(bool on)
        {
            string commandLine = string.Format(CommandLineTemplate, AssemblyUtils.ApplicationFileName, AutoStartCommandLineParameter);
            string name = AssemblyUtils.ApplicationBuildInfo.ProductFullName;

            if (on)
            {
                using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(RunRegistryKey))
                {
                    registryKey.SetValue(name, commandLine);
                }
            }
            else
            {
                using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(RunRegistryKey))
                {
                    // Passing false makes deleting an absent value a no-op, and CreateSubKey opens
                    // the key or creates it.
                    registryKey.DeleteValue(name, false);
                }
            }
        }

        public static bool IsAutoStarting(string[] commandLineParameters)
        {
            if (ListUtils.NoContent(commandLineParameters))
            {
                return false;
            }
            return TextUtils.Equals(commandLineParameters[0], AutoStartCommandLineParameter);
        }
    }
}
