using HandyControl.Controls;
using HandyControl.Data;
using System.Windows;

namespace GateKeeper.HubIDPSession.Windows
{
    /// <summary>
    /// Started with the hub sign-in flow's id as its argument: shows the Approve/Deny prompt for it as a
    /// notification, as the RDP launcher shows its window; the prompt closes itself after the answer.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length == 0)
            {
                Shutdown();
                return;
            }
            Notification.Show(new HubIDPWindow(e.Args[0]), ShowAnimation.VerticalMove, true);
        }
    }
}
