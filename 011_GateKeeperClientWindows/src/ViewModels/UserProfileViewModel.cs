/*
 * Supplies the user profile page with a reduced copy of the connected user, the server settings,
 * and the server running state. AllowUserProfileUpdate is true only when the server is running and
 * the settings allow profile updates. Both handlers recompute it whenever either input may have
 * changed. Locking the session replaces the shown user with an empty one.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Common;
using HandyControl.Tools.Extension;
using System;
using System.Windows;

namespace GateKeeper.Client.Windows.ViewModels
{
    /// <summary>
    /// The view model for user profile page.
    /// </summary>
    class UserProfileViewModel : ViewModelBase
    {
        #region Fields
        private Settings _settings;

        private bool _serverStatus;
        #endregion
        #region Properties
        /// <summary>
        /// The gatekeeper server settings configuration.
        /// </summary>
        public Settings Settings { get => _settings; set { _settings = value; OnPropertyChanged(nameof(Settings)); } }  
        
        /// <summary>
        /// The gatekeeper server connectivity status.
        /// </summary>
        public bool ServerStatus { get => _serverStatus; set { if (!value.Equals(_serverStatus)) { _serverStatus = value; OnPropertyChanged(nameof(ServerStatus)); }  } }

        /// <summary>
        /// The user shown on the page.
        /// </summary>
        private UserView _user;
        /// <summary>
        /// Unlike ServerStatus and AllowUserProfileUpdate, this setter raises PropertyChanged even
        /// when the same value is assigned again.
        /// </summary>
        public UserView User { get => _user; set { _user = value; OnPropertyChanged(nameof(User)); } }

        /// <summary>
        /// Indicates whether account update is enabled on the server.
        /// </summary>
        private bool _allowUserProfileUpdate;
        public bool AllowUserProfileUpdate
        {
            get => _allowUserProfileUpdate;
            set
            {
                // Change notification fires only on a real change, so recomputing the flag with
                // the same result does not refresh bindings.
                if (!value.Equals(_allowUserProfileUpdate))
                {
                    _allowUserProfileUpdate = value;
                    OnPropertyChanged(nameof(AllowUserProfileUpdate));
                }
            }
        }
        #endregion
        #region Constructors

        /// <summary>
        /// The field initializer runs before the constructor body, so the constructor reads the
        /// DataProvider instance as it was when this view model was created.
        /// </summary>
        DataProvider dataProvider = DataProvider.Instance;

        /// <summary>
        /// Initializes an user profile view model.
        /// </summary>
        public UserProfileViewModel()
        {
            User = UpdateUserView(dataProvider.User);
            Settings = dataProvider.Settings;
            ServerStatus = dataProvider.ClientStatus.ServerStatus == global::GateKeeper.Common.ServerStatus.Running;
            // For example, a running server with Settings.AllowUserProfileUpdate false gives
            // false, and a stopped server gives false whatever the settings say.
            AllowUserProfileUpdate = ServerStatus && Settings != null && Settings.AllowUserProfileUpdate;
            dataProvider.OnSessionLockEventReceived += DataProvider_OnSessionLockEventReceived;
            dataProvider.OnSettingsDataReceived += DataProvider_OnSettingsDataReceived;
            dataProvider.OnServiceDataReceived += DataProvider_OnServiceDataReceived;
        }

        private void DataProvider_OnServiceDataReceived(object sender, ServiceDataReceivedEventArgs e)
        {
            // When ClientStatus is null, the previous ServerStatus is kept, and the flag is
            // recomputed from it.
            if (DataProvider.Instance.ClientStatus != null)
            {
                ServerStatus = DataProvider.Instance.ClientStatus.ServerStatus == global::GateKeeper.Common.ServerStatus.Running;
            }
            AllowUserProfileUpdate = ServerStatus && Settings != null && Settings.AllowUserProfileUpdate;
        }

        private void DataProvider_OnSettingsDataReceived(object sender, SettingsDataReceivedEventArgs e)
        {
            // Settings is replaced only when the new data differs by the IsSameAs comparison,
            // which avoids a needless PropertyChanged. Null data keeps the current settings.
            if (e.SettingsResult.Data != null && !Settings.IsSameAs(e.SettingsResult.Data))
            {
                Settings = e.SettingsResult.Data;
            }
            AllowUserProfileUpdate = ServerStatus && Settings != null && Settings.AllowUserProfileUpdate;
        }

        private void DataProvider_OnSessionLockEventReceived(object sender, LockEventReceivedEventArgs e)
        {
            // The page then shows a UserView with every property at its default, not a null user.
            User = new UserView();
        }      

        #endregion
        #region Utilities
        /// <summary>
        /// Updates the view.
        /// </summary>
        private UserView UpdateUserView(ConnectedUser user)
        {
            // With no connected user, User becomes null.
            if (user == null)
                return null;
            // Only these five fields are copied, and every other UserView property keeps its
            // default.
            return new UserView()
            {
                UserID = user.UserID,
                Email = user.Email,
                UserName = user.UserName,
                OTPVerified = user.OTPVerified,
                EmployeeId = user.EmployeeId
            };
        }
        #endregion
    }
}
