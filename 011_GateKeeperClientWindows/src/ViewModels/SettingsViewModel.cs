/*
 * Backs a settings view: each command takes a chosen value, sends it to the server through
 * APICalls.SetSetting under a fixed setting name, and reports the outcome as a Growl toast under
 * GrowlToken. Current Settings come from the DataProvider singleton at construction and later
 * through its settings event. Three timeouts are stored in seconds and split into hour and minute
 * properties for editing. Each is rebuilt and checked by TryParseTimeout before it is sent.
 * Service events keep the server status and sync times current, and Dispose must be called to
 * detach both DataProvider handlers.
 */
using GateKeeper.Client.Windows.Commands;
#pragma warning disable CA1416
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using System;
using System.Threading.Tasks;
using System.Windows;
using HandyControl.Controls;
using HandyControl.Tools;

namespace GateKeeper.Client.Windows.ViewModels
{
    internal class SettingsViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Token passed with every Growl message from this class, naming the Growl container the
        /// messages appear in.
        /// </summary>
        private string GrowlToken = "SettingsDrawerView";

        /// <summary>
        /// Shared DataProvider instance; this class subscribes to two of its events in the
        /// constructor and detaches them again in Dispose.
        /// </summary>
        private DataProvider dataProvider = DataProvider.Instance;
        private Settings _settings;
        private bool _changeServer;
        private string _serverStatus;
        private string _lastSynced;
        private string _nextSync;
        private bool _isLoading = true;
        /// <summary>
        /// Each _suppressUpdateFor flag is true only while the matching hour and minute properties
        /// are being refilled from Settings. If the matching update command runs while its flag is
        /// set, it returns at once, so values just read from Settings are not sent back.
        /// </summary>
        private bool _suppressUpdateForInactivityLock;
        /// <summary>
        /// Hours and minutes of each timeout are held separately for editing, while the stored
        /// Settings value is in seconds.
        /// </summary>
        private int _inactivityLockTimeoutHours;
        private int _inactivityLockTimeoutMinutes;
        private bool _suppressUpdateForQuickReturnTimeout;
        private int _quickReturnTimeoutHours;
        private int _quickReturnTimeoutMinutes;
        private bool _suppressUpdateForPINRequiredTimeout;
        private int _pinRequiredTimeoutHours;
        private int _pinRequiredTimeoutMinutes;

        /// <summary>
        /// Assignments are dropped while ChangeServer is true, including those made by the settings
        /// event, so the cached Settings keeps its previous value.
        /// </summary>
        public Settings Settings { get => _settings; set 
            {
                if (ChangeServer == false)
                {
                    _settings = value;
                    OnPropertyChanged(nameof(Settings));
                }
            }
        }
        
