using System.Reflection;

[assembly: AssemblyFileVersion("2.0.1.0")]
