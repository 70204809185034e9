/*
 * A settings and status window bound to a shared State object. It listens to dongle and device
 * events from state.BT and shows connection status, battery level, signal strength and motion.
 * Each control change is written back to state.Settings and saved at once. Event handlers update
 * controls only through Dispatcher.Invoke. The constructor attaches the handlers and fills in the
 * controls, and OnClosing detaches the same handlers. The static Shown flag is true from the end
 * of construction until closing.
 */
namespace GateKeeper.Retail
{
    using GateKeeper.BLE;
    using GateKeeper.Common;
    using GateKeeper.Common.UI;
    using log4net;
    using System;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Interaction logic for UserWindow.xaml
    /// </summary>
    public partial class UserWindow : Window
    {
        /// <summary>
        /// The only use is logging exceptions thrown while the constructor wires up controls and
        /// events.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Kept so later handlers can read the connection flags, Engine decisions and Settings.
        /// </summary>
        private State state;

        /// <summary>
        /// The device whose Disconnected and Polled events this window subscribed to, so OnClosing
        /// can detach from it.
        /// </summary>
        private BTDevice device;

		/// <summary>
		/// Gets or sets a value indicating whether this instance is shown.
		/// </summary>
		/// <value>
		///   <c>true</c> if shown; otherwise, <c>false</c>.
		/// </value>

