/*
 * Starts a firmware update through the service channel passed in and shows its progress. A
 * separate thread sets UpdateFirmware, then polls it every 100 ms and copies
 * FirmwareUpdateProgress to the progress bar until the service clears the flag. When polling ends,
 * normally or because a call throws, the thread closes the window.
 */
using GateKeeper.Retail.Service;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Retail.UI
{
    /// <summary>
    /// Interaction logic for UpdateFirmwareDialog.xaml
    /// </summary>
    public partial class UpdateFirmwareDialog : Window
    {
        public UpdateFirmwareDialog(IGKServiceChannel channel)
        {
            this.InitializeComponent();

            // new Thread creates a foreground thread, so it keeps the process alive until the poll
            // ends and the window is closed.
            new Thread(() =>
            {
                try
                {
                    // start the update
                    channel.UpdateFirmware = true;

                    // keep track of progress
                    while(channel.UpdateFirmware)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            this.progressBar.Value = channel.FirmwareUpdateProgress;
                        });

                        Thread.Sleep(100);
                    }
                }
                catch (System.Exception)
                {
                    // the service connection was lost; close the dialog below
                }

                // Close has to run on the UI thread, so it is marshalled with Invoke after the
                // poll has ended.
                this.Dispatcher.Invoke(() =>
                {
                    this.Close();
                });
            }).Start();

        }
    }
}
