/*
 * Provides the desktop dashboard window for a locking service reached over a local named pipe: it
 * shows the service's key, dongle, signal, battery, decision and usage statistics, and forwards
 * the user's lock, logout and login choices back to the service. The constructor wires every
 * control, connects through GetServiceChannel, fills the controls with InitSettings and only then
 * attaches the handlers that write to the service. It then starts a background task that polls
 * about every 100 ms and marshals each UI update through the Dispatcher. The channel field and the
 * pinPromptOpen flag are shared between that task and the UI handlers. The remaining methods run
 * the pairing, credential, unpairing and feedback-upload flows.
 */
using GateKeeper.Common;
using GateKeeper.Common.UI;
using GateKeeper.Retail.Service;
using log4net;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Navigation;


namespace GateKeeper.Retail.UI
{
    public partial class Dashboard : Window
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Log folder under the machine-wide application data directory; UploadFeedbackAsync reads
        /// LOG_FILENAME from it when logs are attached.
        /// </summary>
        private static readonly string LOG_LOCATION = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper", "logs");
        private static readonly string LOG_FILENAME = Path.Combine(LOG_LOCATION, "retail-service-log.txt");

        /// <summary>
        /// Feedback endpoint; the constructor wraps it in a Uri only when the send button is
        /// clicked.
        /// </summary>
        private static readonly string FEEDBACK_LOCATION = "https://vendor.example/api/v1/software/feedback";

        /// <summary>
        /// Static, so it is shared by every Dashboard instance: set to true at the end of the
        /// constructor and back to false in OnClosing.
        /// </summary>
        public static bool Shown { get; set; }

        /// <summary>
        /// Proxy to the service; it is replaced by GetServiceChannel whenever the poll finds the
        /// service unreachable, and it may be null if channel creation failed.
        /// </summary>
        IGKServiceChannel channel;

        /// <summary>
        /// True while a PIN confirmation dialog is open; the poll loop checks it and then leaves
        /// the login radio buttons alone so the dialog's outcome is not overwritten.
        /// </summary>
        private bool pinPromptOpen;

        private Task mainTask;
        /// <summary>
        /// Cancelled in OnClosing; its token ct is the loop condition of mainTask.
        /// </summary>
        private CancellationTokenSource tokenSource;
        private CancellationToken ct;

        /// <summary>
        /// Maps the battery reading to three states: 0 or below shows "-", 1 to 9 shows LOW in red,
        /// and 10 or more shows GOOD in green; for example a reading of 9 gives LOW.
        /// </summary>
        private void updateBatteryLabel(IGKServiceChannel channel)
        {
            int battery = channel.Battery;
            if (battery <= 0)
            {
                batteryLabel.Content = "-";
                batteryLabel.Foreground = Brushes.Black;
            }
            else if (battery >= 10)
            {
                batteryLabel.Content = "GOOD";
                batteryLabel.Foreground = Brushes.Green;
            }
            else
            {
                batteryLabel.Content = "LOW";
                batteryLabel.Foreground = Brushes.Red;
            }
        }

        /// <summary>
        /// Decision flags are tested in priority order, so a value with both a lock flag and
        /// Unlocked set shows LOCK. A value with none of the tested flags shows a gray "-".
        /// </summary>
        private void updateDecisionLabel(IGKServiceChannel channel)
        {
            DecisionType decision = channel.LastDecision;
            if (decision.HasFlag(DecisionType.Locked) || decision.HasFlag(DecisionType.HardLocked))
            {
                decisionStatusLabel.Foreground = Brushes.Red;
                decisionStatusLabel.Content = "LOCK";
            }
            else if (decision.HasFlag(DecisionType.Unlocked))
            {
                decisionStatusLabel.Foreground = Brushes.Green;
                decisionStatusLabel.Content = "UNLOCK";
            }
            else if (decision.HasFlag(DecisionType.NoChange))
            {
                decisionStatusLabel.Foreground = Brushes.YellowGreen;
                decisionStatusLabel.Content = "NO CHANGE";
            }
            else
            {
                decisionStatusLabel.Foreground = Brushes.Gray;
                decisionStatusLabel.Content = "-";

            }
        }

