using System;
using System.IO;
using Solrovex.Crypto;
using Solrovex.Crypto.Hash;
using Solrovex.Crypto.Symmetric;
using Solrovex.Kernel;

namespace Solrovex.Tests
{
    /// <summary>
    /// Does what the program's start does before anything runs: the build information that the log
    /// needs, the entropy pool, and the registration of the application's assemblies, which the
    /// program finds from its entry assembly and a test host can't.
    /// </summary>
    internal static class TestSetup
    {
        private static bool Done;

        public static void Init()
        {
            lock (typeof(TestSetup))
            {
                if (Done)
                    return;
                Done = true;
                AssemblyUtils.ApplicationBuildInfo = new Solrovex.BuildInfo.LibrariesBuildInfo();
                EntropyPool.SetInstance(new Mash(new Utf8(), new Sha512(), new Rijndael256(SymmPaddings.None)));
                EntropyPool.SetContainsRealEntropy();
                foreach (var file in Directory.GetFiles(Path.GetDirectoryName(typeof(TestSetup).Assembly.Location), "Solrovex.*.dll"))
                {
                    var assembly = System.Reflection.Assembly.LoadFrom(file);
                    try
                    {
                        PortableTypes.RegisterGlobal(assembly);
                        RegistrableAlgorithms.RegisterGlobal(assembly);
                    }
                    catch (System.Reflection.ReflectionTypeLoadException)
                    {
                        // Solrovex.Controls and Solrovex.ApplicationBackend hold WPF types, which Mono can't load;
                        // the jobs tested here store none of their types.
                    }
                }
            }
        }
    }
}
