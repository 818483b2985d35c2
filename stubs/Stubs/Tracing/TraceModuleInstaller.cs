// Stand-in for the tracing library: the installer base class a program
// derives from and marks with [TraceModule] to declare its trace module.

using System.Configuration.Install;

namespace Citrix.Diagnostics.Tracing;

public class TraceModuleInstaller : Installer
{
}