        public bool IsLoading { get => _isLoading; set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); } }
        public bool ChangeServer { get => _changeServer; set { _changeServer = value; OnPropertyChanged(nameof(ChangeServer)); } }
        public string ServerStatus { get => _serverStatus; set { _serverStatus = value; OnPropertyChanged(nameof(ServerStatus)); } }
        public string LastSynced { get => _lastSynced; set { _lastSynced = value; OnPropertyChanged(nameof(LastSynced)); } }
        public string NextSync { get => _nextSync; set { _nextSync = value; OnPropertyChanged(nameof(NextSync)); } }
        /// <summary>
        /// The timeout setters raise PropertyChanged only on a real change and never send anything
        /// themselves; sending is left to the matching update command.
        /// </summary>
        public int InactivityLockTimeoutHours
        {
            get => _inactivityLockTimeoutHours;
            set
            {
                if (_inactivityLockTimeoutHours != value)
                {
                    _inactivityLockTimeoutHours = value;
                    OnPropertyChanged(nameof(InactivityLockTimeoutHours));
                }
            }
        }

        public int InactivityLockTimeoutMinutes
        {
            get => _inactivityLockTimeoutMinutes;
            set
            {
                if (_inactivityLockTimeoutMinutes != value)
                {
                    _inactivityLockTimeoutMinutes = value;
                    OnPropertyChanged(nameof(InactivityLockTimeoutMinutes));
                }
            }
        }

        public int QuickReturnTimeoutHours
        {
            get => _quickReturnTimeoutHours;
            set
            {
                if (_quickReturnTimeoutHours != value)
                {
                    _quickReturnTimeoutHours = value;
                    OnPropertyChanged(nameof(QuickReturnTimeoutHours));
                }
            }
        }

        public int QuickReturnTimeoutMinutes
        {
            get => _quickReturnTimeoutMinutes;
            set
            {
                if (_quickReturnTimeoutMinutes != value)
                {
                    _quickReturnTimeoutMinutes = value;
                    OnPropertyChanged(nameof(QuickReturnTimeoutMinutes));
                }
            }
        }

        public int PINRequiredTimeoutHours
        {
            get => _pinRequiredTimeoutHours;
            set
            {
                if (_pinRequiredTimeoutHours != value)
                {
                    _pinRequiredTimeoutHours = value;
                    OnPropertyChanged(nameof(PINRequiredTimeoutHours));
                }
            }
        }

        public int PINRequiredTimeoutMinutes
        {
            get => _pinRequiredTimeoutMinutes;
            set
            {
                if (_pinRequiredTimeoutMinutes != value)
                {
                    _pinRequiredTimeoutMinutes = value;
                    OnPropertyChanged(nameof(PINRequiredTimeoutMinutes));
                }
            }
        }

        /// <summary>
        /// Hour and minute fields are filled before the settings event is attached. IsLoading is
        /// first set here, and it stays true until settings are cached or received.
        /// </summary>
        public SettingsViewModel()
        {
            // Settings may be null here if the provider has nothing cached yet. Each refresh
            // helper then returns without touching the hour and minute fields, which stay 0.
            Settings = dataProvider.Settings;
            UpdateInactivityLockTimeoutFromSettings();
            UpdateQuickReturnTimeoutFromSettings();
            UpdatePinRequiredTimeoutFromSettings();
            dataProvider.OnSettingsDataReceived += Bgworker_SettingsDataReceived;
            IsLoading = Settings == null;

            // ServerStatus, LastSynced and NextSync stay null until the first service event that
            // carries data.
            dataProvider.OnServiceDataReceived += DataProvider_OnServiceDataReceived;
        }

        /// <summary>
        /// Copies status and sync times out of a service result; results with null Data are
        /// ignored, so the last shown values remain. Each property is set only when its text
        /// differs, which avoids redundant change notifications.
        /// </summary>
        private void DataProvider_OnServiceDataReceived(object sender, ServiceDataReceivedEventArgs e)
        {
            if (e.ServiceResult.Data != null)
            {
                if (ServerStatus != e.ServiceResult.Data.ServerStatus.GetDisplayName())
                {
                    ServerStatus = e.ServiceResult.Data.ServerStatus.GetDisplayName();
                }

                if (LastSynced != e.ServiceResult.Data.ServerSync.ToString())
                {
                    LastSynced = e.ServiceResult.Data.ServerSync.ToString();
                }

                if (NextSync != e.ServiceResult.Data.NextServerSync.ToString())
                {
                    NextSync = e.ServiceResult.Data.NextServerSync.ToString();
                }
            }
        }

        /// <summary>
        /// Replaces Settings and refreshes the three timeout pairs only when IsSameAs reports a
        /// difference. IsLoading is recomputed on every event, so it turns false once any non-null
        /// Settings is held. While ChangeServer is true the setter keeps the old Settings, and the
        /// refresh re-reads those old values.
        /// </summary>
        void Bgworker_SettingsDataReceived(object sender, SettingsDataReceivedEventArgs e)
        {
            if (e.SettingsResult.Data.IsSameAs(Settings) == false)
            {
                Settings = e.SettingsResult.Data;
                UpdateInactivityLockTimeoutFromSettings();
                UpdateQuickReturnTimeoutFromSettings();
                UpdatePinRequiredTimeoutFromSettings();
            }
            IsLoading = Settings == null;
        }

        /// <summary>
        /// On success shows "Updated " followed by the setting label; on failure shows a generic
        /// warning and does not use the label.
        /// </summary>
        private void ShowGrowlMessage(bool result, string setting = "")
        {
            if (result)
            {
                Growl.Success(new GrowlInfoModel("Updated " + setting, GrowlToken));
            }
            else
            {
                Growl.Warning(new GrowlInfoModel("Update failed", GrowlToken));
            }
        }

        /// <summary>
        /// Each command getter builds a new AsyncRelayCommand on every read, wrapping the private
        /// handler that follows it.
        /// </summary>
        public IAsyncRelayCommand UpdateProximityLockMethodCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateProximityLockMethodAsync);
            }
        }

        /// <summary>
        /// Pattern shared by the plain handlers: a null parameter is ignored, otherwise its
        /// ToString text is sent unchanged as the named setting and the result is shown. The cached
        /// Settings is not changed here; it changes only when a later settings event delivers new
        /// data.
        /// </summary>
        private async Task UpdateProximityLockMethodAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();
            var result = await APICalls.SetSetting("ProximityLockMethod", value);
