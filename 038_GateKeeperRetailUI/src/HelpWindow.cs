/*
 * Shows the product version and opens help, purchase and update resources. The user manual, quick
 * start and purchase buttons each pass their own ToolTip text to Process.Start, so each button's
 * tooltip is also the target it opens. The update button asks Updater whether a newer version
 * exists and offers to open the download page.
 */
using GateKeeper.Common.UI;
using log4net;
using System.Reflection;
using System.Windows;

namespace GateKeeper.Retail.UI
{
    /// <summary>
    /// Interaction logic for HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow : Window
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set at the end of the constructor and cleared when the window starts closing.
        /// </summary>
        public static bool Shown { get; set; }

        public HelpWindow()
        {
            InitializeComponent();

            // Set version display
            versionLabel.Content = "GateKeeper Version " + Updater.GetAssemblyVersion(Assembly.GetExecutingAssembly(), 3);

            // Event handler for window closing
            Closing += (s, e) =>
            {
                Shown = false;
            };

            // Event handlers for buttons
            userManualButton.Click += (s, e) =>
            {
                System.Diagnostics.Process.Start(userManualButton.ToolTip.ToString());
            };

            quickStartButton.Click += (s, e) =>
            {
                System.Diagnostics.Process.Start(quickStartButton.ToolTip.ToString());
            };
            purchaseGateKeeperButton.Click += (s, e) =>
            {
                System.Diagnostics.Process.Start(purchaseGateKeeperButton.ToolTip.ToString());
            };

            // The update check runs inside the click handler on the UI thread, so the window waits
            // until Updater.CheckForUpdates returns.
            checkUpdatesButton.Click += (s, e) => {
                if (Updater.CheckForUpdates(Assembly.GetExecutingAssembly()))
                {
                    if (new ConfirmDialog("Update Available", "An updated version of the GateKeeper software is available. Would you like to go to the download page?", DialogType.INFORMATION, DialogButtons.YESNO).ShowDialog() == true)
                    {
                        // Opened only when the user answers Yes in the confirm dialog.
                        System.Diagnostics.Process.Start(Updater.SOFTWARE_URL);
                    }
                }
                else
                {
                    new MessageDialog("No Updates Available", "You are using the latest version of the software.", DialogType.INFORMATION, true).ShowDialog();
                }
            };

            // Set flag
            Shown = true;
        }
    }
}
