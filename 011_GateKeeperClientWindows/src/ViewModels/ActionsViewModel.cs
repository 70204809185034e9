/*
 * Mirrors three pieces of shared state from the DataProvider singleton for binding: whether a user
 * is connected, whether the GateKeeper service has reached the Initialized state, and the current
 * Settings. The constructor seeds each property from the provider's current values and then
 * subscribes to its user, settings and service-state events. The handlers for those events update
 * the properties, which raise change notifications. Dispose removes the same three handlers; the
 * singleton outlives the view model, so skipping Dispose keeps it referenced and still receiving
 * events.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Common;
using System;

namespace GateKeeper.Client.Windows.ViewModels
{
    class ActionsViewModel : ViewModelBase, IDisposable
    {
        private bool _userConnected;
        private bool _serviceConnected;
        private Settings _settings;

        /// <summary>
        /// Shared singleton; the subscriptions below are made on this instance and must be removed
        /// from it in Dispose.
        /// </summary>
        DataProvider dataProvider = DataProvider.Instance;
        public bool UserConnected 
        {
            get { return _userConnected; }
            set 
            { 
                _userConnected = value; 
                OnPropertyChanged(nameof(UserConnected));
            }
        }
        public bool ServiceConnected
        {
            get { return _serviceConnected; }
            set 
            { 
                _serviceConnected = value; 
                OnPropertyChanged(nameof(ServiceConnected));
            }
        }

        public Settings Settings
        {
            get { return _settings; }
            set 
            { 
                _settings = value;
                OnPropertyChanged(nameof(Settings));
            }
        }
        public ActionsViewModel()
        {
            // Seeded before subscribing so bindings show the current state even if no event
            // arrives afterwards.
            UserConnected = dataProvider.User != null;
            ServiceConnected = DataProvider.GateKeeperServiceState == GateKeeperServiceState.Initialized;
            Settings = dataProvider.Settings;
            dataProvider.OnUserDataReceived += DataProvider_OnUserDataReceived;
            dataProvider.OnSettingsDataReceived += DataProvider_OnSettingsDataReceived;
            dataProvider.OnGateKeeperServiceStateChanged += DataProvider_OnGateKeeperServiceStateChanged;
        }

        private void DataProvider_OnGateKeeperServiceStateChanged(object sender, GateKeeperServiceStateEventArgs e)
        {
            // Any state other than Initialized counts as disconnected.
            ServiceConnected = e.ServiceState == GateKeeperServiceState.Initialized;
        }

        private void DataProvider_OnServiceDataReceived(object sender, ServiceDataReceivedEventArgs e)
        {
            ServiceConnected =  DataProvider.Instance.ClientStatus != null;
        }

        /// <summary>
        /// Triggerred when the settings are received.
        /// </summary>
        /// <param name="sender">Instance of the dataprovider sending data.</param>
        /// <param name="e">Seetings data received.</param>
        private void DataProvider_OnSettingsDataReceived(object sender, SettingsDataReceivedEventArgs e)
        {
            // The null-conditional guards a missing result or payload, and the existing Settings
            // are then kept; an equal payload is ignored so no redundant change notification is
            // raised.
            if(e.SettingsResult?.Data != null && !e.SettingsResult.Data.IsSameAs(Settings))
            {
                Settings = e.SettingsResult.Data;
            }
        }

        /// <summary>
        /// Triggerred when the user data is received.
        /// </summary>
        /// <param name="sender">Instance of the data providersending data.</param>
        /// <param name="e">User data.</param>
        private void DataProvider_OnUserDataReceived(object sender, UserDataReceivedEventArgs e)
        {
            var userConnected = e.UserResult.Data != null;
            // Only a change in presence is propagated, so repeated updates for the same connected
            // user raise no notification.
            if(userConnected != UserConnected)
            {
                UserConnected = userConnected;
            }
        }
        #region IDispose Implementation
        public void Dispose()
        {
            // Detaches exactly the handlers attached in the constructor.
            dataProvider.OnUserDataReceived -= DataProvider_OnUserDataReceived;
            dataProvider.OnSettingsDataReceived-= DataProvider_OnSettingsDataReceived;
            dataProvider.OnGateKeeperServiceStateChanged -= DataProvider_OnGateKeeperServiceStateChanged;

        }
        #endregion
    }
}