#pragma warning disable CA1416
            ShowGrowlMessage(result.Succeeded, "Proximity Lock");
        }

        // Button Lock
        public IAsyncRelayCommand UpdateButtonLockMethodCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateButtonLockMethodAsync);
            }
        }

        /// <summary>
        /// Same flow as the proximity handler, for the ButtonLockMethod setting.
        /// </summary>
        private async Task UpdateButtonLockMethodAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();
            var result = await APICalls.SetSetting("ButtonLockMethod", value);
#pragma warning disable CA1416
            ShowGrowlMessage(result.Succeeded, "Button Lock");
        }

        public IAsyncRelayCommand UpdateInactivityLockTimeoutCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateInactivityLockTimeoutAsync);
            }
        }

        /// <summary>
        /// Ignores its parameter and rebuilds the timeout from the bound hour and minute
        /// properties, using the default minimum of 60 seconds. A valid value is sent only when it
        /// differs from the cached Settings value. The cache is written before the request, so
        /// repeating the same entry sends nothing. Parse and range errors are shown as a warning
        /// toast instead.
        /// </summary>
        private async Task UpdateInactivityLockTimeoutAsync(object obj)
        {
            if (_suppressUpdateForInactivityLock)
            {
                return;
            }

            var formatted = $"{InactivityLockTimeoutHours}:{InactivityLockTimeoutMinutes}";
            // For example, hours 1 and minutes 30 format as "1:30" and give 5400 seconds. Hours 0
            // and minutes 0 give 0, which is below the 60-second minimum and shows "Time must be
            // at least 1 minute(s)".
            if (TryParseTimeout(formatted, out var totalSeconds, out var error))
            {
                if (Settings.InactivityLockTimeout != totalSeconds)
                {
                    Settings.InactivityLockTimeout = totalSeconds;
                    var result = await APICalls.SetSetting("InactivityLockTimeout", totalSeconds.ToString());
                    ShowGrowlMessage(result.Succeeded, "Inactivity Lock Time");
                }
            }
            else
            {
                Growl.Warning(new GrowlInfoModel(error, GrowlToken));
            }
        }

        public IAsyncRelayCommand UpdateInactivityLockMethodCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateInactivityLockMethodAsync);
            }
        }

        /// <summary>
        /// Same plain flow for InactivityLockMethod; it is separate from the inactivity timeout,
        /// which has its own command.
        /// </summary>
        private async Task UpdateInactivityLockMethodAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();
            var result = await APICalls.SetSetting("InactivityLockMethod", value);
#pragma warning disable CA1416
            ShowGrowlMessage(result.Succeeded, "Inactivity Lock");
        }

        // Device Visibility Timeout
        public IAsyncRelayCommand UpdateDeviceVisibilityTimeoutCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateDeviceVisibilityTimeoutAsync);
            }
        }

        /// <summary>
        /// The toast label differs from the setting name: DeviceVisibilityTimeout is reported as
        /// Out of Range Timeout.
        /// </summary>
        private async Task UpdateDeviceVisibilityTimeoutAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();
            var result = await APICalls.SetSetting("DeviceVisibilityTimeout", value);
