/*
 * Runs a window that pairs a GateKeeper key with the USB dongle through the local service. A task
 * started in the constructor polls every 100 ms. On each pass it recreates the named-pipe channel
 * if the service doesn't answer, and shows a reinsert message if the dongle is missing. If no key
 * is registered and no pairing is running, it starts key pairing. Once the key is registered, it
 * sets Success and closes the window. Closing by any route cancels the token that ends the loop,
 * and the cancel button asks the service to unpair first.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using log4net;
using System.ServiceModel;
using GateKeeper.Retail.Service;
using GateKeeper.Common.UI;

namespace GateKeeper.Retail.UI
{
    /// <summary>
    /// Interaction logic for GKRegisterDialog.xaml
    /// </summary>
    public partial class GKRegisterDialog : Window
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// True only after the poll saw the key registered; the caller reads it once the window has
        /// closed.
        /// </summary>
        public bool Success { get; private set; }

        private const int REGISTER_THRESH = -50;
        private IGKServiceChannel channel;

        private Task mainTask;
        private CancellationTokenSource tokenSource;
        private CancellationToken ct;
        
        public GKRegisterDialog()
        {
            InitializeComponent();

            // Unpair runs only once a channel exists. A failure is just logged, so the window
            // closes either way.
            this.cancelButton.Click += (sender, e) =>
            {
                try
                {
                    if (channel != null)
                    {
                        channel.Unpair();
                    }
                }
                catch (Exception ex)
                {
                    GKRegisterDialog.log.Error("Error in RegisterDialog", ex);
                }
                this.Close();
            };

            this.tokenSource = new CancellationTokenSource();
            this.ct = this.tokenSource.Token;

            // The loop runs on a pool thread, so every UI change goes through Dispatcher.Invoke.
            // Passing ct means the task never starts if the token is already cancelled when it
            // would be scheduled.
            this.mainTask = Task.Factory.StartNew(() =>
            {
                while (!this.ct.IsCancellationRequested)
                {
                    try
                    {
                        // we populate our channel if the service isn't connected
                        if (!this.IsServiceConnected)
                        {
                            // On the first pass channel is still null, so IsServiceConnected
                            // catches the failed call and returns false, and the first channel is
                            // created here.
                            this.channel = GetServiceChannel();
                        }
                        
                        if (!this.channel.IsDongleConnected)
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                this.infoLabel.Text = "Reinsert the USB dongle into your PC.";
                            });
                        }
                        else
                        {
                            // if we're not already registered and we're not already in pairing mode
                            this.Dispatcher.Invoke(() =>
                            {
                                // BeginPair is skipped while a pairing is already running, so the
                                // 100 ms polls start pairing once instead of restarting it on
                                // every pass.
                                if (!this.channel.IsKeyRegistered && this.channel.PairMode == PairMode.None)
                                {
                                    this.channel.BeginPair(PairMode.Key);
                                    this.infoLabel.Text = "Hold your GateKeeper key close to the USB dongle to complete the pairing process.";
                                }
                            });
                        }

                        // if the key is registered, success
                        if (channel.IsKeyRegistered)
                        {
                            // Close runs synchronously on the UI thread, and OnClosing cancels the
                            // token before Invoke returns, so the loop exits after the following
                            // sleep.
                            this.Success = true;
                            this.Dispatcher.Invoke(() =>
                            {
                                this.Close();
                            });
                        }

                        // wait a bit
                        Thread.Sleep(100);
                    }
                    catch(Exception ex)
                    {
                        GKRegisterDialog.log.Error("Error in RegisterDialog", ex);
                    }
                }
            }, this.ct);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling here stops the poll loop for every way the window can close, not only the
            // cancel button.
            this.tokenSource.Cancel();
            base.OnClosing(e);
        }

        private static IGKServiceChannel GetServiceChannel()
        {
            // Creates a new proxy to the named-pipe endpoint on this machine. No call is made
            // here, so an unreachable service only shows up on the first member used.
            return new ChannelFactory<IGKServiceChannel>(
                   new NetNamedPipeBinding(NetNamedPipeSecurityMode.None),
                   new EndpointAddress("net.pipe://localhost/GKServiceChannel")).CreateChannel();
        }

        private bool IsServiceConnected
        {
            // Any exception, including the one from a null channel before the first connect,
            // counts as not connected.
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
