using GateKeeper.OktaCommon.Windows;
using HandyControl.Data;
using Newtonsoft.Json;
using System.IO;
using System.Windows;

namespace GateKeeper.OktaAccess.Windows
{
    /// <summary>
    /// Loads the launch settings that the Okta configuration tool writes (settings.json beside the
    /// program) and shows the Okta window as a notification, as the RDP launcher does.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            GKOktaProfile.OktaLaunchSettings = JsonConvert.DeserializeObject<OktaLaunchSettings>(File.ReadAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "settings.json")));
            HandyControl.Controls.Notification.Show(new OktaWindow(), ShowAnimation.VerticalMove, true);
        }
    }
}