#pragma warning disable CA1416
            ShowGrowlMessage(result.Succeeded, "Out of Range Timeout");
        }

        public IAsyncRelayCommand UpdateLockDelayCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateLockDelayAsync);
            }
        }

        /// <summary>
        /// LockDelay is sent as raw parameter text, without the hour and minute parsing used for
        /// the three timeouts.
        /// </summary>
        private async Task UpdateLockDelayAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();
            var result = await APICalls.SetSetting("LockDelay", value);
#pragma warning disable CA1416
            ShowGrowlMessage(result.Succeeded, "Proximity Lock Delay");
        }

        public IAsyncRelayCommand UpdateAllowUserSwitchingCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateAllowUserSwitchingAsync);
            }
        }

        /// <summary>
        /// AllowUserSwitching is reported as Switch user without locking.
        /// </summary>
        private async Task UpdateAllowUserSwitchingAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();
            var result = await APICalls.SetSetting("AllowUserSwitching", value);
#pragma warning disable CA1416
            ShowGrowlMessage(result.Succeeded, "Switch user without locking");
        }

        public IAsyncRelayCommand UpdatePreventTimeoutCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdatePreventTimeoutAsync);
            }
        }

        /// <summary>
        /// PreventTimeout is reported as Prevent OS Timeout.
        /// </summary>
        private async Task UpdatePreventTimeoutAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();
            var result = await APICalls.SetSetting("PreventTimeout", value);
#pragma warning disable CA1416
            ShowGrowlMessage(result.Succeeded, "Prevent OS Timeout");
        }

        // Motion Sensitivity
        public IAsyncRelayCommand UpdateMotionLockSensitivityCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateMotionLockSensitivityAsync);
            }
        }

        private async Task UpdateMotionLockSensitivityAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();
            var result = await APICalls.SetSetting("MotionLockSensitivity", value);
#pragma warning disable CA1416
            ShowGrowlMessage(result.Succeeded, "Motion Sensitivity");
        }

        // Sensitivity
        public IAsyncRelayCommand UpdateSensitivityCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateSensitivityAsync);
            }
        }

        /// <summary>
        /// Sensitivity is reported as Signal Quality Bias, while MotionLockSensitivity above has
        /// its own label.
        /// </summary>
        private async Task UpdateSensitivityAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();
            var result = await APICalls.SetSetting("Sensitivity", value);
#pragma warning disable CA1416
            ShowGrowlMessage(result.Succeeded, "Signal Quality Bias");
        }

        // Remote Disconnect
        public IAsyncRelayCommand UpdateRemoteDisconnectCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateRemoteDisconnectAsync);
            }
        }

        private async Task UpdateRemoteDisconnectAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();
            var result = await APICalls.SetSetting("RemoteDisconnect", value);
#pragma warning disable CA1416
            ShowGrowlMessage(result.Succeeded, "Disconnect Remote Session");
        }

        // Unlock Method
        public IAsyncRelayCommand UpdateLoginMethodCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateLoginMethodCommandAsync);
            }
        }

        /// <summary>
        /// LoginMethod is reported as Unlock Method, and OffHoursLoginMethod below as Off-hours
        /// Unlock Method.
        /// </summary>
        private async Task UpdateLoginMethodCommandAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();
            var result = await APICalls.SetSetting("LoginMethod", value);
#pragma warning disable CA1416
            ShowGrowlMessage(result.Succeeded, "Unlock Method");
        }

        // Off-hours Unlock Method
        public IAsyncRelayCommand UpdateOffHoursLoginMethodCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateOffHoursLoginMethodCommandAsync);
            }
        }

        private async Task UpdateOffHoursLoginMethodCommandAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();
            var result = await APICalls.SetSetting("OffHoursLoginMethod", value);
