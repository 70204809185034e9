// Stand-in for the .NET Framework's System.Configuration.Install.InstallContext, which 035's ServiceManager hands to
// the ServiceInstaller stand-in before an uninstall.
namespace System.Configuration.Install;

public class InstallContext
{
}
