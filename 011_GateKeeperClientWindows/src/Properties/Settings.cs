namespace GateKeeper.Client.Windows.Properties
{
    /// <summary>
    /// The user's theme choice (Light or Dark), read at start and saved by the tools drawer.
    /// </summary>
    internal sealed partial class Settings
    {
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Light")]
        public string Theme
        {
            get => (string)this["Theme"];
            set => this["Theme"] = value;
        }
    }
}
