using System.Reflection;

[assembly: AssemblyCopyright("Jordan Example")]
