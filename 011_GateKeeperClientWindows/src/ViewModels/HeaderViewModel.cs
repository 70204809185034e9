/*
 * Feeds the window header with service and server information from the DataProvider singleton and
 * handles two header commands. The constructor only subscribes, so every property stays at its
 * default until the first event arrives. Each service-data event copies the sensor counts, server
 * URL and status from the client status, or resets them to 0 and "--" when none is present.
 * Service-state events separately drive ServiceConnected. UpdateLanguageCommand saves the selected
 * language and requests a window refresh. OpenHubURLCommand opens the server URL when it is a web
 * address.
 */
using GateKeeper.Client.Windows.Commands;
using GateKeeper.Client.Windows.Properties;
using GateKeeper.Common;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace GateKeeper.Client.Windows.ViewModels
{
    class HeaderViewModel : ViewModelBase, IDisposable
    {
        private bool _serviceConnected;
        private string _language;
        private bool _refreshWindow;
        private int _bleCount;
        private int _fpCount;
        private int _scCount;
        private string _serverStatus;
        private string _serverURL;

        public bool ServiceConnected
        {
            get { return _serviceConnected; }
            set
            {
                _serviceConnected = value;
                OnPropertyChanged(nameof(ServiceConnected));
            }
        }

        public string Language
        {
            get { return _language; }
            set
            {
                _language = value;
                OnPropertyChanged(nameof(Language));
            }
        }

        public bool RefreshWindow
        {
            get { return _refreshWindow; }
            set
            {
                _refreshWindow = value;
                OnPropertyChanged(nameof(RefreshWindow));
            }
        }

        public int BLECount
        {
            get { return _bleCount; }
            set
            {
                // Counts notify only when the value changes, since service updates repeat the same
                // figures.
                if (!value.Equals(_bleCount))
                {
                    _bleCount = value;
                    OnPropertyChanged(nameof(BLECount));
                }
            }
        }

        public int FPCount
        {
            get { return _fpCount; }
            set
            {
                if (!value.Equals(_fpCount))
                {
                    _fpCount = value;
                    OnPropertyChanged(nameof(FPCount));
                }
            }
        }

        public int SCCount
        {
            get { return _scCount; }
            set
            {
                if (!value.Equals(_scCount))
                {
                    _scCount = value;
                    OnPropertyChanged(nameof(SCCount));
                }
            }
        }

        public string ServerStatus
        {
            get { return _serverStatus; }
            set 
            { 
                // value.Equals is called on the incoming string, so this setter expects a non-null
                // value; the handler below always passes one.
                if(!value.Equals(_serverStatus))
                {
                    _serverStatus = value;
                    OnPropertyChanged(nameof(ServerStatus));
                }
            }
        }

        public string ServerURL
        {
            get { return _serverURL; }
            set 
            {
                if(!value.Equals(_serverURL))
                {
                    _serverURL = value; 
                    OnPropertyChanged(nameof(ServerURL));
                }
            }
        }

        public HeaderViewModel()
        {
            DataProvider.Instance.OnServiceDataReceived += DataProvider_OnServiceDataReceived;
            DataProvider.Instance.OnGateKeeperServiceStateChanged += DataProvider_OnGateKeeperServiceStateChanged;
        }

        private void DataProvider_OnGateKeeperServiceStateChanged(object sender, GateKeeperServiceStateEventArgs e)
        {
            // ServiceConnected has two writers, this state event and the service-data handler
            // below; whichever ran last decides the value.
            ServiceConnected = e.ServiceState == GateKeeperServiceState.Initialized;
        }

        private void DataProvider_OnServiceDataReceived(object sender, ServiceDataReceivedEventArgs e)
        {
            // A present client status also marks the service as connected.
            if (DataProvider.Instance.ClientStatus != null)
            {
                BLECount = DataProvider.Instance.ClientStatus.BLECount;
                FPCount = DataProvider.Instance.ClientStatus.FPCount;
                SCCount = DataProvider.Instance.ClientStatus.SCCount;
                ServerURL = DataProvider.Instance.ClientStatus.ServerURL;
                ServerStatus = DataProvider.Instance.ClientStatus.ServerStatus.GetDisplayName();
                ServiceConnected = true;
            }
            else
            {
                BLECount = 0;
                FPCount = 0;
                SCCount = 0;
                // "--" is placeholder text; it is not an absolute URI, so the open-hub command
                // ignores it.
                ServerURL = "--";
                ServerStatus = "--";
                ServiceConnected = false;
            }

        }

        public IAsyncRelayCommand UpdateLanguageCommand
        {
            get { return new AsyncRelayCommand(UpdateLanguageAsync); }
        }

        private async Task UpdateLanguageAsync()
        {
            // The language is stored upper-cased in the application settings and persisted with
            // Save before the window refresh is requested.
            Properties.Settings.Default.Language = Language.ToUpper();
            Properties.Settings.Default.Save();
            (Application.Current.MainWindow as MainWindow).RefreshWindow = true;
            // The main window is flagged for refresh before App.RefreshWindow runs.
            App.RefreshWindow();
        }

        public IAsyncRelayCommand OpenHubURLCommand
        {
            get { return new AsyncRelayCommand(OpenHubURLAsync); }
        }

        private void OpenHubURLAsync()
        {
            // Only absolute http or https URIs are opened; anything else, such as "--", does
            // nothing.
            if (Uri.TryCreate(ServerURL, UriKind.Absolute, out var hubUri)
                && (hubUri.Scheme == Uri.UriSchemeHttp || hubUri.Scheme == Uri.UriSchemeHttps))
            {
                // Process.Start with a URL hands it to the shell, which opens it in the default
                // handler.
                System.Diagnostics.Process.Start(hubUri.AbsoluteUri);
            }
        }


        #region IDispose Implementation

        public void Dispose()
        {
            // Detaches the two handlers added in the constructor.
            DataProvider.Instance.OnServiceDataReceived -= DataProvider_OnServiceDataReceived;
            DataProvider.Instance.OnGateKeeperServiceStateChanged -= DataProvider_OnGateKeeperServiceStateChanged;

        }

        #endregion
    }
}
