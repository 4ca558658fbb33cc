using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Resto.Front.Api.WBPayPlugin")]
[assembly: AssemblyFileVersion("1.0.3.26124")]
[assembly: AssemblyInformationalVersion("1.0.3+660ce0c0ed")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: ComVisible(false)]
