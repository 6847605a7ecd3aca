/*
 * Resolves where the running application lives and where it may keep data, working and temporary
 * files, and lists the non-system assemblies it loads. The application assembly defaults to the
 * entry assembly and the host can replace it; the file-name properties all read its manifest
 * module path. ApplicationBuildInfo must be assigned before any overload that takes no application
 * name, because those overloads read its product name. Assigning it also writes a log line. Each
 * folder getter creates the folder it returns, so callers always receive a directory that exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Solrovex.BuildInfo;

namespace Solrovex.Kernel
{
    public static class AssemblyUtils
    {
        /// <summary>
        /// Filled by String.Format in the ApplicationBuildInfo setter, where {0} is the release
        /// date and {1} the version.
        /// </summary>
        public const string BuildInfoLogMessageTemplate = "Build information: date {0}, version {1}, RELEASE build";

        private static Assembly _ApplicationAssembly;
        private static IBuildInfo _ApplicationBuildInfo;

        static AssemblyUtils()
        {
            // Assembly.GetEntryAssembly returns null when there is no managed entry point. In that
            // case the ApplicationAssembly getter throws until a value is set through its setter.
            _ApplicationAssembly = Assembly.GetEntryAssembly();
        }

        /// <summary>
        /// An assembly counts as system if any one of three checks matches: its public key token is
        /// in the listed set, its lower-cased name is one of the listed names, or its name begins
        /// with a listed prefix. The sets are rebuilt on every call.
        /// </summary>
        private static bool IsSystemAssembly(AssemblyName assemblyName)
        {
            var publicKeyToken = assemblyName.GetPublicKeyToken();
            if (BufferUtils.HasContent(publicKeyToken))
            {
                // The token bytes become text and are lower-cased before lookup, so the match with
                // the lower-case entries does not depend on letter case.
                var key = TextUtils.ArrayToText16(publicKeyToken);
                var microsoftPublicKeys = new HashSet<string>()
                {
                    "b77a5c561934e089",
                    "31bf3856ad364e35"
                };
                if (microsoftPublicKeys.Contains(key.ToLowerInvariant()))
                {
                    return true;
                }
            }

            var systemNames = new HashSet<string>()
            {
                "mscorlib",
                "windowsbase", "presentationcore", "presentationframework"
            };
            if (systemNames.Contains(assemblyName.Name.ToLowerInvariant()))
            {
                return true;
            }

            var systemStarts = new string[]
            {
                "microsoft.", "system.", "windows."
            };
            if (TextUtils.TextStartsWithList(assemblyName.Name, systemStarts))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks the reference graph depth-first, keyed by full assembly name. The ContainsKey
        /// check stops cycles and stops an assembly reached by several paths from loading twice.
        /// System assemblies are neither added nor descended into, so their own references are
        /// never loaded. Assembly.Load throws when a referenced assembly cannot be found.
        /// </summary>
        private static void CollectReferencedAssemblies(Assembly assembly, Dictionary<string, Assembly> assemblies)
        {
            var assemblyNames = assembly.GetReferencedAssemblies();
            if (assemblyNames == null)
            {
                return;
            }

            foreach (var assemblyName in assemblyNames)
            {
                if (!assemblies.ContainsKey(assemblyName.FullName) && !IsSystemAssembly(assemblyName))
                {
                    var childAssembly = Assembly.Load(assemblyName);
                    // The child is added before recursing, so a reference that leads back to it
                    // further down is already treated as visited.
                    assemblies.Add(assemblyName.FullName, childAssembly);
                    CollectReferencedAssemblies(childAssembly, assemblies);
                }
            }
        }

        public static Assembly ApplicationAssembly
        {
            get
            {
                if (_ApplicationAssembly == null)
                {
                    throw new ValidationException("The assembly which represents the current application should be set when the application is started, before this property is read.");
                }
                return _ApplicationAssembly;
            }
            set
            {
                ValidationUtils.ObjectHasContent(value, nameof(ApplicationAssembly));
                _ApplicationAssembly = value;
            }
        }

        public static string ApplicationFolderName
        {
            get
            {
                // For a manifest path such as C:\Apps\Tool\Tool.exe this returns C:\Apps\Tool.
                // ApplicationFileName returns the full path and ApplicationFileTitle returns
                // Tool.exe.
                return Path.GetDirectoryName(ApplicationAssembly.ManifestModule.FullyQualifiedName);
            }
        }

        public static string ApplicationFileName
        {
            get
            {
                return ApplicationAssembly.ManifestModule.FullyQualifiedName;
            }
        }

        public static string ApplicationFileTitle
        {
            get
            {
                return Path.GetFileName(ApplicationAssembly.ManifestModule.FullyQualifiedName);
            }
        }

        /// <summary>
        /// The getter returns null until the setter has run.
        /// </summary>
        public static IBuildInfo ApplicationBuildInfo
        {
            get
            {
                return _ApplicationBuildInfo;
            }
            set
            {
                ValidationUtils.ObjectHasContent(value, nameof(ApplicationBuildInfo));
                _ApplicationBuildInfo = value;

                // Logged on every assignment, so setting the value again writes another line.
                LogManager.Add(String.Format(BuildInfoLogMessageTemplate, value.ReleaseDate, value.Version));
            }
        }

        /// <summary>
        /// Builds the per-user application data path and appends folderPath only when it has text,
        /// then creates the folder and returns it. Example: applicationName "App" with folderPath
        /// "Logs" gives &lt;ApplicationData&gt;\App\Logs, and a null or empty folderPath gives
        /// &lt;ApplicationData&gt;\App.
        /// </summary>
        public static string GetApplicationDataFolderName(string applicationName, string folderPath)
        {
            ValidationUtils.TextHasContent(applicationName, nameof(applicationName));

            var dataPath = FileUtils.MakeFullName(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), applicationName);
            if (TextUtils.HasContent(folderPath))
            {
                dataPath = FileUtils.MakeFullName(dataPath, folderPath);
            }
            FileUtils.CreateFolder(dataPath);
            return dataPath;
        }

        public static string GetApplicationDataFolderName(string folderPath)
        {
            return GetApplicationDataFolderName(ApplicationBuildInfo.ProductFullName, folderPath);
        }

        public static string GetApplicationDataFolderName()
        {
            return GetApplicationDataFolderName(ApplicationBuildInfo.ProductFullName, null);
        }

        public static string GetApplicationDataFileName(string applicationName, string folderPath, string fileTitle)
        {
            // Validated before the folder is created, so an invalid title leaves no folder behind.
            ValidationUtils.TextHasContent(fileTitle, nameof(fileTitle));

            return FileUtils.MakeFullName(GetApplicationDataFolderName(applicationName, folderPath), fileTitle);
        }

        public static string GetApplicationDataFileName(string folderPath, string fileTitle)
        {
            return GetApplicationDataFileName(ApplicationBuildInfo.ProductFullName, folderPath, fileTitle);
        }

        /// <summary>
        /// Follows the same pattern but is rooted at the folder holding the application assembly
        /// rather than at the user profile.
        /// </summary>
        public static string GetApplicationWorkingFolderName(string folderPath)
        {
            var workingFolder = ApplicationFolderName;
            if (TextUtils.HasContent(folderPath))
            {
                workingFolder = FileUtils.MakeFullName(workingFolder, folderPath);
            }
            FileUtils.CreateFolder(workingFolder);
            return workingFolder;
        }

        public static string GetApplicationWorkingFileName(string folderPath, string fileTitle)
        {
            ValidationUtils.TextHasContent(fileTitle, nameof(fileTitle));

            return FileUtils.MakeFullName(GetApplicationWorkingFolderName(folderPath), fileTitle);
        }

        /// <summary>
        /// Rooted at the system temp path plus ProductFullName, so ApplicationBuildInfo must be set
        /// first.
        /// </summary>
        public static string GetApplicationTempFolderName(string folderPath)
        {
            var tempFolder = FileUtils.MakeFullName(Path.GetTempPath(), ApplicationBuildInfo.ProductFullName);
            if (TextUtils.HasContent(folderPath))
            {
                tempFolder = FileUtils.MakeFullName(tempFolder, folderPath);
            }
            FileUtils.CreateFolder(tempFolder);
            return tempFolder;
        }

        public static string GetApplicationTempFileName(string folderPath, string fileTitle)
        {
            ValidationUtils.TextHasContent(fileTitle, nameof(fileTitle));

            return FileUtils.MakeFullName(GetApplicationTempFolderName(folderPath), fileTitle);
        }

        /// <summary>
        /// The walk starts from Assembly.GetEntryAssembly, not from the ApplicationAssembly
        /// property, so an assembly assigned through that property is not the root here. The root
        /// is added without the system-assembly filter.
        /// </summary>
        public static Dictionary<string, Assembly> GetApplicationAssemblies()
        {
            var assemblies = new Dictionary<string, Assembly>();

            var entryAssembly = Assembly.GetEntryAssembly();
            var entryAssemblyName = entryAssembly.GetName();
            assemblies.Add(entryAssemblyName.FullName, entryAssembly);

            CollectReferencedAssemblies(entryAssembly, assemblies);

            return assemblies;
        }
    }
}
