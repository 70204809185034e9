/*
 * Shows the version and help buttons. Three buttons open whatever target is stored in their
 * ToolTip, and a fourth checks for a newer release and offers to open the download page. Shown is
 * set on construction and cleared when the window starts closing.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows;
using GateKeeper.Common;
using GateKeeper.Common.UI;
using log4net;

namespace GateKeeper.Retail
{
    /// <summary>
    /// Interaction logic for HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow : Window
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool Shown { get; set; }

        public HelpWindow()
        {
            InitializeComponent();
            versionLabel.Content = "GateKeeper Version " + Updater.GetAssemblyVersion(Assembly.GetExecutingAssembly(), 3);

            Closing += (s, e) => { Shown = false; };

            userManualButton.Click += (s, e) =>
            {
                // The ToolTip text doubles as the document or web address handed to the shell.
                Process.Start(userManualButton.ToolTip.ToString());
            };
            quickStartButton.Click += (s, e) =>
            {
                Process.Start(quickStartButton.ToolTip.ToString());
            };
            purchaseGateKeeperButton.Click += (s, e) =>
            {
                Process.Start(purchaseGateKeeperButton.ToolTip.ToString());
            };
            checkUpdatesButton.Click += (s, e) =>
            {
                // Runs the web check synchronously on the UI thread; false also covers network or
                // parse failures.
                var updateAvailable = Updater.CheckForUpdates(Assembly.GetExecutingAssembly());
                if (updateAvailable)
                {
                    // ShowDialog blocks until answered, and Value is true only for Yes.
                    bool response = new ConfirmDialog("Update Available", "An updated version of the GateKeeper software is available. Would you like to go to the download page?", DialogType.Success, DialogButtons.YesNo, true).ShowDialog().Value;

                    if (response)
                    {
                        Process.Start(Updater.SOFTWARE_URL);
                    }
                }
                else
                {
                    new MessageDialog("No Updates Available", "You are using the latest version of the software.", DialogType.Success, true).ShowDialog();
                }
            };

            Shown = true;
        }
    }
}
