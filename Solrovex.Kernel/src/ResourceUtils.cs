/*
 * Reads manifest resources embedded in an assembly: it lists their names by prefix, or loads one
 * resource whole as bytes or as text. Each method uses AssemblyUtils.ApplicationAssembly when it
 * gets a null assembly. Both loaders throw ValidationException when the named resource has no
 * stream.
 */
using System;
using System.IO;
using System.Reflection;

namespace Solrovex.Kernel
{
    /// <summary>
    /// Resource read and write algorithms.
    /// </summary>
    public static class ResourceUtils
    {
        public static string[] GetEmbeddedNames(Assembly assembly, string prefix)
        {
            if (assembly == null)
            {
                assembly = AssemblyUtils.ApplicationAssembly;
            }

            var embeddedResourceNames = assembly.GetManifestResourceNames();

            // Count the embedded resource names that match with the search prefix, in terms of faster later retrieval (without resizing).
            var count = 0;

            // This first pass only counts matches, so the result array can be allocated at its
            // exact size. The fill pass below must use the same case-insensitive ordinal prefix
            // test, or the indices would overrun the array or leave null slots. For example, names
            // "App.a", "app.b" and "Lib.c" with the prefix "APP." give a count of 2.
            if (TextUtils.HasContent(prefix))
            {
                foreach (var x in embeddedResourceNames)
                {
                    if (x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                    }
                }
            }
            else
            {
                // A null or empty prefix selects every name.
                count = embeddedResourceNames.Length;
            }

            // Retrieve embedded resource names that match with the search prefix.
            var embeddedNames = new string[count];

            var i = 0;

            if (TextUtils.HasContent(prefix))
            {
                foreach (var x in embeddedResourceNames)
                {
                    if (x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        embeddedNames[i] = x;
                        i++;
                    }
                }
            }
            else
            {
                foreach (var x in embeddedResourceNames)
                {
                    embeddedNames[i] = x;
                    i++;
                }
            }

            return embeddedNames;
        }

        public static byte[] GetEmbeddedBinary(Assembly assembly, string resName)
        {
            if (assembly == null)
            {
                assembly = AssemblyUtils.ApplicationAssembly;
            }

            using (var stream = assembly.GetManifestResourceStream(resName))
            {
                // An unknown name gives a null stream, which becomes a ValidationException.
                if (stream == null)
                {
                    throw new ValidationException(
                        string.Format("Missing binary resource \"{0}\".", resName));
                }

                // The buffer is sized from the stream's full length and filled by a single Read
                // call.
                var buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);

                return buffer;
            }
        }

        public static string GetEmbeddedString(Assembly assembly, string resName)
        {
            if (assembly == null)
            {
                assembly = AssemblyUtils.ApplicationAssembly;
            }

            using (var stream = assembly.GetManifestResourceStream(resName))
            {
                if (stream == null)
                {
                    throw new ValidationException(
                        string.Format("Missing string resource \"{0}\".", resName));
                }

                // The StreamReader decodes the text as UTF-8 unless a byte-order mark says
                // otherwise. Disposing it also closes the resource stream.
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
