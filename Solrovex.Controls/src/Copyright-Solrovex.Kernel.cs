using System.Reflection;

[assembly: AssemblyDefaultAlias("Solrovex.Kernel")]
[assembly: AssemblyDelaySign(false)]
