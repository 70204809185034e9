/*
 * Decides whether the login view is shown or replaced by an access-lock countdown, based on the
 * Settings held by the shared DataProvider. The constructor reads the current settings. Each
 * settings event replaces them when they differ, then recomputes the remaining lock time and
 * ShowLoginView. Dispose detaches the event handler.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using System;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.ViewModels
{
    internal class LoginViewModel : ViewModelBase, IDisposable
    {
        public Settings Settings
        {
            get => _settings;
            set
            {
                _settings = value;
                OnPropertyChanged(nameof(Settings));
            }
        }
        public bool ShowLoginView
        {
            get => _showLoginView;
            set
            {
                _showLoginView = value;
                OnPropertyChanged(nameof(ShowLoginView));
            }
        }
        public bool ShowAccessLockCountsLeft
        {
            get => _showAccessLockCountsLeft;
            set
            {
                _showAccessLockCountsLeft = value;
                OnPropertyChanged(nameof(ShowAccessLockCountsLeft));
            }
        }
        public TimeSpan AccessLockTimeLeft 
        {
            get => _accessLockTimeLeft;
            set
            {
                _accessLockTimeLeft = value;
                OnPropertyChanged(nameof(AccessLockTimeLeft));
            }
        }

        DataProvider dataProvider = DataProvider.Instance;
        private Settings _settings;
        private bool _showLoginView = true;
        private bool _showAccessLockCountsLeft;
        private TimeSpan _accessLockTimeLeft = TimeSpan.Zero;
        public LoginViewModel()
        {
            Settings = dataProvider.Settings;
            // The counter is shown only when settings exist and the count is zero or more; a
            // negative count hides it.
            ShowAccessLockCountsLeft = (Settings == null || Settings.AccessLockCountsLeft < 0) ? false : true;
            dataProvider.OnSettingsDataReceived += Bgworker_SettingsDataReceived;
        }

        private void Bgworker_SettingsDataReceived(object sender, SettingsDataReceivedEventArgs e)
        {
            // Settings and the counter flag are replaced only when IsSameAs reports a difference,
            // so identical payloads raise no notifications for them.
            if (!e.SettingsResult.Data.IsSameAs(Settings))
            {
                Settings = e.SettingsResult.Data;
                ShowAccessLockCountsLeft = (Settings == null || Settings.AccessLockCountsLeft < 0) ? false : true;
            }

            // Handle the Access Lock login time
            if(Settings != null && Settings.AccessLockState)
            {
                // Recomputed on every settings event, even an unchanged one, so the countdown
                // advances as events arrive. An end time already past is clamped to zero: an end
                // 30 s ago shows 0, not −30 s.
                TimeSpan timeLeft = Settings.AccessLockEndTime - DateTime.Now;
                AccessLockTimeLeft = timeLeft >= TimeSpan.Zero ? timeLeft : TimeSpan.Zero;
            }

            if(Settings != null) 
            {
                // The login view stays hidden while AccessLockState is true. With null settings,
                // ShowLoginView keeps its last value, which starts as true.
                ShowLoginView = !Settings.AccessLockState;
            }
        }

        public void Dispose()
        {
            dataProvider.OnSettingsDataReceived -= Bgworker_SettingsDataReceived;
        }
    }
}
