using GateKeeper.Client.Windows.Commands;
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace GateKeeper.Client.Windows.ViewModels
{
    /// <summary>
    /// The user's stored passwords, a filtered view of them, and whether the hub is connected (changes need it).
    /// </summary>
    class PasswordsViewModel : ViewModelBase, IDisposable
    {
        private List<Credential> _credentials;

        private ObservableCollection<Credential> _credentialsView;

        private Settings _settings;

        private string _query;

        private bool _serverStatus;

        /// <summary>
        /// Shared instance; the handlers added in the constructor keep this view model reachable
        /// until Dispose removes them.
        /// </summary>
        DataProvider dataProvider = DataProvider.Instance;

        public List<Credential> Credentials
        {
            get { return _credentials; }
            set
            {
                _credentials = value;
                OnPropertyChanged(nameof(Credentials));
            }
        }

        public ObservableCollection<Credential> CredentialsView
        {
            get { return _credentialsView; }
            set
            {
                _credentialsView = value;
                OnPropertyChanged(nameof(CredentialsView));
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

        public string Query
        {
            get { return _query; }
            set
            {
                _query = value;
                OnPropertyChanged(nameof(Query));
            }
        }

        public bool ServerStatus
        {
            get { return _serverStatus; }
            set
            {
                // Unlike the other setters, a change is announced only when the value differs.
                if (!value.Equals(_serverStatus))
                {
                    _serverStatus = value;
                    OnPropertyChanged(nameof(ServerStatus));
                }
            }
        }

        public PasswordsViewModel()
        {
            Settings = dataProvider.Settings;
            // False while the provider has no client status yet.
            ServerStatus = dataProvider.ClientStatus != null && dataProvider.ClientStatus.ServerStatus == GateKeeper.Common.ServerStatus.Connected;
            // A copy, so the filter works on a snapshot until the next credentials event.
            Credentials = dataProvider.Credentials == null ? null : dataProvider.Credentials.ToList();
            BuildObservableCollection();
            dataProvider.OnCredentialsDataReceived += DataProvider_OnCredentialsDataReceived;
            dataProvider.OnSettingsDataReceived += DataProvider_OnSettingsDataReceived;
            dataProvider.OnServiceDataReceived += DataProvider_OnServiceDataReceived;
            dataProvider.OnSessionLockEventReceived += DataProvider_OnSessionLockEventReceived;
        }

        private void DataProvider_OnSessionLockEventReceived(object sender, LockEventReceivedEventArgs e)
        {
            // A session lock empties the list, as it does for the tokens.
            ClearData();
        }

        private void DataProvider_OnServiceDataReceived(object sender, ServiceDataReceivedEventArgs e)
        {
            // With no client status the previous value is kept.
            if (dataProvider.ClientStatus != null)
            {
                ServerStatus = dataProvider.ClientStatus.ServerStatus == GateKeeper.Common.ServerStatus.Connected;
            }
        }

        private void DataProvider_OnSettingsDataReceived(object sender, SettingsDataReceivedEventArgs e)
        {
            if (e.SettingsResult.Data != null && !Settings.IsSameAs(e.SettingsResult.Data))
            {
                Settings = e.SettingsResult.Data;
            }
        }

        private void DataProvider_OnCredentialsDataReceived(object sender, CredentialsDataReceivedEventArgs e)
        {
            // The view is rebuilt only for a changed list, and with the current Query, so an
            // active filter survives an update.
            if (!Credentials.IsSameAs(e.CredentialsResult.Data))
            {
                Credentials = e.CredentialsResult.Data;
                BuildObservableCollection();
            }
        }

        public IAsyncRelayCommand SearchCommand
        {
            // A new command on every read; Query is read when it runs, so the search uses the
            // latest text.
            get { return new AsyncRelayCommand(SearchCommandAsync); }
        }

        private async Task SearchCommandAsync()
        {
            BuildObservableCollection();
            await Task.CompletedTask;
        }

        private void BuildObservableCollection()
        {
            // An empty view, never null, so bound lists always have a collection.
            if (Credentials == null)
            {
                CredentialsView = new ObservableCollection<Credential>();
            }
            else if (string.IsNullOrEmpty(Query))
            {
                CredentialsView = new ObservableCollection<Credential>(Credentials);
            }
            else
            {
                // Case-insensitive match on the user name or the domain (site, computer or process).
                string query = Query.ToLower();
                // A null user name or domain counts as empty; e.g. query "Adm" matches user name
                // "admin".
                CredentialsView = new ObservableCollection<Credential>(Credentials.Where(x => (x.Username ?? "").ToLower().Contains(query)
                    || (x.Domain ?? "").ToLower().Contains(query)));
            }
        }

        public void Dispose()
        {
            ClearData();
            dataProvider.OnCredentialsDataReceived -= DataProvider_OnCredentialsDataReceived;
            dataProvider.OnSettingsDataReceived -= DataProvider_OnSettingsDataReceived;
            dataProvider.OnServiceDataReceived -= DataProvider_OnServiceDataReceived;
            dataProvider.OnSessionLockEventReceived -= DataProvider_OnSessionLockEventReceived;
        }

        public void ClearData()
        {
            // Empty lists rather than null; Query is kept and applies to the next list received.
            Credentials = new List<Credential>();
            CredentialsView = new ObservableCollection<Credential>();
        }
    }
}
