/*
 * Backs the tools page with the connected user, kiosk and domain-join flags, and a Light/Dark
 * theme choice. The constructor reads the current state from DataProvider and subscribes to its
 * user and settings events. From then on, those events update User and IsKiosk. Setting Theme to a
 * new value starts UpdateThemeCommand, which saves the choice, switches the theme and refreshes
 * the main window.
 */
using GateKeeper.Client.Windows.Commands;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Serilog;
using GateKeeper.Common;
using FontAwesome.WPF;
using System.Windows;
using GateKeeper.Client.Windows;
using GateKeeper.Client.Windows.ViewModels;

namespace GateKeeper.Client.Windows.ViewModels 
{
    class ToolsViewModel : ViewModelBase
    {
        #region Fields

        private ConnectedUser _user;
        private bool _isKiosk;
        private bool _isDomainJoined;
        #endregion
        #region Properties
        public ConnectedUser User { get => _user; set { _user = value; OnPropertyChanged(nameof(User)); } }       
       
        /// <summary>
        /// If the device is in KIOSK mode
        /// </summary>
        public bool IsKiosk { get => _isKiosk; set { _isKiosk = value; OnPropertyChanged(nameof(IsKiosk)); } }

        /// <summary>
        /// If the device is domain joined
        /// </summary>
        public bool IsDomainJoined { get => _isDomainJoined; set { _isDomainJoined = value; OnPropertyChanged(nameof(IsDomainJoined)); } }

        /// <summary>
        /// A null saved setting falls back to "Light", so Theme starts as one of the two
        /// ThemeOptions values.
        /// </summary>
        private string _theme = Properties.Settings.Default.Theme ?? "Light";
        public string Theme
        {
            get => _theme;
            set
            {
                // The same value is ignored, so reselecting the current theme neither saves nor
                // refreshes.
                if (_theme != value)
                {
                    _theme = value;
                    OnPropertyChanged(nameof(Theme));
                    // The command is started without being awaited, so the setter returns before
                    // the theme has been applied.
                    UpdateThemeCommand.ExecuteAsync(null);
                }
            }
        }

        public ObservableCollection<string> ThemeOptions { get; } = new ObservableCollection<string> { "Light", "Dark" };
        #endregion

        #region Contructor
        public ToolsViewModel() : base()
        {
            // Any other LogonAuthority leaves the flag false.
            IsDomainJoined = MachineDomainUtilities.LogonAuthority == LogonAuthority.Domain;
            User = DataProvider.Instance?.User;
            IsKiosk = DataProvider.Instance != null && DataProvider.Instance.Settings != null && DataProvider.Instance.Settings.IsKiosk;
            DataProvider.Instance.OnUserDataReceived += Instance_OnUserDataReceived;
            DataProvider.Instance.OnSettingsDataReceived += Instance_OnSettingsDataReceived; ;
        }

        private void Instance_OnSettingsDataReceived(object sender, SettingsDataReceivedEventArgs e)
        {
            // Only a successful result with data changes the flag, and only when the value
            // differs, so failed or empty results keep the current kiosk state.
            if (e.SettingsResult != null && e.SettingsResult.Succeeded && e.SettingsResult.Data!=null &&  e.SettingsResult.Data.IsKiosk!=IsKiosk)
            {
                IsKiosk = e.SettingsResult.Data.IsKiosk;
            }
        }

        private void Instance_OnUserDataReceived(object sender, UserDataReceivedEventArgs e)
        {
            // A failed or null result keeps the previous User instead of clearing it.
            if (e.UserResult != null && e.UserResult.Succeeded)
            {
                User = e.UserResult.Data;
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// The expression-bodied property builds a new command object on each read.
        /// </summary>
        public IAsyncRelayCommand UpdateThemeCommand => new AsyncRelayCommand(UpdateThemeAsync);

        /// <summary>
        /// Steps run in order: save the setting, apply the theme, then refresh. Any Theme value
        /// other than "Dark" (compared ignoring case) applies the light theme.
        /// </summary>
        private async Task UpdateThemeAsync()
        {
            // Save theme preference
            Properties.Settings.Default.Theme = Theme;
            Properties.Settings.Default.Save();

            // Apply theme immediately
            App.SwitchHandyTheme(Theme.Equals("Dark", StringComparison.OrdinalIgnoreCase));

            // The refresh is skipped when the main window is not a MainWindow. RefreshWindow is
            // set on the window before App.RefreshWindow is called.
            if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.RefreshWindow = true;
                App.RefreshWindow(); ;
            }
        }



        #endregion
    }
}
