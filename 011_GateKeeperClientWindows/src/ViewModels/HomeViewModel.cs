/*
 * Presents the connected user's status and the lock and unlock configuration on the home screen,
 * and keeps both in step with the shared DataProvider. Settings and user updates arrive as events.
 * The settings handler recomputes range sensitivities and method labels. The user handler rebuilds
 * a UserView on the UI thread, then refreshes button visibility and whether the range controls are
 * disabled. The two range commands enforce a cross-rule between lock and unlock range before
 * writing a change through the API. Dispose detaches both provider handlers.
 */
using GateKeeper.Client.Windows.Commands;
using GateKeeper.Client.Windows.Helpers;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using HandyControl.Data;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace GateKeeper.Client.Windows.ViewModels
{
    public class HomeViewModel : ViewModelBase, IDisposable
    {

        /// <summary>
        /// Factors indexed by Settings.LockRange (0 to 3) and Settings.UnlockRange (0 to 2), then
        /// scaled to percentages. For example, LockRange 1 gives a LockLevel of 0.3 × 100 = 30, and
        /// UnlockRange 2 gives an UnlockLevel of 50. A range outside an array's bounds throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static readonly double[] LOCK_SENSITIVITY = { 0.5, 0.3, 0.15, 0 };
        public static readonly double[] UNLOCK_SENSITIVITY = { 0.8, 0.7, 0.5 };

        public UserView User
        {
            get => _user;
            set
            {
                _user = value;
                OnPropertyChanged(nameof(User));
            }
        }
        public Settings Settings
        {
            get => _settings;
            set
            {
                _settings = value;
                OnPropertyChanged(nameof(Settings));
            }
        }

        public string ProximityLockMethod
        {
            get => _proxmityLockMethod;
            set
            {
                _proxmityLockMethod = value;
                OnPropertyChanged(nameof(ProximityLockMethod));
            }
        }
        public string ButtonLockMethod
        {
            get => _buttonLockMethod;
            set
            {
                _buttonLockMethod = value;
                OnPropertyChanged(nameof(ButtonLockMethod));
            }
        }
        public string InactivityLockMethod
        {
            get => _inactivityLockMethod;
            set
            {
                _inactivityLockMethod = value;
                OnPropertyChanged(nameof(InactivityLockMethod));
            }
        }
        public string UnlockMethod
        {
            get => _unlockMethod;
            set
            {
                _unlockMethod = value;
                OnPropertyChanged(nameof(UnlockMethod));
            }
        }
        public double UnlockLevel
        {
            get => _unlockLevel;
            set
            {
                _unlockLevel = value;
                OnPropertyChanged(nameof(UnlockLevel));
            }
        }
        public double LockLevel
        {
            get => _lockLevel;
            set
            {
                _lockLevel = value;
                OnPropertyChanged(nameof(LockLevel));
            }
        }

        public Visibility SecureKeyBtnVisibility
        {
            get => _secureKeyBtnVisibility;
            set
            {
                _secureKeyBtnVisibility = value;
                OnPropertyChanged(nameof(SecureKeyBtnVisibility));
            }
        }
        
        public Visibility BackupLoginBtnVisibility
        {
            get => _backupLoginBtnVisibility;
            set
            {
                _backupLoginBtnVisibility = value;
                OnPropertyChanged(nameof(BackupLoginBtnVisibility));
            }
        }

        public bool DisableRangeSettings
        {
            get => _disableRangeSettings;
            set
            {
                _disableRangeSettings = value;
                OnPropertyChanged(nameof(DisableRangeSettings));
            }
        }

        public string LockRangeSelection
        {
            get => _lockRangeSelection;
            set
            {
                _lockRangeSelection = value;
                OnPropertyChanged(nameof(LockRangeSelection));
            }
        }

        public string UnlockRangeSelection
        {
            get => _unlockRangeSelection;
            set
            {
                _unlockRangeSelection = value;
                OnPropertyChanged(nameof(UnlockRangeSelection));
            }
        }

        DataProvider dataProvider = DataProvider.Instance;
        /// <summary>
        /// Token attached to every Growl notice raised from this view model.
        /// </summary>
        string GrowlToken = "HomeView";

        private UserView _user;
        private Settings _settings;
        string _proxmityLockMethod;
        string _buttonLockMethod;
        string _inactivityLockMethod;
        string _unlockMethod;
        double _unlockLevel;
        double _lockLevel;

        Visibility _secureKeyBtnVisibility;
        Visibility _backupLoginBtnVisibility;

        bool _disableRangeSettings;
        string _lockRangeSelection;
        string _unlockRangeSelection;

        /// <summary>
        /// Holds up to the last 10 clamped seconds-since-last-seen readings. AverageTime is the
        /// running sum of the queued values, not their mean.
        /// </summary>
        Queue<double> LastSeenSamples = new Queue<double>();
        double AverageTime;
        public HomeViewModel()
        {
            // Settings may still be null here if the provider hasn't received any. In that case
            // the range fields and method labels stay at their defaults until the first settings
            // event.
            Settings = DataProvider.Instance.Settings;
            if(Settings != null) 
            {
                UnlockRangeSelection = Settings.UnlockRange.ToString();
                LockRangeSelection = Settings.LockRange.ToString();
                LockLevel = LOCK_SENSITIVITY[Settings.LockRange] * 100;
                UnlockLevel = UNLOCK_SENSITIVITY[Settings.UnlockRange] * 100;
                UpdateUnlockSettings(Settings.LoginMethod);
                UpdateLockSettings(Settings.ProximityLockMethod, Settings.ButtonLockMethod, Settings.InactivityLockMethod);
            }
            // User is built after Settings is assigned, and the two visibility updates run last
            // because both read User and Settings.
            dataProvider.OnUserDataReceived += dataProvider_OnUserDataReceived;
            dataProvider.OnSettingsDataReceived += dataProvider_OnSettingsDataReceived;
            User = UpdateUserView(dataProvider.User);
            UpdateSecureKeyBtnVisibility();
            UpdateBackupLoginBtnVisibility();
        }

        /// <summary>
        /// A missing result or payload is ignored, so the current values stay in place.
        /// </summary>
        private void dataProvider_OnSettingsDataReceived(object sender, SettingsDataReceivedEventArgs e)
        {
            if (e.SettingsResult != null && e.SettingsResult.Data != null)
            {
                Settings = e.SettingsResult.Data;
                LockLevel = Settings != null ? LOCK_SENSITIVITY[Settings.LockRange] * 100 : LockLevel;
                UnlockLevel = Settings != null ? UNLOCK_SENSITIVITY[Settings.UnlockRange] * 100 : UnlockLevel;
                LockRangeSelection = Settings != null ? Settings.LockRange.ToString() : LockRangeSelection;
                UnlockRangeSelection = Settings != null ? Settings.UnlockRange.ToString() : UnlockRangeSelection;
                if(Settings != null)
                {
                    UpdateUnlockSettings(Settings.LoginMethod);
                    UpdateLockSettings(Settings.ProximityLockMethod, Settings.ButtonLockMethod, Settings.InactivityLockMethod);
                }
            }
        }

        private void dataProvider_OnUserDataReceived(object sender, UserDataReceivedEventArgs e)
        {
            // The payload is read on the thread that raised the event. All bound properties are
            // then set inside Dispatcher.InvokeAsync, which queues the work on the UI thread
            // without waiting for it.
            ConnectedUser _user = e.UserResult.Data;

            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // This code will run on the main thread
                User = _user != null ? UpdateUserView(_user) : null;
                UpdateSecureKeyBtnVisibility();
                UpdateBackupLoginBtnVisibility();

                // Disable the Proximity and Unlock Range since OTP cannot be used for that
                if (_user != null && (_user.IsOTP || _user.DeviceType == DeviceType.miGKChain || _user.DeviceType == DeviceType.GKSmartCard))
                {
                    // The flag is written only when it actually changes, so repeated user events
                    // raise no redundant notifications.
                    if (!DisableRangeSettings)
                    {
                        DisableRangeSettings = true;
                    }
                }
                else
                {
                    if (DisableRangeSettings)
                    {
                        DisableRangeSettings = false;
                    }
                }
            });
        }


        /// <summary>
        /// The secure key button is shown only when a user is connected, settings allow secure key
        /// exchange, the device isn't yet secured and its type is Halberd. User.DeviceType here is
        /// the display string built in UpdateUserView, so the test depends on that name lowercasing
        /// to "halberd". The property is written only when the result changes.
        /// </summary>
        private void UpdateSecureKeyBtnVisibility()
        {
            Visibility temp = Visibility.Hidden;
            if (DataProvider.Instance.User != null && User != null && Settings != null && Settings.AllowSecureKeyExchange && !User.Secured && User.DeviceType.ToLower() == "halberd")
            {
                temp = Visibility.Visible;
            }
            if (SecureKeyBtnVisibility != temp)
            {
                SecureKeyBtnVisibility = temp;
            }
        }
        /// <summary>
        /// The backup login button is shown when a user is connected, OTP hasn't been verified and
        /// OTPCode is among the allowed authenticator flags. Otherwise it is Hidden, which in WPF
        /// still reserves its layout space.
        /// </summary>
        private void UpdateBackupLoginBtnVisibility()
        {
            Visibility temp = Visibility.Hidden;
            if (DataProvider.Instance.User != null && User != null && Settings != null && !User.OTPVerified && Settings.AuthenticatorTypes.HasFlag(AuthenticatorType.OTPCode))
            {
                temp = Visibility.Visible;
            }
            if (BackupLoginBtnVisibility != temp)
            {
                BackupLoginBtnVisibility = temp;
            }
        }

        /// <summary>
        /// Returns 10 divided by the sum of the most recent samples, at most ten, each clamped into
        /// (0, 60] seconds. With ten readings of 2 s the sum is 20 and the rate is 0.5. Early on,
        /// fewer samples are summed, so a single 5 s reading gives 10 / 5 = 2. Every call adds a
        /// sample.
        /// </summary>
        public double AuthenticationRate(DateTime lastSeenTime)
        {
            // Calculate the time elapsed since the last seen time
            var elapsedSeconds = (DateTime.Now - lastSeenTime).TotalSeconds;
            // Both a non-positive elapsed time (last seen now or in the future) and one of 60 s or
            // more become 60. For example, 75 s counts as 60.
            var seconds = elapsedSeconds > 0 && elapsedSeconds < 60 ? elapsedSeconds : 60;

            // Update running average
            AverageTime += seconds;
            LastSeenSamples.Enqueue(seconds);

            // If we have more than 10 samples, remove the oldest sample
            if (LastSeenSamples.Count > 10)
            {
                // Dropping the oldest reading caps both the queue and the sum at ten samples.
                var subtract = LastSeenSamples.Dequeue();
                AverageTime -= subtract;
            }

            // If we have any samples, calculate the authentication rate from the samples captured
            if (AverageTime > 0)
            {
                var rate = (double)10 / AverageTime;
                return rate;
            }
            // With no samples, return 0
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Converts the provider's ConnectedUser into display values. OTP, miGKChain, GKSmartCard
        /// and NativeApp devices get "--" or 0 for fields that don't apply to them. A battery level
        /// above 20 reads "Good", otherwise "Low". An UnlockProbability of 0.55 gives a
        /// SignalQuality of 55 and "Moderate", since it is above 0.4 but not above 0.8. Android and
        /// NativeApp serial numbers are formatted by the MAC helper. Message is kept only for
        /// accepted decisions. AuthenticationRate, which adds a sample, is called only for the
        /// remaining device types.
        /// </summary>
        private UserView UpdateUserView(ConnectedUser user)
        {
            if(user == null)
            {
                return null;
            }

            return new UserView
            {
                UserID = user.UserID,
                Email = user.Email,
                EmployeeId = (!string.IsNullOrEmpty(user.EmployeeId)) ? user.EmployeeId : "--",
                Decision = user.Decision.GetDisplayName(),
                UserName = user.UserName,
                ConnectTime = user.ConnectTime,
                LastSeenTime = user.LastSeenTime,
                Message = (!string.IsNullOrEmpty(user.Message) && user.Decision == DecisionType.Accepted) ? user.Message : "",
                Secured = user.Secured,
                OTPVerified = user.OTPVerified,
                DeviceType = (user.IsOTP) ? "One-Time-Passcode" : user.DeviceType.GetDisplayName(),
                Battery = (user.IsOTP || user.DeviceType == DeviceType.miGKChain || user.DeviceType == DeviceType.GKSmartCard || user.DeviceType == DeviceType.NativeApp) ? "--" : (user.Battery > 20 ? "Good" : "Low"),
                SerialNumber = (user.IsOTP || user.DeviceType == DeviceType.miGKChain) ? "--" : (user.DeviceType == DeviceType.Android || user.DeviceType == DeviceType.NativeApp) ? GateKeeperDeviceHelper.GetHumanReadibleDeviceMac(user.SerialNumber) : user.SerialNumber,
                SignalQuality = user.IsOTP || user.DeviceType == DeviceType.miGKChain || user.DeviceType == DeviceType.GKSmartCard || user.DeviceType == DeviceType.NativeApp  ? 0 : Math.Round(user.UnlockProbability * 100, 0),
                SignalQualityInfo = user.IsOTP || user.DeviceType == DeviceType.miGKChain || user.DeviceType == DeviceType.GKSmartCard || user.DeviceType == DeviceType.NativeApp ? "--" : user.UnlockProbability > .8 ? "Good" : user.UnlockProbability > .4 ? "Moderate" : "Bad",
                Authentications = user.IsOTP || user.DeviceType == DeviceType.miGKChain || user.DeviceType == DeviceType.GKSmartCard || user.DeviceType == DeviceType.NativeApp ? 0 : AuthenticationRate(user.LastSeenTime)
            };
        }
        /// <summary>
        /// Casts the stored integer codes to their enums and shows each one's display name.
        /// </summary>
        private void UpdateUnlockSettings(int loginMethod)
        {
            UnlockMethod = ((LoginMethod)loginMethod).GetDisplayName();
        }
        private void UpdateLockSettings(int proximity, int button, int inactivity)
        {
            ProximityLockMethod = ((LockMethod)proximity).GetDisplayName();
            ButtonLockMethod = ((LockMethod)button).GetDisplayName();
            InactivityLockMethod = ((LockMethod)inactivity).GetDisplayName();
        }

        /// <summary>
        /// Each read of this property creates a new AsyncRelayCommand around the method.
        /// </summary>
        public IAsyncRelayCommand LaunchRangeSetupCommand => new AsyncRelayCommand(LaunchRangeSetupAsync);
        private async Task LaunchRangeSetupAsync()
        {
            await APICalls.LaunchRangeSetup();
        }

        public IAsyncRelayCommand LockRangeButtonCommand => new AsyncRelayCommand(LockRangeButtonAsync);
        private async Task LockRangeButtonAsync()
        {
            // The selection is parsed with int.Parse, so a non-numeric string throws. Nothing is
            // sent when the choice matches the current range. Lock range 0 combined with unlock
            // range 2 is refused: a warning appears and the selection is reset to the stored value
            // so the bound control reverts.
            int selectedVal = int.Parse(LockRangeSelection);
            if (selectedVal == Settings.LockRange)
            {
                return;
            }
            if(selectedVal == 0 && Settings.UnlockRange == 2)
            {
                Growl.Warning(new GrowlInfoModel("This Lock Range is not allowed for the currently set Unlock Range", GrowlToken));
                LockRangeSelection = Settings.LockRange.ToString();
                return;
            }
            // The local Settings value is changed before the API call. A success notice appears
            // only when the call succeeds, and a failed call shows nothing here.
            Settings.LockRange = selectedVal;
            var result = await APICalls.SetSetting("LockRange", LockRangeSelection);
            if (result.Succeeded)
            {
                Growl.Success(new GrowlInfoModel("Lock range updated", GrowlToken));
            }
        }

        public IAsyncRelayCommand UnlockRangeButtonCommand => new AsyncRelayCommand(UnlockRangeButtonAsync);
        private async Task UnlockRangeButtonAsync()
        {
            // Mirrors the lock handler: unlock range 2 is refused while lock range is 0, so the
            // pair (lock 0, unlock 2) can't be reached from either side.
            int selectedVal = int.Parse(UnlockRangeSelection);
            if (selectedVal == Settings.UnlockRange)
            {
                return;
            }
            if(selectedVal == 2 && Settings.LockRange == 0)
            {
                Growl.Warning(new GrowlInfoModel("This Unlock Range is not allowed for the currently set Lock Range", GrowlToken));
                UnlockRangeSelection = Settings.UnlockRange.ToString();
                return;
            }
            Settings.UnlockRange = selectedVal;
            var result = await APICalls.SetSetting("UnlockRange", UnlockRangeSelection);
            if (result.Succeeded)
            {
                Growl.Success(new GrowlInfoModel("Unlock range updated", GrowlToken));
            }
        }

        /// <summary>
        /// Removes both handlers so the provider singleton stops calling this instance.
        /// </summary>
        public void Dispose()
        {
            dataProvider.OnUserDataReceived -= dataProvider_OnUserDataReceived;
            dataProvider.OnSettingsDataReceived -= dataProvider_OnSettingsDataReceived;
        }
    }
}
