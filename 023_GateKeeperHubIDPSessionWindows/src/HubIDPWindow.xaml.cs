/*
 * A WPF user control that lets the user approve or reject a Hub IDP session for the flow id given
 * to its constructor. When loaded, it records its hosting window. Each button sends the decision
 * through APICalls.SendHubIdpSessionCode, shows green or red status text in SessionCode, and
 * closes that window after one second.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Serilog;
using GateKeeper.DataService.Windows;

namespace GateKeeper.HubIDPSession.Windows
{
    public partial class HubIDPWindow : UserControl
    {
        /// <summary>
        /// Set in the Loaded handler and closed by both button handlers, so the control must be
        /// loaded before a button is clicked.
        /// </summary>
        private Window _parentWindow = null;
        public string HubIdpSessionId = string.Empty;

        string GrowlToken = "HubIdpGrowlToken";
        /// <summary>
        /// Passed unchanged to SendHubIdpSessionCode by both handlers.
        /// </summary>
        string _flowId = null;

        public HubIDPWindow(string flowId)
        {
            InitializeComponent();
            this.Loaded += HubIDPWindow_Loaded;
            this.Unloaded += HubIDPWindow_Unloaded;
            _flowId = flowId;
        }

        private void HubIDPWindow_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        private async void HubIDPWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Window.GetWindow walks up from this control to the window hosting it.
            _parentWindow = Window.GetWindow(this);
        }

        private async void ApproveButton_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons are disabled before the await, so only one decision can be sent.
            ApproveButton.IsEnabled = false;
            DenyButton.IsEnabled = false;
            try
            {
                // true marks this as an approval; the deny handler passes false.
                var answer = await APICalls.SendHubIdpSessionCode(_flowId, true, null);
                var ret = answer.Succeeded;
                // Update the UI accordingly (e.g. show a message)
                this.Dispatcher.Invoke(() =>
                {
                    // A Succeeded of true gives the green success text; false gives the red
                    // failure text.
                    SessionCode.Text = ret ? "Sent APPROVE to Hub" : "Failed to send APPROVE to Hub";
                    SessionCode.FontSize = 16;
                    SessionCode.Foreground = ret ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
                }
                );
            }
            catch (Exception ex)
            {
                // A thrown exception shows the same red text as an unsuccessful answer.
                this.Dispatcher.Invoke(() =>
                {
                    SessionCode.Text = "Failed to send APPROVE to Hub";
                    SessionCode.FontSize = 16;
                    SessionCode.Foreground = System.Windows.Media.Brushes.Red;
                }
                );
            }
            finally
            {
                // Runs after success, failure or exception alike, leaving the status visible for
                // one second before the window closes.
                await System.Threading.Tasks.Task.Delay(1000);
                _parentWindow.Close();
            }
        }

        private async void DenyButton_Click(object sender, RoutedEventArgs e)
        {
            ApproveButton.IsEnabled = false;
            DenyButton.IsEnabled = false;

            try
            {
                // false marks this as a rejection.
                var answer = await APICalls.SendHubIdpSessionCode(_flowId, false, null);
                var ret = answer.Succeeded;
                // Update the UI accordingly (e.g. show a message)
                this.Dispatcher.Invoke(() =>
                {
                    SessionCode.Text = ret ? "Sent REJECT to Hub" : "Failed to send REJECT to Hub";
                    SessionCode.FontSize = 16;
                    SessionCode.Foreground = ret ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
                }
                );
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(() =>
                {
                    SessionCode.Text = "Failed to send REJECT to Hub";
                    SessionCode.FontSize = 16;
                    SessionCode.Foreground = System.Windows.Media.Brushes.Red;
                }
                );
            }
            finally
            {
                await System.Threading.Tasks.Task.Delay(1000);
                _parentWindow.Close();
            }
        }
    }
}
