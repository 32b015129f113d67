using System.Reflection;
using System.Runtime.InteropServices;

// General information about an assembly is controlled through the following
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyConfiguration("Debug")]
[assembly: AssemblyCulture("")]

[assembly: ComVisible(true)]

[assembly: AssemblyInformationalVersion("10.1.1.2")]
[assembly: AssemblyVersion("10.1.1.2")]
[assembly: AssemblyFileVersion("10.1.1.2")]
