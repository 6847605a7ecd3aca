using System.Reflection;

[assembly: AssemblyProduct("Solrovex Platform")]
