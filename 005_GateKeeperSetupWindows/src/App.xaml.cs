/*
 * Lets only one copy of the setup wizard run per user session: the first instance to take a named
 * mutex shows MainWindow, and any later instance shuts down.
 */
using System;
using System.Threading;
using System.Windows;

namespace GateKeeper.Setup.Windows
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static String mutexName = "cc7ab42d-8b96-48d0-b931-4b8009f76573";
        Mutex mutex = new Mutex(false, "Local\\" + mutexName + "-" + Environment.UserName);
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // A zero timeout makes this a non-blocking test for whether another process already
            // holds the mutex.
            if (!mutex.WaitOne(0, false))
            {
                App.Current.Shutdown();
                return;
            }
            MainWindow window = new MainWindow();
            window.Show();
            window.Activate();
            // Briefly setting Topmost lifts the new window above the others, and clearing it
            // restores normal stacking.
            window.Topmost = true;  // important
            window.Topmost = false; // important
            window.Focus();
        }
    }
}