        /// <summary>
        /// Secure times are divided by 60 before display; the lock and unlock counts are shown as
        /// they are.
        /// </summary>
        private void updateStatsLabel(IGKServiceChannel channel)
        {
            DailyLockStats.Text = channel.StatsData.Today.Locks.ToString();
            DailyUnlockStats.Text = channel.StatsData.Today.Unlocks.ToString();
            TotalLockStats.Text = channel.StatsData.TotalLocks.ToString();
            TotalUnlockStats.Text = channel.StatsData.TotalUnlocks.ToString();
            DailySecureTime.Text = (channel.StatsData.Today.SecureTime / 60).ToString();
            TotalSecureTime.Text = (channel.StatsData.TotalSecureTime / 60).ToString();
        }

        /// <summary>
        /// The ch argument is stored first so the handlers have a channel, but the try block below
        /// replaces it with a fresh pipe channel from GetServiceChannel.
        /// </summary>
        public Dashboard(Application app, Settings settings, IGKServiceChannel ch)
        {
            InitializeComponent();

            channel = ch;

            // Starts the gauge readout at the gauge's minimum until the first poll reports a
            // signal.
            Dispatcher.Invoke(new Action(() =>
            {
                GaugeValueLabel.Content = signalGauge.MinValue;
            }));

            untetheredButton.Click += (object a, RoutedEventArgs e) =>
            {
                Process.Start("https://portal.example");
            };

            // The app is shut down through its own dispatcher and this window is then closed,
            // which runs OnClosing and cancels the poll task.
            quitButton.Click += (object a, RoutedEventArgs e) =>
            {
                ConfirmDialog confirmation = new ConfirmDialog("Disable and Quit", "This will disable GateKeeper. Your computer will lock in the process. Are you sure?", DialogType.Warning, DialogButtons.YesNo);
                if (confirmation.ShowDialog().Value)
                {
                    app.Dispatcher.Invoke(new Action(() =>
                    {
                        app.Shutdown();
                    }));
                    this.Close();
                }
            };

            // The button stays disabled while the upload is awaited, so a second click cannot
            // start a parallel upload; it is re-enabled on both the success and the failure path.
            sendFeedbackButton.Click += async (object sender, RoutedEventArgs e) =>
            {
                sendFeedbackButton.IsEnabled = false;
                sendFeedbackButton.Content = "Sending...";

                if (await UploadFeedbackAsync(new Uri(FEEDBACK_LOCATION), feedbackEmailTextbox.Text, feedbackCommentxTextbox.Text, feedbackLogsCheckbox.IsChecked.Value))
                {
                    MessageDialog messageDialog = new MessageDialog("Success", "Your feedback has been submitted. Thank you.", DialogType.Info);
                    messageDialog.Show();

                    // Only the comment box is cleared on success; the email stays filled in for
                    // the next submission.
                    feedbackCommentxTextbox.Clear();
                }
                else
                {
                    MessageDialog messageDialog = new MessageDialog("Error", "Could not submit feedback at this time. Possible causes are: poor internet connectivity, large amount of data in logs, or our server being busy. Please try at a later time.", DialogType.Error);
                    messageDialog.Show();
                }

                sendFeedbackButton.IsEnabled = true;
                sendFeedbackButton.Content = "Send";
            };

            chatButton.Click += (object s, RoutedEventArgs e) =>
            {
                try
                {
                    Process.Start("https://portal.example/support.html#ChatLinkNotification");
                }
                catch(Exception) { }
            };

            // Puts the four-field assembly version into the mail body; any failure to launch the
            // mail handler is swallowed.
            emailButton.Click += (object s, RoutedEventArgs e) =>
            {
                string Version = GetAssemblyVersion(Assembly.GetExecutingAssembly(), 4);

                try
                {
                    Process.Start("mailto:support@vendor.example?subject=Client_App_Support&body=" + Version);
                }
                catch(Exception) { }
            };

            // Shows a three-field version, for example "1.2.3" for version 1.2.3.4.
            versionLabel.Content = "Version " + Updater.GetAssemblyVersion(Assembly.GetExecutingAssembly(), 3);

            checkUpdatesButton.Click += (object s, RoutedEventArgs e) =>
            {
                // Filled by CheckForUpdates through the ref argument and passed to UpdateDialog
                // only when an update is found.
                string updateLocation = "";
                if (Updater.CheckForUpdates(Assembly.GetExecutingAssembly(), ref updateLocation))
                {
                    new UpdateDialog(settings.SoftwareChannel, updateLocation).ShowDialog();
                }
                else
                {
                    MessageDialog noUpdates = new MessageDialog("No Updates Available", "You are using the latest version of the software.", DialogType.Info);
                    noUpdates.ShowDialog();
                }
            };

            // When no update can be done, the checks run in a fixed order: an unregistered device
            // is reported before a device that is out of range, and only a registered, visible
            // device gets the up-to-date message.
            updateFirmwareButton.Click += (object s, RoutedEventArgs e) =>
            {
                if (channel.CanFirmwareUpdate())
                {
                    new UpdateFirmwareDialog(channel).ShowDialog();
                }
                else
                {
                    if (!channel.IsKeyRegistered)
                    {
                        MessageDialog noUpdates = new MessageDialog("No Updates Available", "A GateKeeper device has not been registered.", DialogType.Warning);
                        noUpdates.ShowDialog();
                    }
                    else if (!channel.IsKeyVisible)
                    {
                        MessageDialog noUpdates = new MessageDialog("No Updates Available", "GateKeeper is not currently connected to this computer", DialogType.Warning);
                        noUpdates.ShowDialog();
                    }
                    else
                    {
                        MessageDialog noUpdates = new MessageDialog("No Updates Available", "Your device has the most up-to-date firmware. It does not need to be updated.", DialogType.Info);
                        noUpdates.ShowDialog();
                    }
                }
            };


            // The initial value is set before the Checked and Unchecked handlers are attached, so
            // loading the setting does not save it straight back.
            updatesNotificationsCheckbox.IsChecked = settings.NotifyUpdates;
            updatesNotificationsCheckbox.Checked += (object a, RoutedEventArgs e) =>
            {
                settings.NotifyUpdates = true;
                settings.Save();
            };
            updatesNotificationsCheckbox.Unchecked += (object a, RoutedEventArgs e) =>
            {
                settings.NotifyUpdates = false;
                settings.Save();
            };

            try
            {
                // InitSettings runs here, before any of the handlers below exist, so filling the
                // controls from the service does not echo each value back to it. Later calls from
                // the poll loop run with the handlers attached.
                channel = GetServiceChannel();
                InitSettings();

                pairKeyButton.Click += PairKeyButton_Click;
                unpairConnectedKeyButton.Click += UnpairKeyButton_Click;
                unpairDisconnectedKeyButton.Click += UnpairKeyButton_Click;
                updateCredentialsConnectedKeyButton.Click += UpdateCredentialsButton_Click;
                updateCredentialsDisconnectedKeyButton.Click += UpdateCredentialsButton_Click;
                feedbackCommentxTextbox.TextChanged += feedbackCommentxTextbox_TextChanged;

                lockSlider.ValueChanged += LockSlider_ValueChanged;
                lockCheckbox.Checked += (object a, RoutedEventArgs e) =>
                {
                    channel.AutoLock = true;
                };
                lockCheckbox.Unchecked += (object a, RoutedEventArgs e) =>
                {
                    channel.AutoLock = false;
                };
                clickLockCheckbox.Checked += (object a, RoutedEventArgs e) =>
                {
                    channel.ClickLock = true;
                };
                clickLockCheckbox.Unchecked += (object a, RoutedEventArgs e) =>
                {
                    channel.ClickLock = false;
                };

                pinLoginRadioButton.Checked += (object a, RoutedEventArgs e) =>
                {
                    channel.Login = LoginOption.PIN;
                };

                windowsLoginRadioButton.Checked += (object a, RoutedEventArgs e) =>
                {
                    channel.Login = LoginOption.Windows;
                };

                // Leaving automatic login clears the stored PIN on the service.
                autoLoginRadioButton.Unchecked += (object a, RoutedEventArgs e) =>
                {
                    channel.PIN = null;
                };
                // With no PIN set, automatic login is enabled directly. Otherwise the user must
                // enter a PIN that GetCredential accepts; the prompt repeats after each invalid
                // PIN until a valid one is entered or the dialog is cancelled.
                autoLoginRadioButton.Checked += (object a, RoutedEventArgs e) =>
                {
                    if (!channel.HasPin)
                    {
                        channel.Login = LoginOption.Automatic;
                    }
                    else
                    {
                        PasswordDialog dialog;
                        while (true)
                        {
                            // Set on each pass so the poll loop stops rewriting the radio buttons
                            // while the dialog is up.
                            pinPromptOpen = true;
                            dialog = new PasswordDialog("Confirm PIN", "Confirm your PIN to enable automatic login.", DialogType.Info);
                            if (!dialog.ShowDialog().Value)
                            {
                                // On cancel, the selection falls back to PIN if that is the
                                // current login mode and to Windows in every other case. The
                                // handler returns without changing the service's login mode.
                                pinPromptOpen = false;
                                autoLoginRadioButton.IsChecked = false;
                                if (channel.Login == LoginOption.PIN)
                                {
                                    pinLoginRadioButton.IsChecked = true;
                                }
                                else
                                {
                                    windowsLoginRadioButton.IsChecked = true;
                                }
                                return;
                            }

                            // A non-null credential for the entered PIN is taken as proof that the
                            // PIN is correct.
                            if (channel.GetCredential(dialog.Password) != null)
                            {
                                break;
                            }

                            MessageDialog messageDialog = new MessageDialog("Invalid PIN", "The PIN entered is invalid.", DialogType.Error);
                            messageDialog.ShowDialog();
                        }
                        // The PIN is handed to the service before the mode changes, so the service
                        // already has it when automatic login starts.
                        channel.PIN = dialog.Password;
                        channel.Login = LoginOption.Automatic;
                        pinPromptOpen = false;
                    }
                };

                touchLoginRadioButton.Unchecked += (object a, RoutedEventArgs e) =>
                {
                    channel.PIN = null;
                };
                // Same confirm-PIN flow as automatic login, but it ends in Touch mode.
                touchLoginRadioButton.Checked += (object a, RoutedEventArgs e) =>
                {
                    if (!channel.HasPin)
                    {
                        channel.Login = LoginOption.Touch;
                    }
                    else
                    {
                        PasswordDialog dialog;
                        while (true)
                        {
                            pinPromptOpen = true;
                            dialog = new PasswordDialog("Confirm PIN", "Confirm your PIN to enable touch to login.", DialogType.Info);
                            if (!dialog.ShowDialog().Value)
                            {
                                pinPromptOpen = false;
                                touchLoginRadioButton.IsChecked = false;
                                if (channel.Login == LoginOption.PIN)
                                {
                                    pinLoginRadioButton.IsChecked = true;
                                }
                                else
                                {
                                    windowsLoginRadioButton.IsChecked = true;
                                }
                                return;
                            }

                            if (channel.GetCredential(dialog.Password) != null)
                            {
                                break;
                            }

                            MessageDialog messageDialog = new MessageDialog("Invalid PIN", "The PIN entered is invalid.", DialogType.Error);
                            messageDialog.ShowDialog();
                        }
                        channel.PIN = dialog.Password;
                        channel.Login = LoginOption.Touch;
                        pinPromptOpen = false;
                    }
                };

                rangeTestButton.Checked += (object a, RoutedEventArgs e) =>
                {
                    channel.RangeTestEnabled = true;
                };
                rangeTestButton.Unchecked += (object a, RoutedEventArgs e) =>
                {
                    channel.RangeTestEnabled = false;
                };

                logoutCheckbox.Checked += (object a, RoutedEventArgs e) =>
                {
                    channel.AutoLogout = true;
                };
                logoutCheckbox.Unchecked += (object a, RoutedEventArgs e) =>
                {
                    channel.AutoLogout = false;
                };

                clickLogoutCheckbox.Checked += (object a, RoutedEventArgs e) =>
                {
                    channel.ClickLogout = true;
                };
                clickLogoutCheckbox.Unchecked += (object a, RoutedEventArgs e) =>
                {
                    channel.ClickLogout = false;
                };

                lockSensitivityCheckBox.Checked += (object a, RoutedEventArgs e) =>
                {
                    channel.LockSensitivityHigh = true;
                };
                lockSensitivityCheckBox.Unchecked += (object a, RoutedEventArgs e) =>
                {
                    channel.LockSensitivityHigh = false;
                };

                // The token is captured once so the loop can test it without touching the source.
                tokenSource = new CancellationTokenSource();
                ct = tokenSource.Token;
                // Runs off the UI thread. Every control access inside it goes through
                // Dispatcher.Invoke, which blocks this task until the UI thread has finished the
                // update.
                mainTask = Task.Factory.StartNew(() =>
                {
                    Console.WriteLine("Dashboard main task start");
                    while (!ct.IsCancellationRequested)
                    {
                        try
                        {
                            // Reconnects whenever the service is unreachable, including when
                            // channel is null, and refreshes the whole settings view through
                            // InitSettings.
                            if (!IsServiceConnected)
                            {
                                channel = GetServiceChannel();
                                this.Dispatcher.Invoke((new Action(() =>
                                {
                                    InitSettings();
                                })));
                            }

                            if (IsServiceConnected)
                            {
                                this.Dispatcher.Invoke((new Action(() =>
                                {
                                    // The three panels are mutually exclusive; the checks go from
                                    // the most basic missing piece (no registered key) to the key
                                    // being out of range, so only the first failing condition is
                                    // shown.
                                    if (!channel.IsKeyRegistered)
                                    {
                                        // no key registered
                                        keyNotPairedGrid.Visibility = Visibility.Visible;
                                        keyNotConnectedGrid.Visibility = Visibility.Hidden;
                                        keyConnectedGrid.Visibility = Visibility.Hidden;
                                    }
                                    else if (!channel.IsDongleConnected)
                                    {
                                        // no dongle connected
                                        keyNotPairedGrid.Visibility = Visibility.Hidden;
                                        keyNotConnectedGrid.Visibility = Visibility.Visible;
                                        keyConnectedGrid.Visibility = Visibility.Hidden;
                                        notConnectedStatusLabel.Text = "USB dongle not found. Please reinsert the USB dongle to resume normal operations.";
                                    }
                                    else if (!channel.IsKeyVisible)
                                    {
                                        // key registered, dongle connected, key not in range
                                        keyNotPairedGrid.Visibility = Visibility.Hidden;
                                        keyNotConnectedGrid.Visibility = Visibility.Visible;
                                        keyConnectedGrid.Visibility = Visibility.Hidden;
                                        notConnectedStatusLabel.Text = "Device not found. If your device is nearby, this could indicate a dead battery.";
                                    }
                                    else
                                    {
                                        // key registered, dongle connected, key is connected
                                        keyNotPairedGrid.Visibility = Visibility.Hidden;
                                        keyNotConnectedGrid.Visibility = Visibility.Hidden;
                                        keyConnectedGrid.Visibility = Visibility.Visible;
                                        // The signal reading is negated so that a stronger signal
                                        // (closer to zero) gives a smaller gauge value, and it is
                                        // clamped to the gauge's range. For example a reading of
                                        // -70 becomes 70; if the gauge maximum were 100, a reading
                                        // of -130 would show as 100.
                                        double rssi = -channel.RSSIOfPairedKey;
                                        if (rssi < signalGauge.MinValue)
                                        {
                                            rssi = signalGauge.MinValue;
                                        }
                                        if (rssi > signalGauge.MaxValue)
                                        {
                                            rssi = signalGauge.MaxValue;
                                        }
                                        GaugeValueLabel.Content = rssi;
                                        // These toggles are re-synced from the service on every
                                        // poll while no PIN prompt is open. Assigning a changed
                                        // value raises the Checked and Unchecked handlers above,
                                        // and those handlers write back to the service.
                                        if (!pinPromptOpen)
                                        {
                                            autoLoginRadioButton.IsChecked = channel.Login == LoginOption.Automatic;
                                            touchLoginRadioButton.IsChecked = channel.Login == LoginOption.Touch;
                                            windowsLoginRadioButton.IsChecked = channel.Login == LoginOption.Windows;
                                            pinLoginRadioButton.IsChecked = channel.Login == LoginOption.PIN;
                                        }
                                        updateDecisionLabel(channel);
                                        updateBatteryLabel(channel);
                                        updateStatsLabel(channel);

                                        // LockDistance is a fraction mapped into the slider's
                                        // range: with a slider from 0 to 10, a distance of 0.4
                                        // gives 0.4 × 10 + 0 = 4.
                                        double currentLockValue = channel.LockDistance;
                                        double lockSliderValue = (channel.LockDistance * (lockSlider.Maximum - lockSlider.Minimum)) + lockSlider.Minimum;
                                        if (lockSlider.Value != lockSliderValue)
                                        {
                                            // The handler is detached while the value is set, so
                                            // updating the slider from the service does not send
                                            // the same distance back through
                                            // LockSlider_ValueChanged.
                                            lockSlider.ValueChanged -= LockSlider_ValueChanged;
                                            lockSlider.Value = lockSliderValue;
                                            lockSlider.ValueChanged += LockSlider_ValueChanged;
                                        }
                                    }
                                })));
                            }
                            // The pause sets the polling rate at roughly ten times a second; an
                            // exception raised earlier in the iteration skips it, so the next
                            // iteration starts at once.
                            Thread.Sleep(100);
                        }
                        catch (Exception ex)
                        {
                            // Errors are logged and the loop keeps running until cancellation.
                            log.Error("Error in UserWindow", ex);
                        }
                    }
                }, ct);
            }
            catch (Exception ex)
            {
                log.Error("Error in UserWindow", ex);
            }

            Shown = true;
        }

