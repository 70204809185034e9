/*
 * Shows and edits the per-user lock and login settings held by an IGKServiceChannel, along with
 * live key status read from it. The constructor loads the current settings into the controls, then
 * attaches handlers that write each change back to the channel and call Save. It then starts a
 * background task that polls the channel about every 100 ms for connection, battery, signal and
 * motion values, and hands them to the UI thread through Dispatcher.Invoke. Closing cancels the
 * token that ends that loop and clears the static Shown flag.
 */
using GateKeeper.Common.UI;
using GateKeeper.Retail.Service;
using log4net;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Common = GateKeeper.Common;
using GateKeeper.Common;

namespace GateKeeper.Retail.UI
{
    /// <summary>
    /// Interaction logic for UserWindow.xaml
    /// </summary>
    public partial class UserWindow : Window
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Variables

        /// <summary>
        /// Shared by the settings handlers, the polling task and IsServiceConnected; it is supplied
        /// by the caller and not disposed here.
        /// </summary>
        private IGKServiceChannel channel;
        private Task mainTask;
        /// <summary>
        /// Cancelled in OnClosing; the polling loop checks its token at the start of each pass, so
        /// the task ends after the pass in progress.
        /// </summary>
        private CancellationTokenSource tokenSource;
        private CancellationToken ct;

        /// <summary>
        /// Battery level cached by the polling task; it stays null until a read succeeds while a
        /// key is connected, and once it holds a value it is not read again for this window.
        /// </summary>
        private int? battery = null;

        /// <summary>
        /// A static boolean property indicating whether this window is currently showing.
        /// </summary>
        public static bool Shown { get; set; }

        #endregion

        #region Constructor & Destructor