#pragma warning disable CA1416
            ShowGrowlMessage(result.Succeeded, "Off-hours Unlock Method");
        }

        // Quick Return Timeout
        public IAsyncRelayCommand UpdateQuickReturnTimeoutCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateQuickReturnTimeoutCommandAsync);
            }
        }

        /// <summary>
        /// Same flow as the inactivity timeout, but with a minimum of 0: 0:00 parses to 0 seconds
        /// and is accepted. The upper limit is 24:00, which is 86400 seconds.
        /// </summary>
        private async Task UpdateQuickReturnTimeoutCommandAsync(object obj)
        {
            if (_suppressUpdateForQuickReturnTimeout)
            {
                return;
            }

            var formatted = $"{QuickReturnTimeoutHours}:{QuickReturnTimeoutMinutes}";
            if (TryParseTimeout(formatted, out var totalSeconds, out var error, 0, 86400))
            {
                if (Settings.QuickReturnTimeout != totalSeconds)
                {
                    Settings.QuickReturnTimeout = totalSeconds;
                    var result = await APICalls.SetSetting("QuickReturnTimeout", totalSeconds.ToString());
                    ShowGrowlMessage(result.Succeeded, "Remember Previous Login Time");
                }
            }
            else
            {
                Growl.Warning(new GrowlInfoModel(error, GrowlToken));
            }
        }

        // Require PIN Entry Period
        public IAsyncRelayCommand UpdatePINRequiredTimeoutCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdatePINRequiredTimeoutCommandAsync);
            }
        }

        private async Task UpdatePINRequiredTimeoutCommandAsync(object obj)
        {
            if (_suppressUpdateForPINRequiredTimeout)
            {
                return;
            }

            // For example, hours 2 with minutes 45 still sends 7200 seconds. Zero hours is
            // accepted because the minimum passed is 0.
            var formatted = $"{PINRequiredTimeoutHours}:00"; // Only hours are used for PIN timeout
            if (TryParseTimeout(formatted, out var totalSeconds, out var error, 0, 86400))
            {
                if (Settings.PINRequiredTimeout != totalSeconds)
                {
                    Settings.PINRequiredTimeout = totalSeconds;
                    var result = await APICalls.SetSetting("PINRequiredTimeout", totalSeconds.ToString());
                    ShowGrowlMessage(result.Succeeded, "Require PIN Entry Period");
                }
            }
            else
            {
                Growl.Warning(new GrowlInfoModel(error, GrowlToken));
            }
        }

        public IAsyncRelayCommand UpdateUnlockDelayCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateUnlockDelayCommandAsync);
            }
        }

        /// <summary>
        /// UnlockDelay, like LockDelay, is sent as raw parameter text.
        /// </summary>
        private async Task UpdateUnlockDelayCommandAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();
            var result = await APICalls.SetSetting("UnlockDelay", value);
#pragma warning disable CA1416
            ShowGrowlMessage(result.Succeeded, "Delay Automatic Unlock period");
        }

        public IAsyncRelayCommand UpdateRequirePasswordCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateRequirePasswordCommandAsync);
            }
        }

        private async Task UpdateRequirePasswordCommandAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();
            var result = await APICalls.SetSetting("RequirePassword", value);
