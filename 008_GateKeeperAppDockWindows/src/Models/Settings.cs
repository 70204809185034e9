namespace GateKeeper.AppDock.Windows.Models
{
    /// <summary>
    /// Returned by GetUserSettings.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Indicating whether if this user is able to register new credentials
        /// </summary>
        public bool CredentialRegistrationEnabled { get; set; }
        public bool IsEnterprise { get; set; }
        public AppLaunchMethod AppLaunchMethod { get; set; }
    }
}
