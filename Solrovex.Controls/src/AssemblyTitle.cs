using System.Reflection;

[assembly: AssemblyTitle("Solrovex.Controls")]