#pragma warning disable CA1416
            ShowGrowlMessage(result.Succeeded, "Windows Password Requirement");
        }

        // Hide Default OS Login
        public IAsyncRelayCommand UpdateHideDefaultOSLoginCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateHideDefaultOSLoginCommandAsync);
            }
        }

        /// <summary>
        /// Values "1" and "2" need confirmation, and the prompt wording depends on which one was
        /// chosen. The method shows a Growl.Ask prompt and returns at once, before the user
        /// answers. Any other non-null value is sent straight away.
        /// </summary>
        private async Task UpdateHideDefaultOSLoginCommandAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();

            if (value == "1" || value == "2")
            {
                var confirmModel = value == "1"
                    ? new GrowlInfoModel("Are you sure? You won't be able to login or run applications using your username and password.", GrowlToken)
                    : new GrowlInfoModel("Are you sure? You won't be able to login using your username and password.", GrowlToken);
                // Runs when the prompt closes. The setting is sent only if the user confirmed,
                // without awaiting, and the result or any error is reported through the Await
                // callbacks. Returning true lets the prompt close whether or not it was confirmed.
                confirmModel.ActionBeforeClose = isConfirmed =>
                {
                    if (isConfirmed)
                    {
                        APICalls.SetSetting("HideDefaultOSLogin", value).Await(result =>
                            {
                                ShowGrowlMessage(result.Succeeded, "Windows Standard Login");

                            }, err =>
                            {
                                // A thrown error is shown as a failed update, so the user still
                                // gets feedback.
                                ShowGrowlMessage(false, "Windows Standard Login");

                            });
                    }
                    return true;
                };
                Growl.Ask(confirmModel);
            }
            else
            {
                var result = await APICalls.SetSetting("HideDefaultOSLogin", value);
#pragma warning disable CA1416
                ShowGrowlMessage(result.Succeeded, "Windows Standard Login");
            }
        }

        public IAsyncRelayCommand UpdateApplyWindowsLoginFilterToRemoteCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateApplyWindowsLoginFilterToRemoteCommandAsync);
            }
        }

        private async Task UpdateApplyWindowsLoginFilterToRemoteCommandAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();

            // Same confirmation flow as the standard-login handler, but one prompt text is used
            // for both "1" and "2".
            if (value == "1" || value == "2")
            {
                var model = new GrowlInfoModel("Are you sure? You will require to use your Email and OTP to login to this computer via RDP.", GrowlToken)
                {
                    ActionBeforeClose = isConfirmed =>
                    {
                        if (isConfirmed)
                        {
                            APICalls.SetSetting("ApplyWindowsLoginFilterToRemote", value).Await(result =>
                            {
                                ShowGrowlMessage(result.Succeeded, "RDP Login");

                            }, err =>
                            {
                                ShowGrowlMessage(false, "RDP Login");

                            });
                        }
                        return true;
                    }
                };
                Growl.Ask(model);
            }
            else
            {
                var result = await APICalls.SetSetting("ApplyWindowsLoginFilterToRemote", value);
                ShowGrowlMessage(result.Succeeded, "RDP Login");
            }
        }

        // App Launch Behaviour
        public IAsyncRelayCommand UpdateAppLaunchMethodCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateAppLaunchMethodCommandAsync);
            }
        }

        private async Task UpdateAppLaunchMethodCommandAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            // The parameter must be a boxed bool because a direct cast is used; true is sent as
            // "1" and false as "0".
            var login = (bool)obj;
            var result = await APICalls.SetSetting("AppLaunchMethod", login ? "1" : "0");
            ShowGrowlMessage(result.Succeeded);
        }

        // Notifications Enabled
        public IAsyncRelayCommand UpdateNotificationsEnabledCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateNotificationsEnabledCommandAsync);
            }
        }

        private async Task UpdateNotificationsEnabledCommandAsync(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var value = obj.ToString();
            var result = await APICalls.SetSetting("NotificationsEnabled", value);
#pragma warning disable CA1416
            ShowGrowlMessage(result.Succeeded, "Notifications");
        }

        // Change Server
        public IAsyncRelayCommand UpdateChangeServerCommand
        {
            get
            {
                return new AsyncRelayCommand(UpdateChangeServerCommandAsync);
            }
        }

        private async Task UpdateChangeServerCommandAsync(object obj)
        {
            // defaultValue supplies the anonymous shape that CastTo reads obj into, so
            // ChangeServer, ServerAddress and ServerPort can be used by name below.
            var defaultValue = new
            {
                ChangeServer = false,
                ServerAddress = "",
                ServerPort = ""
            };

            if (obj == null)
            {
                return;
            }

            var login = GateKeeper.Client.Windows.Extensions.CastExtension.CastTo(obj, defaultValue);

            // Address and port are sent one after the other, and only when ChangeServer in the
            // parameter is false. Their results are not checked and no toast is shown.
            if (login.ChangeServer == false)
            {
                await APICalls.SetSetting("ServerAddress", login.ServerAddress);
                await APICalls.SetSetting("ServerPort", login.ServerPort);
            }
        }

        /// <summary>
        /// Detaches both handlers from the DataProvider singleton. Without this, the singleton
        /// keeps a reference to this instance and keeps updating it.
        /// </summary>
        public void Dispose()
        {
            dataProvider.OnSettingsDataReceived -= Bgworker_SettingsDataReceived;
            dataProvider.OnServiceDataReceived -= DataProvider_OnServiceDataReceived;
        }

        /// <summary>
        /// Splits the cached seconds into whole hours and leftover minutes, dropping any extra
        /// seconds; for example, 5430 becomes 1 hour and 30 minutes. The suppress flag brackets the
        /// two assignments, so the update command stays silent while they change.
        /// </summary>
        private void UpdateInactivityLockTimeoutFromSettings()
        {
            if (Settings == null)
            {
                return;
            }

            var totalSeconds = (int)Settings.InactivityLockTimeout;
            _suppressUpdateForInactivityLock = true;
            InactivityLockTimeoutHours = totalSeconds / 3600;
            InactivityLockTimeoutMinutes = (totalSeconds % 3600) / 60;
            _suppressUpdateForInactivityLock = false;
        }
        /// <summary>
        /// Same split for QuickReturnTimeout; for example, 86400 seconds becomes 24 hours and 0
        /// minutes.
        /// </summary>
        private void UpdateQuickReturnTimeoutFromSettings()
        {
            if (Settings == null)
            {
                return;
            }

            var totalSeconds = (int)Settings.QuickReturnTimeout;
            _suppressUpdateForQuickReturnTimeout = true;
            QuickReturnTimeoutHours = totalSeconds / 3600;
            QuickReturnTimeoutMinutes = (totalSeconds % 3600) / 60;
            _suppressUpdateForQuickReturnTimeout = false;
        }

        /// <summary>
        /// Same split for PINRequiredTimeout. Minutes are filled here even though the update
        /// command sends only the hour part.
        /// </summary>
        private void UpdatePinRequiredTimeoutFromSettings()
        {
            if (Settings == null)
            {
                return;
            }

            var totalSeconds = (int)Settings.PINRequiredTimeout;
            _suppressUpdateForPINRequiredTimeout = true;
            PINRequiredTimeoutHours = totalSeconds / 3600;
            PINRequiredTimeoutMinutes = (totalSeconds % 3600) / 60;
            _suppressUpdateForPINRequiredTimeout = false;
        }
        /// <summary>
        /// Parses "H:M", or a bare number of minutes, into seconds and checks the result against
        /// minimum and maximum, both given in seconds. On failure totalSeconds is 0 and error holds
        /// the message to show. The defaults are 60 and 86400, so callers must pass 0 to allow a
        /// zero timeout.
        /// </summary>
        private bool TryParseTimeout(string input, out int totalSeconds, out string error, int minimum = 60, int maximum = 86400)
        {
            error = null;
            totalSeconds = 0;

            if (string.IsNullOrWhiteSpace(input))
            {
                error = "Cannot be empty";
                return false;
            }

            var parts = input.Split(':');
            int hours = 0, minutes = 0;
            bool valid = true;

            // A single part is read as minutes, so "45" gives 2700 seconds; three or more parts
            // are rejected.
            if (parts.Length == 2)
            {
                // Using &= keeps valid false if either part fails, and a failed TryParse leaves
                // its value at 0.
                valid &= int.TryParse(parts[0], out hours);
                valid &= int.TryParse(parts[1], out minutes);
            }
            else if (parts.Length == 1)
            {
                valid &= int.TryParse(parts[0], out minutes);
            }
            else
            {
                valid = false;
            }

            // Prevent hours == 24 with minutes > 0, and enforce valid ranges
            if (!valid || hours < 0 || hours > 24 || minutes < 0 || minutes > 59 || (hours == 24 && minutes != 0))
            {
                error = "Enter time as HH:MM (max 24:00)";
                return false;
            }

            // 24:00 passes the range check and gives exactly 86400, equal to the default maximum;
            // 12:59 gives 46740.
            totalSeconds = hours * 3600 + minutes * 60;

            // The message states the minimum in whole minutes: a minimum of 60 shows "at least 1
            // minute(s)", and a minimum of 0 can never fail here.
            if (totalSeconds < minimum)
            {
                error = $"Time must be at least {minimum / 60} minute(s)";
                return false;
            }

            // The message states the maximum in whole hours, so a maximum of 86400 is shown as 24.
            if (totalSeconds > maximum)
            {
                error = $"Time must be less than or equal to {maximum / 3600} hours(s)";
                return false;
            }

            return true;
        }
    }
}
