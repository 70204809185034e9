/*
 * Shows release notes and, on update, hands control to the bundled installer. The update handler
 * first sets DisableLock on the local service. It then copies GateKeeperSetup.exe from the
 * application folder to the updater's temp directory and starts it, with the software channel
 * quoted as one argument. Each failure after the service call resets DisableLock and logs; on
 * success the flag stays set while setup runs. The window closes on every path.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using GateKeeper.Common.UI;
using System.IO;
using GateKeeper.Retail.Service;
using System.Reflection;
using log4net;
using System.Diagnostics;
using System.ServiceModel;
using System.Text;
// Shapes has a Path too; the file paths here are System.IO's.
using Path = System.IO.Path;

namespace GateKeeper.Retail.UI
{
    /// <summary>
    /// Interaction logic for UpdateDialog.xaml
    /// </summary>
    public partial class UpdateDialog : Window
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// notes fills the release-notes text; softwareChannel is used only if the user accepts the
        /// update.
        /// </summary>
        public UpdateDialog(string softwareChannel, string notes)
        {
            this.InitializeComponent();

            // set note text
            this.releaseNotesText.Text = notes;

            // skip link
            this.skipButton.Click += (a, e) =>
            {
                this.Close();
            };

            // update link
            this.updateButton.Click += (a, e) =>
            {
                IGKServiceChannel wasC = null;

                // connect to service to disable
                try
                {
                    // The proxy connects lazily, so setting DisableLock is its first call. Any
                    // failure to reach the service is caught here, which ends the update before
                    // anything is copied.
                    wasC = new ChannelFactory<IGKServiceChannel>(
                   new NetNamedPipeBinding(NetNamedPipeSecurityMode.None),
                   new EndpointAddress("net.pipe://localhost/GKServiceChannel")).CreateChannel();
                    wasC.DisableLock = true;
                }
                catch (Exception ex)
                {
                    UpdateDialog.log.Error("UpdateDialog()", ex);
                    this.Close();
                    return;
                }

                // copy our update setup to the temp folder
                try
                {
                    // The final true overwrites any setup file already in the temp directory.
                    System.IO.File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GateKeeperSetup.exe"),
                           Updater.TEMP_DIR + "GateKeeperSetup.exe", true);
                }
                catch (Exception ex)
                {
                    wasC.DisableLock = false;
                    UpdateDialog.log.Error("UpdateDialog()", ex);
                    this.Close();
                    return;
                }

                // start the setup file exe, silently and with passive
                try
                {
                    UpdateDialog.log.Info("UpdateDialog() - launching GateKeeperSetup...");
                    // Process.Start returns once the installer is launched; this dialog doesn't
                    // wait for it to finish.
                    Process.Start(new ProcessStartInfo()
                    {
                        FileName = Updater.TEMP_DIR + "GateKeeperSetup.exe",
                        Arguments = "/u /s /c " + UpdateDialog.QuoteArgument(softwareChannel),
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    wasC.DisableLock = false;
                    UpdateDialog.log.Error("UpdateDialog()", ex);
                }
                
                this.Close();
            };
        }

        /// <summary>
        /// Quotes a value so a Windows command-line parser reads it back as one argument. A run of
        /// backslashes before a double quote is doubled plus one, so the quote itself is escaped. A
        /// run before any other character is kept as is. A trailing run is doubled so the closing
        /// quote still ends the argument. For example, C:\a b\ becomes "C:\a b\\" and a\"b c
        /// becomes "a\\\"b c".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Null becomes an empty string. Values with no whitespace and no double quote are
            // returned unchanged.
            if (string.IsNullOrEmpty(value) || value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return value ?? string.Empty;
            }

            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
