/*
 * Pairs a GateKeeper key by polling a local named-pipe service for scan results on a background
 * task, counting how often each address is seen with a reading above a threshold. The first
 * address whose count reaches the progress bar's maximum is stored in Address and the dialog
 * closes. The constructor starts the loop, and closing the window cancels the token, which stops
 * the loop at its next check. UI changes go through Dispatcher.Invoke because the loop runs off
 * the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GateKeeper.Retail.Service;
using System.Windows.Threading;

namespace GateKeeper.Retail.UI
{
    /// <summary>
    /// Interaction logic for RegisterDialog.xaml
    /// </summary>
    public partial class RegisterDialog : Window
    {
        /// <summary>
        /// A reading must be strictly greater than this to count, so -40 counts while -50 and -60
        /// are only logged.
        /// </summary>
        private const int REGISTER_THRESH = -50;

        public RegisterDialog()
        {
            InitializeComponent();

            cancelButton.Click += (sender, e) =>
                {
                    this.Close();
                };

            // Maximum is read here on the UI thread; with a maximum of 100, one address needs 100
            // counted readings to pair.
            int max = (int)progressBar.Maximum;
            tokenSource = new CancellationTokenSource();
            ct = tokenSource.Token;
            mainTask = Task.Factory.StartNew(() =>
            {
                // Counts persist across scan rounds, and best is the highest count of any address
                // so far, so the bar never moves backwards.
                Dictionary<string, int> counts = new Dictionary<string, int>();
                int best = 0;

                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        // On the first pass channel is null, so IsServiceConnected catches the
                        // resulting exception and a channel is created.
                        if (!IsServiceConnected)
                        {
                            channel = GetServiceChannel();
                        }

                        // This only changes the message; Scan is still called either way.
                        if (!channel.IsDongleConnected)
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                infoLabel.Text = "Reinsert the USB dongle into your PC.";
                                progressBar.Visibility = Visibility.Hidden;
                            });
                        }
                        else
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                infoLabel.Text = "Hold your GateKeeper key close to the USB dongle to start the pairing process. When the bar below is full, your key will beep and the pairing process will be complete.";
                                progressBar.Visibility = Visibility.Visible;
                            });
                        }

                        foreach (var pair in channel.Scan())
                        {
                            string address = pair.Item1.ToString();
                            log.Info("Register Scan: " + address + "," + pair.Item2);
                            if (pair.Item2 > REGISTER_THRESH)
                            {
                                if (!counts.ContainsKey(address))
                                {
                                    counts[address] = 0;
                                }
                                counts[address]++;
                                // Only the address that passes the current best moves the bar: if
                                // A has 3, B reaching 3 changes nothing, while B reaching 4 sets
                                // the bar to 4.
                                if (counts[address] > best)
                                {
                                    best = counts[address];
                                    // Invoke blocks until the UI thread runs this; Close raises
                                    // OnClosing, which cancels the token.
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        progressBar.Value = Math.Min(max, best);
                                        if (best >= max)
                                        {
                                            this.Address = address;
                                            this.Close();
                                        }
                                    });

                                    // Checked again here because the check above runs on the UI
                                    // thread and cannot end this task.
                                    if (best >= max)
                                    {
                                        return;
                                    }
                                }
                            }
                        }
                        Thread.Sleep(10);
                    }
                    catch (Exception ex)
                    {
                        // The error is logged and the loop retries, re-checking the connection on
                        // the next pass.
                        log.Error("Error in RegisterDialog", ex);
                    }
                }
            }, ct);
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger
        (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Stays null unless pairing completed; read it after the dialog closes.
        /// </summary>
        public string Address { get; private set; }

        IGKServiceChannel channel;
        Task mainTask;
        CancellationTokenSource tokenSource;
        CancellationToken ct;

        /// <summary>
        /// Cancel only signals the loop and does not wait for mainTask to finish.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            tokenSource.Cancel();
            base.OnClosing(e);
        }

        private static IGKServiceChannel GetServiceChannel()
        {
            // A new factory and channel are made each time the connection is found down.
            ChannelFactory<IGKServiceChannel> cf = new ChannelFactory<IGKServiceChannel>(
                    new NetNamedPipeBinding(NetNamedPipeSecurityMode.None),
                    new EndpointAddress("net.pipe://localhost/GKServiceChannel"));
            return cf.CreateChannel();
        }

        /// <summary>
        /// Any exception, including a call on a null channel, is treated as disconnected.
        /// </summary>
        private bool IsServiceConnected
        {
            get
            {
                try
                {
                    return channel.ServiceConnected();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