        public static bool Shown
		{
			// Static, so the flag is shared by every UserWindow instance; the constructor sets it
			// to true and OnClosing sets it to false.
			get;
			set;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UserWindow"/> class.
		/// </summary>
		/// <param name="state">The state.</param>
        internal UserWindow(State state)
        {
            // Must run first, because every named control used below is created here.
            this.InitializeComponent();
            this.state = state;

            // If any step throws, the exception is logged and construction continues, so Shown is
            // still set and handlers attached before the failure stay attached.
            try
            {
                // Register for device events.
                state.BT.DeviceConnected += this.BT_DeviceConnected;
                // Dongle events keep the status label in step with the USB dongle being plugged in
                // or removed.
                state.BT.DongleDisconnected += this.BT_DongleDisconnected;
                state.BT.DongleConnected += this.BT_DongleConnected;

                // Set status bar.
                if (!state.BT.IsDongleConnected)
                {
                    // The checks run in order of priority: a missing dongle hides the key state,
                    // and a missing key hides the device state. With a dongle and a key but no
                    // device, the label keeps its XAML value.
                    this.statusLabel.Content = "Reinsert USB dongle";
        }
                else if (!state.IsKeyRegistered)
                {
                    this.statusLabel.Content = "No key registered";
                }
                else if (state.IsDeviceConnected)
        {
                    // A device already connected before the window opened raises no
                    // DeviceConnected event for this window, so it is subscribed to here.
                    this.device = state.Device;
                    state.Device.Disconnected += this.Device_Disconnected;
                    state.Device.Polled += this.Device_Polled;
                    this.ReadBattery(state.Device);

                    this.statusLabel.Content = string.Format("Connected ({0})", state.Device.Address.ToString());
                }

                // Set settings.
				this.lockCheckbox.IsChecked = state.Settings.AutoLock;
                // These radios and the slider are set before their Checked and ValueChanged
                // handlers are attached below, so filling them in does not save settings or open
                // the PIN prompt.
                this.autoLoginRadio.IsChecked = state.Settings.Login == LoginOption.AutoUnlock;
                this.windowsLoginRadio.IsChecked = state.Settings.Login == LoginOption.Windows;
                this.pinLoginRadio.IsChecked = state.Settings.Login == LoginOption.PIN;

                this.lockSlider.Value = state.Settings.LockDistance;
                // Auto-login needs a stored encrypted credential, and PIN login also needs a
                // stored PIN.
                this.autoLoginRadio.IsEnabled = state.Settings.EncryptedCredential != null;
                this.pinLoginRadio.IsEnabled = (state.Settings.EncryptedCredential != null) && (state.Settings.HasPin());

                // Every slider movement saves the new distance and resets the RSSI decision
                // preset. The cast truncates, so a slider value of 3.7 is stored as 3.
                this.lockSlider.ValueChanged += (a, e) =>
                {
                    state.Settings.LockDistance = (int)this.lockSlider.Value;
                    state.Settings.Save();

                    state.Engine.rssiDecision.ResetDistributionPreset(state.Settings.LockDistance);
				};

                // The lock checkbox's Checked and Unchecked handlers save AutoLock straight away.
                this.lockCheckbox.Checked += (a, e) =>
                {
                    state.Settings.AutoLock = true;
                    state.Settings.Save();
                };

                this.lockCheckbox.Unchecked += (a, e) =>
                {
                    state.Settings.AutoLock = false;
                    state.Settings.Save();
                };

                this.pinLoginRadio.Checked += (a, e) =>
                {
                    state.Settings.Login = LoginOption.PIN;
                    state.Settings.Save();
				};

                this.windowsLoginRadio.Checked += (a, e) =>
                {
                    state.Settings.Login = LoginOption.Windows;
                    state.Settings.Save();
				};

                // Leaving auto-login sets the stored PIN to null and saves.
                this.autoLoginRadio.Unchecked += (a, e) =>
                {
                    state.Settings.PIN = null;
                    state.Settings.Save();
				};

                // With no PIN set, auto-login is enabled at once. Otherwise the user must confirm
                // the current PIN first.
                this.autoLoginRadio.Checked += (a, e) =>
                {
                    if (!state.Settings.HasPin())
                    {
                        state.Settings.Login = LoginOption.AutoUnlock;
                        state.Settings.Save();
                    }
                    else
                    {
                        PasswordDialog pin;

                        // The prompt repeats after each wrong PIN and stops only on a valid PIN or
                        // on Cancel.
                        while (true)
                        {
                            pin = new PasswordDialog("Confirm PIN", "Confirm your PIN to enable automatic login.", DialogType.OkCancel);

                            // ShowDialog returns a nullable bool, and the code reads its Value.
                            if (pin.ShowDialog().Value)
                            {
                                // A non-null credential from GetCredential is what counts as a
                                // correct PIN.
                                if (state.Settings.GetCredential(pin.Password) != null)
                                {
                                    break;
                                }
                                else
                                {
                                    new MessageDialog("Invalid PIN", "The PIN entered is invalid.", DialogType.Ok).ShowDialog();
                                }
                            }
                            else
                            {
                                // On Cancel, auto-login is unchecked and the radio matching the
                                // saved Login value is checked again.
                                this.autoLoginRadio.IsChecked = false;

                                if (state.Settings.Login == LoginOption.PIN)
                                {
                                    this.pinLoginRadio.IsChecked = true;
                                }
                                else if (state.Settings.Login == LoginOption.Windows)
                                {
                                    this.windowsLoginRadio.IsChecked = true;
        }
                                // Returning here leaves Login as it was saved.
                                return;
                            }
                        }

                        // Only a confirmed PIN reaches this point. It is stored together with the
                        // switch to AutoUnlock.
                        state.Settings.PIN = pin.Password;
                        state.Settings.Login = LoginOption.AutoUnlock;
                        state.Settings.Save();
                    }
        };
            }
            catch (Exception ex)
            {
                log.Error("Error in UserWindow", ex);
            }

            // We are visible.
            Shown = true;
        }

		/// <summary>
		/// Handles the DongleConnected event of the BT control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void BT_DongleConnected(object sender, EventArgs e)
        {
            // A reinserted dongle has no device yet, so the label can only show "Not connected" or
            // the missing key.
            this.Dispatcher.Invoke(() => (this.statusLabel.Content = this.state.IsKeyRegistered ? "Not connected" : "No key registered"));
        }

		/// <summary>
		/// Handles the DongleDisconnected event of the BT control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void BT_DongleDisconnected(object sender, EventArgs e)
		{
			// With no dongle there is no signal, so the bar drops to its minimum.
			this.Dispatcher.Invoke(() => 
			{
				this.statusLabel.Content = "Reinsert USB dongle";
				this.signalBar.Value = this.signalBar.Minimum;
			});
		}

		/// <summary>
		/// Handles the DeviceConnected event of the BT control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="BTDevice"/> instance containing the event data.</param>
        private void BT_DeviceConnected(object sender, BTDevice e)
        {
            // The handler stores the device, subscribes to it and reads its battery before
            // updating the label. Only the label update goes through the dispatcher.
            this.device = e;
            e.Disconnected += this.Device_Disconnected;
            e.Polled += this.Device_Polled;
            this.ReadBattery(e);

            this.Dispatcher.Invoke(() => (this.statusLabel.Content = string.Format("Connected ({0})", e.Address.ToString())));
        }

        private void ReadBattery(BTDevice e)
        {
            // The battery is read on the caller's thread, before the dispatcher call.
            int battery = e.ReadBattery();

            // Dispatcher.Invoke throws TaskCanceledException if the dispatcher shuts down while
            // the call is waiting, and that case is ignored.
            try
            {
            this.Dispatcher.Invoke(() =>
            {
                    // The threshold is strict: 26% shows green, and 25% or less shows red.
                    if (battery > 25)
                    {
                        this.batteryLabel.Foreground = new SolidColorBrush(Colors.Green);
                    }
                    else
                    {
                        this.batteryLabel.Foreground = new SolidColorBrush(Colors.Red);
                    }

                    this.batteryLabel.Content = battery.ToString() + "%";
                });
            }
            catch (System.Threading.Tasks.TaskCanceledException) { }
        }

		/// <summary>
		/// Handles the Polled event of the Device control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="BTPollResult"/> instance containing the event data.</param>

		private void Device_Polled(object sender, BTPollResult e)
		{
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    // Only UnlockNear and any value not listed show green. None uses the same
                    // colour as LockFar.
                    switch (this.state.Engine.Decision)
                    {
                        case DecisionType.LockNear:
                            this.signalBar.Foreground = Brushes.YellowGreen;
                            break;
                        case DecisionType.LockFar:
                            this.signalBar.Foreground = Brushes.OrangeRed;
                            break;
                        case DecisionType.None:
                            this.signalBar.Foreground = Brushes.OrangeRed;
                            break;
                        case DecisionType.UnlockNear:
                            this.signalBar.Foreground = Brushes.Green;
                            break;
                        default:
                            this.signalBar.Foreground = Brushes.Green;
                            break;
                    }

					// The average RSSI is negated before clamping. An average of -70 becomes 70
					// and is then limited to the bar's Minimum and Maximum.
					double strength = -this.state.Engine.rssiDecision.AverageRSSI;
					if (strength < this.signalBar.Minimum) strength = this.signalBar.Minimum;
					if (strength > this.signalBar.Maximum) strength = this.signalBar.Maximum;
                    // If the device, key or dongle is missing, the clamped value is replaced by
                    // the minimum so no stale reading is shown.
                    if (!this.state.IsDeviceConnected || !this.state.IsKeyRegistered || !this.state.BT.IsDongleConnected) strength = this.signalBar.Minimum;
                    this.signalBar.Value = strength;

                    // A motion value other than Still or Moving leaves the bar colour unchanged.
                    switch (this.state.Engine.Motion)
                    {
                        case MotionType.Still:
                            this.motionBar.Foreground = Brushes.Green;
                            break;
                        case MotionType.Moving:
                            this.motionBar.Foreground = Brushes.Red;
                            break;
                    }

                    // Acceleration is clamped the same way but is not negated.
                    double accel = this.state.Engine.accelDecision.AverageAccel;
                    if (accel < this.motionBar.Minimum) accel = this.motionBar.Minimum;
                    if (accel > this.motionBar.Maximum) accel = this.motionBar.Maximum;
                    if (!this.state.IsDeviceConnected || !this.state.IsKeyRegistered || !this.state.BT.IsDongleConnected) accel = this.motionBar.Minimum;
                    this.motionBar.Value = accel;
                });
            }
            catch (System.Threading.Tasks.TaskCanceledException) { }
		}

		/// <summary>
		/// Handles the Disconnected event of the Device control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="BTDevice"/> instance containing the event data.</param>
        private void Device_Disconnected(object sender, BTDevice e)
        {
            // The handler detaches from the device first, so the disconnected device no longer
            // raises events into this window.
            e.Disconnected -= this.Device_Disconnected;
            e.Polled -= this.Device_Polled;

            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    // The UI is reset: no signal, the bar disabled, no battery reading, and a
                    // status based on key registration.
                    this.signalBar.Value = this.signalBar.Minimum;
                    this.signalBar.IsEnabled = false;
                    this.batteryLabel.Content = "-";
                    this.statusLabel.Content = this.state.IsKeyRegistered ? "Not connected" : "No key registered";
                });
            }
            catch (System.Threading.Tasks.TaskCanceledException) { }
        }

		/// <summary>
		/// This method is called when the window is closing.
		/// </summary>
		/// <param name="e">The cancel event data.</param>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Unregister for device events.
            this.state.BT.DeviceConnected -= this.BT_DeviceConnected;
            // These are the same three handlers the constructor attached to state.BT, and they are
            // removed here.
            this.state.BT.DongleDisconnected -= this.BT_DongleDisconnected;
            this.state.BT.DongleConnected -= this.BT_DongleConnected;

            // The field is read once into a local, so the same instance is checked for null and
            // then detached.
            BTDevice current = this.device;
            if (current != null)
            {
                current.Disconnected -= this.Device_Disconnected;
                current.Polled -= this.Device_Polled;
            }

            // We are no longer visible.
            Shown = false;

            // Runs after the cleanup so the base class still receives the cancel event data.
            base.OnClosing(e);
        }
	}
}
