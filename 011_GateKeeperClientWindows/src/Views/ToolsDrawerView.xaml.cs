/*
 * Code-behind for a tools drawer that has no view model of its own. Its buttons pass
 * browser-extension store addresses to Process.Start, open a token-test drawer, or close the
 * drawer and start range setup through the data service. Its border width is 480 divided by the
 * display scale.
 */
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.Properties;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Client.Windows.Views.Drawers;
using HandyControl.Controls;
using HandyControl.Data;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views
{
    /// <summary>
    /// Interaction logic for ToolsDrawerView.xaml
    /// </summary>
    public partial class ToolsDrawerView : UserControl
    {

        public ToolsDrawerView()
        {
            InitializeComponent();

            this.ToolsDrawerBorder.Width = 480 / Settings.Default.DisplayScale;
            this.ToolsDrawer.IsOpen = true;
        }

        private void DownloadChromeExtension_Click(object sender, RoutedEventArgs e)
        {
            // The handle of the started process is discarded, and the handler returns without
            // waiting.
            _ = Process.Start("https://chrome.google.com/webstore/detail/gatekeeper-password-manag/hpabmnfgopbnljhfamjcpmcfaehclgci");

        }

        private void DownloadEdgeExtension_Click(object sender, RoutedEventArgs e)
        {
            _ = Process.Start("https://microsoftedge.microsoft.com/addons/detail/gatekeeper-password-manag/kfakfapnoggdbcjicpkalamdljandhah");
        }

        private void DownloadFirefoxExtension_Click(object sender, RoutedEventArgs e)
        {
            _ = Process.Start("https://addons.mozilla.org/en-US/firefox/addon/gatekeeper-password-manager/");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.ToolsDrawer.IsOpen = false;
        }

        private void ToolsDrawer_Closed(object sender, RoutedEventArgs e)
        {
            // The constructor sets no data context here, so this disposes whatever DataContext
            // holds only when it is IDisposable, and then clears it.
            if (this.DataContext is IDisposable disposable)
            {
                disposable.Dispose();
            }

            this.DataContext = null; // clear out the reference
        }

        private void btnTestToken_Click(object sender, RoutedEventArgs e)
        {
            new TestTokenDrawer();
        }

        private async void btnRangeSetup_Click(object sender, RoutedEventArgs e)
        {
            // The drawer is closed before the await, so it does not stay open while setup runs.
            // Because this is an async void handler, an exception from LaunchRangeSetup surfaces
            // on the UI dispatcher instead of being returned to a caller.
            this.ToolsDrawer.IsOpen = false;
            await DataService.Windows.APICalls.LaunchRangeSetup();
        }
    }
}