        /// <summary>
        /// Converts the slider position back to a fraction by dividing by the slider's span, and
        /// writes it only when it differs from the service's current value.
        /// </summary>
        private void LockSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double distance = lockSlider.Value / (lockSlider.Maximum - lockSlider.Minimum);
            if (channel.LockDistance != distance)
            {
                channel.LockDistance = distance;
            }
        }

        /// <summary>
        /// Returns false without touching the network if logs were requested but the log file is
        /// missing. Otherwise it sends the user's details as query-string parameters and the
        /// deflate-compressed log, or an empty compressed body when no log is attached, as the POST
        /// body. It returns true only once the upload finishes without an exception.
        /// </summary>
        private async Task<bool> UploadFeedbackAsync(Uri destination, string email, string comments, bool includeLog)
        {
            if (includeLog && !File.Exists(LOG_FILENAME))
            {
                log.Error("Log file not found: " + LOG_FILENAME);
                return false;
            }

            Uri destinationUri = destination;
            WebClient webClient = new WebClient();
            NameValueCollection parameters = new NameValueCollection();

            parameters["email"] = email;
            parameters["comments"] = comments;
            parameters["machinename"] = Environment.MachineName;
            parameters["osversion"] = Environment.OSVersion.Version.ToString();
            parameters["programversion"] = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // The headers declare a deflate-encoded plain-text body to match the compressed log
            // bytes built below.
            webClient.Headers.Add("Accept", "text/plain");
            webClient.Headers.Add("Content-Type", "text/plain");
            webClient.Headers.Add("Content-Encoding", "deflate");
            webClient.QueryString.Add(parameters);

            using (MemoryStream compressStream = new MemoryStream())
            using (DeflateStream compressor = new DeflateStream(compressStream, CompressionMode.Compress, true))
            {
                if (includeLog && File.Exists(LOG_FILENAME))
                {
                    try
                    {
                        // FileShare.ReadWrite lets the file be read while the logger still has it
                        // open for writing.
                        using (FileStream logStream = new FileStream(LOG_FILENAME, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            logStream.CopyTo(compressor);
                        }
                    }
                    catch (IOException ex)
                    {
                        log.Error("Could not read log file: " + LOG_FILENAME, ex);
                        return false;
                    }
                }

                // Closing the compressor writes the final deflate block into compressStream; the
                // array taken below would be incomplete without it.
                compressor.Close();

                try
                {
                    await webClient.UploadDataTaskAsync(destinationUri, "POST", compressStream.ToArray());
                    log.Info("Feedback submitted");
                }
                catch (Exception ex)
                {
                    log.Error(this.GetType().ToString() + " error", ex);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Switches between the connected and not-connected panels, and when connected copies every
        /// setting from the service into the controls. When called before the handlers are
        /// attached, nothing is written back; when called from the poll loop, the changed values
        /// raise the handlers.
        /// </summary>
        private void InitSettings()
        {
            if (!IsServiceConnected)
            {
                serviceConnectedGrid.Visibility = System.Windows.Visibility.Hidden;
                serviceNotConnectedGrid.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                serviceConnectedGrid.Visibility = System.Windows.Visibility.Visible;
                serviceNotConnectedGrid.Visibility = System.Windows.Visibility.Hidden;

                lockCheckbox.IsChecked = channel.AutoLock;
                clickLockCheckbox.IsChecked = channel.ClickLock;
                logoutCheckbox.IsChecked = channel.AutoLogout;
                clickLogoutCheckbox.IsChecked = channel.ClickLogout;
                lockSensitivityCheckBox.IsChecked = channel.LockSensitivityHigh;

                // Same fraction-to-slider mapping as the poll loop, for example a distance of 0.25
                // on a 0 to 8 slider gives 2.
                double value = (channel.LockDistance * (lockSlider.Maximum - lockSlider.Minimum)) + lockSlider.Minimum;
                lockSlider.Value = value;


                // A login value matching none of the four cases leaves the radio buttons as they
                // are.
                switch (channel.Login)
                {
                    case LoginOption.Windows:
                        windowsLoginRadioButton.IsChecked = true;
                        break;
                    case LoginOption.Automatic:
                        autoLoginRadioButton.IsChecked = true;
                        break;
                    case LoginOption.PIN:
                        pinLoginRadioButton.IsChecked = true;
                        break;
                    case LoginOption.Touch:
                        touchLoginRadioButton.IsChecked = true;
                        break;
                }

                // PIN login needs both a stored credential and a PIN; automatic and touch login
                // need only the credential.
                pinLoginRadioButton.IsEnabled = channel.EncryptedCredential != null && channel.HasPin;
                autoLoginRadioButton.IsEnabled = channel.EncryptedCredential != null;
                touchLoginRadioButton.IsEnabled = channel.EncryptedCredential != null;
            }
        }

        /// <summary>
        /// The outer loop ends only when credentials are entered or skipping is confirmed; the
        /// inner loop ends only when a PIN is entered or skipping the PIN is confirmed. Closing a
        /// skip confirmation without agreeing sends the user back to the same prompt.
        /// </summary>
        private void UpdateCredentialsButton_Click(object sender, RoutedEventArgs args)
        {
            log.Info("Starting credentials process");
            try
            {
                bool receivedCreds = false;
                bool receivedPIN = false;
                while (true)
                {
                    log.Info("UpdateCredentialsButton_Click() - prompting for credentials");
                    CredentialsDialog dialog = new CredentialsDialog();
                    // Pre-fills the dialog with the credential the service already holds, if any.
                    NetworkCredential credential = channel.GetCredential();
                    if (credential != null)
                    {
                        dialog.Credential = credential;
                    }
                    dialog.ShowDialog();

                    if (dialog.Credential != null)
                    {
                        credential = dialog.Credential;
                        receivedCreds = true;
                        // The credential is saved without a PIN first, so it is kept even if the
                        // user later skips the PIN step.
                        channel.PutCredential(credential.UserName, credential.Domain, credential.Password);
                        do
                        {
                            log.Info("UpdateCredentialsButton_Click() - prompting for pin");
                            PinDialog dialog2 = new PinDialog();
                            bool? result2 = dialog2.ShowDialog();

                            if (result2.HasValue && result2.Value)
                            {
                                receivedPIN = true;
                                // Saves the credential again, now with the PIN; in automatic or
                                // touch mode the PIN is also handed to the service for unattended
                                // login.
                                channel.PutCredential(credential.UserName, credential.Domain, credential.Password, dialog2.Password);
                                if (channel.Login == LoginOption.Automatic || channel.Login == LoginOption.Touch)
                                {
                                    channel.PIN = dialog2.Password;
                                }
                                break;
                            }
                            else
                            {
                                result2 = new ConfirmDialog("Skip PIN", "By skipping, you will not be able to use the 2-factor authentication login method. You can set a PIN at any time in the dashboard.", DialogType.Warning).ShowDialog();
                                if (result2.HasValue && result2.Value)
                                {
                                    log.Info("UpdateCredentialsButton_Click() - User skipped entering PIN");
                                    // Skipping the PIN clears any PIN held by the service.
                                    channel.PIN = null;
                                    break;
                                }
                            }
                        }
                        while (true);
                        break;
                    }
                    else
                    {
                        bool? result = new ConfirmDialog("Skip Credentials", "By skipping, you will not be able to use GateKeeper to login. You can set your credentials at any time in the dashboard.", DialogType.Warning).ShowDialog();
                        if (result.HasValue && result.Value)
                        {
                            log.Info("UpdateCredentialsButton_Click() - User skipped entering credentials");
                            // Skipping credentials removes the stored credential entirely.
                            channel.EncryptedCredential = null;
                            break;
                        }
                    }
                }

                // Falls back to Windows login when no credential was entered, or when PIN login is
                // selected but no PIN was given, since neither mode could work.
                if (!receivedCreds || (!receivedPIN && channel.Login == LoginOption.PIN))
                {
                    windowsLoginRadioButton.IsChecked = true;
                    channel.Login = LoginOption.Windows;
                }

                log.Info("Credentials updated");

                // Recomputes which login options are available, using the same rules as
                // InitSettings.
                pinLoginRadioButton.IsEnabled = channel.EncryptedCredential != null && channel.HasPin;
                autoLoginRadioButton.IsEnabled = channel.EncryptedCredential != null;
                touchLoginRadioButton.IsEnabled = channel.EncryptedCredential != null;

                MessageDialog messageDialog = new MessageDialog("Success", "Your credentials have been successfully updated.", DialogType.Info);
                messageDialog.ShowDialog();
            }
            catch (Exception x)
            {
                log.Error("Error in menu_Credentials", x);
            }
        }

        /// <summary>
        /// Runs only after a Yes confirmation. After unpairing it forces Windows login and disables
        /// the three login options that depend on a key.
        /// </summary>
        private void UnpairKeyButton_Click(object sender, RoutedEventArgs e)
        {
            log.Info("Starting unpair process");
            if (new ConfirmDialog("Unregister Key", "By unpairing, GateKeeper will no longer lock and unlock your PC. Are you sure you want to unpair your key?", DialogType.Warning, DialogButtons.YesNo).ShowDialog().Value)
            {
                channel.Unpair();
                log.Info("Key unpaired");
                windowsLoginRadioButton.IsChecked = true;
                autoLoginRadioButton.IsEnabled = false;
                touchLoginRadioButton.IsEnabled = false;
                pinLoginRadioButton.IsEnabled = false;

                MessageDialog messageDialog = new MessageDialog("Success", "The key has been succesfully unpaired. You can pair a key at any time in the dashboard.", DialogType.Info);
                messageDialog.ShowDialog();
            }
        }

        /// <summary>
        /// The pairing mode is set to Keyfob, so the key-fob registration dialog is shown; on
        /// success the user goes straight into the credentials flow so the new key has something to
        /// log in with.
        /// </summary>
        private void PairKeyButton_Click(object sender, RoutedEventArgs e)
        {
            log.Info("PairKeyButton_Click() - starting pair process");

            var registerTypeDialog = new RegisterTypeDialog();

            log.Info("PairKeyButton_Click() - RegisterTypeDialog selecting Keyfob due to support level");
            registerTypeDialog.PairMode = PairMode.Keyfob;


            if (registerTypeDialog.PairMode == PairMode.Keyfob)
            {
                GKRegisterDialog dialog = new GKRegisterDialog();
                dialog.ShowDialog();
                if (dialog.Success)
                {
                    log.Info("PairKeyButton_Click() - pair complete");
                    UpdateCredentialsButton_Click(this, e);
                }
            }
            else if (registerTypeDialog.PairMode == PairMode.Phone)
            {
                PhoneRegisterDialog dialog = new PhoneRegisterDialog();
                dialog.ShowDialog();
                if (dialog.Success)
                {
                    log.Info("PairKeyButton_Click() - pair complete");
                    UpdateCredentialsButton_Click(this, e);
                }
            }
        }

        /// <summary>
        /// Opens the clicked link with the shell and marks the event handled so the window itself
        /// does not try to navigate.
        /// </summary>
        private void OnEmailClick(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        /// <summary>
        /// Can be called from any thread: the pairing flow is moved onto the UI thread. The null
        /// event args reach UpdateCredentialsButton_Click, which does not read them.
        /// </summary>
        public void StartPairing()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                PairKeyButton_Click(this, null);
            }));
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling stops the poll loop at its next check; tokenSource is null if the
            // constructor failed before creating it.
            tokenSource?.Cancel();
            Shown = false;
            base.OnClosing(e);
        }

        /// <summary>
        /// Any exception, including one from a null channel or a broken pipe, is reported as not
        /// connected, so callers never need their own try block.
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

        /// <summary>
        /// Builds a named-pipe proxy with transport security off. Creating the proxy does not
        /// contact the service, so an absent service shows up on the first call, which
        /// IsServiceConnected catches. Returns null if building the proxy throws.
        /// </summary>
        private static IGKServiceChannel GetServiceChannel()
        {
            try
            {
                NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                EndpointAddress address = new EndpointAddress("net.pipe://localhost/GKServiceChannel");
                ChannelFactory<IGKServiceChannel> factory = new ChannelFactory<IGKServiceChannel>(binding, address);
                return factory.CreateChannel();
            }
            catch (Exception ex)
            {
                log.Error("Dashboard.GetServiceChannel()", ex);
                return null;
            }

        }

        private static string GetAssemblyVersion(System.Reflection.Assembly assembly, int fieldCount)
        {
            return assembly.GetName().Version.ToString(fieldCount);
        }

        /// <summary>
        /// Shows how many characters remain, for example a limit of 500 with 120 typed shows 380.
        /// </summary>
        private void feedbackCommentxTextbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            charactersLeftLabel.Content = feedbackCommentxTextbox.MaxLength - feedbackCommentxTextbox.Text.Length;
        }
    }
}
