/*
 * Code-behind for an about drawer that shows the client version from the shared data provider,
 * sizes its border for the display scale and opens itself when constructed. Its button starts an
 * external updater with a check-now argument and asks for elevation.
 */
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.Views.Drawers;
using HandyControl.Controls;
using HandyControl.Data;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Settings = GateKeeper.Client.Windows.Properties.Settings;

namespace GateKeeper.Client.Windows.Views
{
    /// <summary>
    /// Interaction logic for AboutDrawerView.xaml
    /// </summary>
    public partial class AboutDrawerView : UserControl
    {
        private string GrowlToken = "AboutDrawerView";
        public AboutDrawerView()
        {
            InitializeComponent();
            this.Version.Content = DataProvider.Instance.ClientStatus.Version.ToString();
            // The fixed width is divided by the stored display scale, so a scale of 2 gives a
            // width of 150.
            this.AboutDrawerBorder.Width = 300 / Settings.Default.DisplayScale;
            // The drawer opens in the constructor, so callers only need to construct the view.
            this.AboutDrawer.IsOpen = true;
        }

        private void btnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // With UseShellExecute true the "runas" verb requests elevation, and the file is resolved
            // relative to the working directory.
            ProcessStartInfo info = new()
            {
                UseShellExecute = true,
                FileName = "GKClientUpdater.exe",
                Verb = "runas",
                CreateNoWindow = false,
                WindowStyle = ProcessWindowStyle.Normal,
                Arguments = "/checknow"
            };
            try
            {
                _ = Process.Start(info);
                Console.WriteLine("Successfully elevated!");
            }
            catch (Exception badExe)
            {
                // Process.Start throws if the elevation prompt is declined or the updater cannot
                // be found. The failure is only written to the console, and the handler returns
                // normally.
                Console.WriteLine("Failed to elevate.");
            }
        }
    }
}
