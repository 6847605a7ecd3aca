using System.Reflection;

[assembly: AssemblyVersion("2.0.1")]

[assembly: AssemblyInformationalVersion("no Git data")]
