/*
 * Holds user settings as deserialized from the service: registration switch, enterprise flag and
 * app launch mode.
 */
namespace GateKeeper.AppDock.Windows
{
    public enum AppLaunchMethod
    {
        Disabled,
        Enabled
    }

    public class Settings
    {
        public bool CredentialRegistrationEnabled { get; set; }
        public bool IsEnterprise { get; set; }
        public AppLaunchMethod AppLaunchMethod { get; set; } 
    }
}
