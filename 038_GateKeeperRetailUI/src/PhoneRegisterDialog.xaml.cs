/*
 * Pairs the GateKeeper mobile app with the USB dongle through the local service, and shows the
 * numeric code the user types into the app. A task started in the constructor polls every 100 ms.
 * On each pass it recreates the named-pipe channel if the service doesn't answer, and hides the
 * code and asks for the dongle if it is missing. It begins phone pairing once and displays the
 * returned code. When the service reports the key registered, it sets Success and closes the
 * window. Closing by any route cancels the token that ends the loop.
 */
using GateKeeper.Retail.Service;
using log4net;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.ServiceModel;
using GateKeeper.Common.UI;

namespace GateKeeper.Retail.UI
{
    /// <summary>
    /// Interaction logic for PhoneRegisterDialog.xaml
    /// </summary>
    public partial class PhoneRegisterDialog : Window
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set true only when the poll sees the key registered; the caller reads it after the
        /// window closes.
        /// </summary>
        public bool Success { get; private set; }

        private const int REGISTER_THRESH = -50;
        private IGKServiceChannel channel;

        private Task mainTask;
        private CancellationTokenSource tokenSource;
        private CancellationToken ct;
        
        public PhoneRegisterDialog()
        {
            InitializeComponent();

            // Unpair is called whether or not a channel exists yet. Any failure is caught and
            // logged, and the window closes regardless.
            this.cancelButton.Click += (sender, e) =>
            {
                try
                {
                    channel.Unpair();
                }
                catch (Exception ex)
                {
                    PhoneRegisterDialog.log.Error("Error unpairing in RegisterDialog", ex);
                }
                this.Close();
            };
            
            this.tokenSource = new CancellationTokenSource();
            this.ct = this.tokenSource.Token;

            // The loop runs on a pool thread, so label changes and pairing calls are marshalled
            // with Dispatcher.Invoke. The token also keeps the task from starting if it is already
            // cancelled.
            this.mainTask = Task.Factory.StartNew(() =>
            {
                while (!this.ct.IsCancellationRequested)
                {
                    try
                    {
                        if (!this.IsServiceConnected)
                        {
                            // On the first pass channel is null, so IsServiceConnected returns
                            // false through its catch, and this creates the first channel.
                            this.channel = GetServiceChannel();
                        }
                        if (!this.channel.IsDongleConnected)
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                this.infoLabel.Text = "Reinsert the USB dongle into your PC.";
                                // Hidden keeps the label's layout space, so the info text doesn't
                                // shift when the code is shown again.
                                this.codeLabel.Visibility = Visibility.Hidden;
                            });
                        }
                        else
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                // This branch runs only when no key is registered and no pairing
                                // is in progress. That way the code is requested once, not on
                                // every 100 ms pass.
                                if (!this.channel.IsKeyRegistered && this.channel.PairMode == PairMode.None)
                                {
                                    // The code returned by BeginPair is shown as is. It stays on
                                    // screen during later polls because this branch doesn't run
                                    // again while pairing is active.
                                    string numericCode = this.channel.BeginPair(PairMode.Phone);
                                    this.codeLabel.Visibility = Visibility.Visible;
                                    this.codeLabel.Content = numericCode;
                                    this.infoLabel.Text = "Click the Pair button in the GateKeeper mobile app and enter the " +
                                                          "following code:";
                                }
                            });
                        }

                        // if the key is registered, success
                        if (this.channel.IsKeyRegistered)
                        {
                            // Close runs on the UI thread inside Invoke, and OnClosing cancels the
                            // token before Invoke returns, so the loop ends after the next sleep.
                            this.Success = true;
                            this.Dispatcher.Invoke(() =>
                            {
                                this.Close();
                            });
                        }

                        // wait a bit
                        Thread.Sleep(100);
                    }
                    catch (Exception ex)
                    {
                        PhoneRegisterDialog.log.Error("Error in RegisterDialog", ex);
                    }
                }
            }, this.ct);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling in OnClosing ends the poll for every way the window can close, including
            // Close calls from the loop itself.
            this.tokenSource.Cancel();
            base.OnClosing(e);
        }

        private static IGKServiceChannel GetServiceChannel()
        {
            // Builds a new proxy to the local named-pipe endpoint. The connection is only
            // attempted when a member is first used.
            return new ChannelFactory<IGKServiceChannel>(
                   new NetNamedPipeBinding(NetNamedPipeSecurityMode.None),
                   new EndpointAddress("net.pipe://localhost/GKServiceChannel")).CreateChannel();
        }

        private bool IsServiceConnected
        {
            get
            {
                try
                {
                    // Any exception, including the one from a null channel, is treated as not
                    // connected so that a new channel gets created.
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