        internal UserWindow(IGKServiceChannel channel)
        {
            InitializeComponent();

            this.channel = channel;

            try
            {
                // Set the default state for the checkboxes
                lockCheckbox.IsChecked = channel.AutoLock;
                // These values are set before any handler below is attached, so loading them
                // neither calls Save nor triggers the PIN prompt.
                autoLoginRadio.IsChecked = channel.Login == LoginOption.AUTO;
                windowsLoginRadio.IsChecked = channel.Login == LoginOption.WINDOWS;
                pinLoginRadio.IsChecked = channel.Login == LoginOption.PIN;

                // Set the default state for the slider
                lockSlider.Value = channel.LockDistance;

                // Set the availablity of some settings
                autoLoginRadio.IsEnabled = channel.EncryptedCredential != null;
                // PIN login needs both a stored credential and a PIN, while auto login needs only
                // the credential.
                pinLoginRadio.IsEnabled = channel.EncryptedCredential != null && channel.HasPin;

                // Update the lock distance immediately if the slider changes
                lockSlider.ValueChanged += (a, e) =>
                {
                    // The slider value is truncated to an int, saved, and ResetDistribution is
                    // called on every change, including each step of a drag.
                    channel.LockDistance = (int)(lockSlider.Value);
                    channel.Save();
                    channel.ResetDistribution();
                };

                // Update the auto lock setting on checkbox change
                lockCheckbox.Checked += (a, e) =>
                {
                    channel.AutoLock = true;
                    channel.Save();
                };
                lockCheckbox.Unchecked += (a, e) =>
                {
                    channel.AutoLock = false;
                    channel.Save();
                };

                // Event handler for Login Options
                pinLoginRadio.Checked += (a, e) => {
                    channel.Login = LoginOption.PIN;
                    channel.Save();
                };
                windowsLoginRadio.Checked += (a, e) => {
                    channel.Login = LoginOption.WINDOWS;
                    channel.Save();
                };
                // Leaving auto login clears the stored PIN and saves, whether this happens by
                // picking another radio button or by the revert in the Checked handler below.
                autoLoginRadio.Unchecked += (a, e) => {
                    channel.PIN = null;
                    channel.Save();
                };
                // Without a PIN, auto login is enabled at once. With a PIN, the user is prompted
                // until GetCredential accepts the entered PIN or the dialog is cancelled, and
                // success stores that PIN before saving.
                autoLoginRadio.Checked += (a, e) => {
                    // Check for user's authorization
                    if (!channel.HasPin)
                    {
                        channel.Login = LoginOption.AUTO;
                        channel.Save();
                        return;
                    }

                    PasswordDialog dialog;
                    while (true)
                    {
                        dialog = new PasswordDialog("Confirm PIN", "Confirm your PIN to enable automatic login.");

                        // Cancel clicked
                        if (!dialog.ShowDialog() == true)
                            break;

                        // PIN is correct
                        if (channel.GetCredential(dialog.Password) != null)
                        {
                            //Check Password and link login
                            channel.PIN = dialog.Password;
                            channel.Login = LoginOption.AUTO;
                            channel.Save();
                            return;
                        }

                        //Password is incorrect
                        new MessageDialog("Invalid PIN", "The PIN entered is invalid.", DialogType.ERROR).ShowDialog();
                    }

                    //Set default login option
                    autoLoginRadio.IsChecked = false;
                    // On cancel, the radio buttons return to the saved Login choice; unchecking
                    // auto login here also runs the Unchecked handler, which clears the PIN.
                    if (channel.Login == LoginOption.PIN)
                    {
                        pinLoginRadio.IsChecked = true;
                    }
                    else if (channel.Login == LoginOption.WINDOWS)
                    {
                        windowsLoginRadio.IsChecked = true;
                    }
                };

                // Get signal bar and motion bar parameters
                double signalMin = signalBar.Minimum;
                // Read on the UI thread because the polling task runs on another thread and cannot
                // read these control properties itself.
                double motionMin = motionBar.Minimum;

                // Create a cancellation token
                tokenSource = new CancellationTokenSource();
                ct = tokenSource.Token;

                // Start up a task that polls the service continuously and updates the key state as necessary
                mainTask = Task.Factory.StartNew(() =>
                {
                    while (!ct.IsCancellationRequested)
                    {
                        try
                        {
                            // Defaults for a pass where the service is unreachable or no key is
                            // connected: both bars sit at their minimum, the signal bar is
                            // YellowGreen and the motion bar is green.
                            double rssi = signalMin;
                            double motion = motionMin;
                            string statusVal = "Service not running";
                            Common.DecisionType decisionType = Common.DecisionType.TOUCHING;
                            Common.MotionType motionType = Common.MotionType.STILL;

                            // Check if service is connected
                            if (IsServiceConnected)
                            {
                                // Check if dongle is plugged in
                                if (!channel.IsDongleConnected)
                                {
                                    // The checks run in order and only the first failing one sets
                                    // the status, so with the dongle removed the text reads
                                    // Reinsert USB dongle whatever the key state is.
                                    statusVal = "Reinsert USB dongle";
                                }

                                // Check if key is registered
                                else if (!channel.IsKeyRegistered)
                                {
                                    statusVal = "No key registered";
                                }

                                // Check if key is connected
                                else if (!channel.IsKeyConnected)
                                {
                                    statusVal = "Not connected";
                                }

                                else
                                {
                                    // Update battery
                                    if (!battery.HasValue)
                                    {
                                        // Read only while no value is cached; if ReadBattery
                                        // yields null, the next connected pass tries again.
                                        battery = channel.ReadBattery();
                                    }

                                    // Update status and signal strength
                                    statusVal = "Connected (" + channel.Address + ")";
                                    rssi = channel.RSSI;
                                    motion = channel.Accel;
                                    decisionType = channel.Decision;
                                    motionType = channel.Motion;
                                }
                            }
                            // Modify UI elements in main thread
                            Dispatcher.Invoke(() =>
                            {
                                // Dispatcher.Invoke runs this synchronously, so the poll waits for
                                // the UI update before it sleeps.
                                statusLabel.Content = statusVal;

                                // Update battery status
                                if (!battery.HasValue)
                                {
                                    // With no reading yet the label shows a black dash; readings
                                    // above 10 show Good in green, and 10 or less show Low in red,
                                    // so a reading of 11 is Good and 10 is Low.
                                    batteryLabel.Foreground = new SolidColorBrush(Colors.Black);
                                    batteryLabel.Content = "-";
                                }
                                else if (battery.Value > 10)
                                {
                                    batteryLabel.Foreground = new SolidColorBrush(Colors.Green);
                                    batteryLabel.Content = "Good";
                                }
                                else
                                {
                                    batteryLabel.Foreground = new SolidColorBrush(Colors.Red);
                                    batteryLabel.Content = "Low";
                                }

                                // Update signsl color based on decision
                                switch (decisionType)
                                {
                                    // MOVED and OUTOFRANGE share OrangeRed, while INRANGE and any
                                    // unlisted value show Green.
                                    case Common.DecisionType.TOUCHING:
                                        signalBar.Foreground = Brushes.YellowGreen;
                                        break;
                                    case Common.DecisionType.MOVED:
                                        signalBar.Foreground = Brushes.OrangeRed;
                                        break;
                                    case Common.DecisionType.OUTOFRANGE:
                                        signalBar.Foreground = Brushes.OrangeRed;
                                        break;
                                    case Common.DecisionType.INRANGE:
                                        signalBar.Foreground = Brushes.Green;
                                        break;
                                    default:
                                        signalBar.Foreground = Brushes.Green;
                                        break;
                                }

                                // Update signal strength
                                if (rssi < signalBar.Minimum)
                                    rssi = signalBar.Minimum;
                                // Values are clamped into the bar's range; with a hypothetical
                                // range of -100 to 0, a reading of -120 is drawn as -100 and a
                                // reading of 5 as 0.
                                if (rssi > signalBar.Maximum)
                                    rssi = signalBar.Maximum;
                                signalBar.Value = rssi;

                                // Update motion color based on motion type
                                switch (motionType)
                                {
                                    // Motion types other than these two keep the previous colour.
                                    case Common.MotionType.STILL:
                                        motionBar.Foreground = Brushes.Green;
                                        break;
                                    case Common.MotionType.MOVING:
                                        motionBar.Foreground = Brushes.Red;
                                        break;
                                }

                                // Update motion amount
                                if (motion < motionBar.Minimum)
                                    motion = motionBar.Minimum;
                                if (motion > motionBar.Maximum)
                                    motion = motionBar.Maximum;
                                motionBar.Value = motion;
                            });

                            // Sets the polling rate to roughly ten passes per second.
                            Thread.Sleep(100);
                        }
                        catch (Exception e)
                        {
                            // An error in one pass is logged and the loop moves on to the next
                            // pass; only cancellation stops it.
                            log.Error("Error in UserWindow", e);
                        }
                    }
                }, ct);
            }
            catch (Exception e)
            {
                // A failure during setup is only logged; the window still opens and Shown is still
                // set.
                log.Error("Error in UserWindow", e);
            }

            // Set the window state
            Shown = true;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Null-conditional because tokenSource stays null when setup threw before it was
            // created.
            tokenSource?.Cancel();
            Shown = false;
            base.OnClosing(e);
        }

        /// <summary>
        /// Check if the caller has an established connection to the service.
        /// </summary>
        /// <returns>True if connected, and false otherwise.</returns>
        private bool IsServiceConnected
        {
            get
            {
                try
                {
                    // Any exception from the channel counts as not connected, so the poll shows
                    // Service not running instead of failing.
                    return channel.ServiceConnected();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        #endregion
    }
}
