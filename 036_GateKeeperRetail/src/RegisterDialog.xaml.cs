/*
 * Picks the key to register by repeated scanning. A background task counts, per address, the
 * readings whose RSSI exceeds REGISTER_THRESH, and the first address to reach the progress bar's
 * maximum becomes Address and closes the dialog. Closing by Cancel, by that success or by a dongle
 * disconnect cancels the token and detaches the event handler. Address stays null unless a key
 * qualified.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GateKeeper.BLE;
using GateKeeper.Common.UI;
using log4net;

namespace GateKeeper.Retail
{
    /// <summary>
    /// Interaction logic tfor RegisterDialog.xaml
    /// </summary>
    public partial class RegisterDialog : Window
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Readings at or below this are ignored, so only strong signals count: -49 passes, -50
        /// does not.
        /// </summary>
        private const int REGISTER_THRESH = -50;

        public string Address { get; private set; }

        private Task mainTask;
        private CancellationTokenSource tokenSource;
        private CancellationToken ct;
        private BTAdapter bt;

        public RegisterDialog(BTAdapter bt)
        {
            InitializeComponent();
            this.bt = bt;
            bt.DongleDisconnected += Bt_DongleDisconnected;

            cancelButton.Click += (sender, e) => { Close(); };

            // Read on the UI thread before the task starts; for example, a maximum of 10 means ten
            // qualifying readings from one address.
            int READINGS_NEEDED = (int)progressBar.Maximum;

            tokenSource = new CancellationTokenSource();
            ct = tokenSource.Token;
            mainTask = Task.Factory.StartNew(() =>
            {
                Dictionary<string, int> counts = new Dictionary<string, int>();
                int bestCount = 0;
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        var results = bt.Scan(1u);
                        foreach (BTScanResult r in results)
                        {
                            string address = r.Address.ToString();
                            log.Info("Register Scan: " + address + "," + r.RSSI);
                            if (r.RSSI > REGISTER_THRESH)
                            {
                                // Initialize to zero if not yet set
                                if (!counts.ContainsKey(address))
                                    counts[address] = 0;
                                // Increment and update
                                counts[address]++;
                                // bestCount tracks the leading address, so the bar shows the best
                                // single count, never a sum across keys.
                                if (counts[address] > bestCount)
                                {
                                    bestCount = counts[address];
                                    // Invoke is synchronous, so Address is set and the window has
                                    // begun closing before the check below returns.
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        progressBar.Value = Math.Min(READINGS_NEEDED, bestCount);
                                        if (bestCount >= READINGS_NEEDED)
                                        {
                                            Address = address;
                                            Close();
                                        }
                                    });
                                    // Returning ends the task at once instead of going through the
                                    // remaining scan results.
                                    if (bestCount >= READINGS_NEEDED)
                                        return;
                                }
                            }
                        }
                        // Short pause between scans. An exception in a scan is logged and the loop
                        // tries again until cancelled.
                        Thread.Sleep(10);
                    }
                    catch (Exception e)
                    {
                        log.Error("Error in RegisterDialog", e);
                    }
                }
            }, ct);
        }

        private void Bt_DongleDisconnected(object sender, EventArgs e)
        {
            // Stops the scan loop first, then warns and closes on the UI thread, since the event
            // may arrive on another thread.
            tokenSource.Cancel();
            this.Dispatcher.Invoke(() => {
                new MessageDialog("GateKeeper USB Lock", "Please reinsert the USB lock, then try again.", DialogType.Warning, true).ShowDialog();
                Close();
            });
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Unsubscribing keeps a later disconnect from reaching this closed window.
            bt.DongleDisconnected -= Bt_DongleDisconnected;
            tokenSource.Cancel();
            base.OnClosing(e);
        }

    }
}
