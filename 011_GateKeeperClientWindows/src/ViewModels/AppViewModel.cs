/*
 * Exposes client and service state to the UI through property change notifications. The
 * constructor subscribes to two events on DataProvider.Instance. When service data arrives, the
 * device counts, server URL and server status are copied from ClientStatus; if ClientStatus is
 * null, they are reset to zero and "--". Service state changes set ServiceConnected true only for
 * Running. The language and display updates set RefreshWindow and then call App.RefreshWindow.
 */
using GateKeeper.Client.Windows.Commands;
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Common;
using System.Diagnostics;
using System.Threading.Tasks;

namespace GateKeeper.Client.Windows.ViewModels
{
    /// <summary>
    /// 應用程序VM
    /// </summary>
    internal class AppViewModel : ViewModelBase
    {
        /// <summary>
        /// 是否連接服務
        /// </summary>
        private bool _serviceConnected;
        public bool ServiceConnected
        {
            get => _serviceConnected;
            // Raises the change notification on every assignment, even when the value is
            // unchanged, unlike the count and server setters below.
            set
            {
                _serviceConnected = value;
                OnPropertyChanged(nameof(ServiceConnected));
            }
        }

        private string _language;
        public string Language
        {
            get => _language;
            set
            {
                _language = value;
                OnPropertyChanged(nameof(Language));
            }
        }
        /// <summary>
        /// 是否刷新視窗
        /// </summary>
        private bool _refreshWindow;
        public bool RefreshWindow
        {
            get => _refreshWindow;
            set
            {
                _refreshWindow = value;
                OnPropertyChanged(nameof(RefreshWindow));
            }
        }
        /// <summary>
        /// 藍芽設備數量
        /// </summary>
        private int _bleCount;
        /// <summary>
        /// 指紋設備數量
        /// </summary>
        private int _fpCount;
        /// <summary>
        /// 智能卡設備數量
        /// </summary>
        private int _scCount;
        /// <summary>
        /// hub連接狀態
        /// </summary>
        private string _serverStatus;
        public int BLECount
        {
            get => _bleCount;
            set
            {
                // Notification is skipped when the value is equal, so repeated service updates
                // with the same count, such as 2 followed by 2, raise no change event.
                if (!value.Equals(_bleCount))
                {
                    _bleCount = value;
                    OnPropertyChanged(nameof(BLECount));
                }
            }
        }
        public int FPCount
        {
            get => _fpCount;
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
            get => _scCount;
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
            get => _serverStatus;
            set
            {
                // Because the comparison is called on the incoming value, the setter relies on
                // non-null values. The service handler supplies either GetDisplayName output or
                // "--".
                if (!value.Equals(_serverStatus))
                {
                    _serverStatus = value;
                    OnPropertyChanged(nameof(ServerStatus));
                }
            }
        }
        /// <summary>
        /// 當前連接的server
        /// </summary>
        private string _serverURL;
        public string ServerURL
        {
            get => _serverURL;
            set
            {
                if (!value.Equals(_serverURL))
                {
                    _serverURL = value;
                    OnPropertyChanged(nameof(ServerURL));
                }
            }
        }

        /// <summary>
        /// 應用程序VM
        /// </summary>
        public AppViewModel()
        {
            var _dataProvider = DataProvider.Instance;
            // The singleton holds references to these handlers, so this view model stays reachable
            // for as long as DataProvider.Instance is.
            _dataProvider.OnServiceDataReceived += new System.EventHandler<ServiceDataReceivedEventArgs>(DataProvider_OnServiceDataReceived);
            _dataProvider.OnGateKeeperServiceStateChanged += new System.EventHandler<GateKeeperServiceStateEventArgs>(DataProvider_OnGateKeeperServiceStateChanged);
        }

        /// <summary>
        /// gk service連接事件
        /// </summary>
        private void DataProvider_OnGateKeeperServiceStateChanged(object sender, GateKeeperServiceStateEventArgs e)
        {
            // Any state other than Running, whatever it is, sets ServiceConnected to false.
            ServiceConnected = e.ServiceState == GateKeeperServiceState.Running;
        }

        /// <summary>
        /// service事件
        /// </summary>
        private void DataProvider_OnServiceDataReceived(object sender, ServiceDataReceivedEventArgs e)
        {
            //server在線、login状态
            if (DataProvider.Instance.ClientStatus != null)
            {
                // ClientStatus is read again through DataProvider.Instance on each line rather
                // than captured once after the null check.
                BLECount = DataProvider.Instance.ClientStatus.BLECount;
                FPCount = DataProvider.Instance.ClientStatus.FPCount;
                SCCount = DataProvider.Instance.ClientStatus.SCCount;
                ServerURL = DataProvider.Instance.ClientStatus.ServerURL;
                ServerStatus = DataProvider.Instance.ClientStatus.ServerStatus.GetDisplayName();

                // Receiving status data also marks the service as connected, whatever the last
                // state event reported.
                ServiceConnected = true;
            }
            else
            {
                BLECount = 0;
                FPCount = 0;
                SCCount = 0;
                // "--" is the placeholder that OpenHubURLAsync checks for, so no URL is opened
                // after this reset.
                ServerURL = "--";
                ServerStatus = "--";

                ServiceConnected = false;
            }
        }
        /// <summary>
        /// 更新语言
        /// </summary>
        public IAsyncRelayCommand UpdateLanguageCommand => new AsyncRelayCommand(UpdateLanguageAsync);
        async Task UpdateLanguageAsync()
        {
            // Writes the current Language binding value into user settings and persists it before
            // the window refresh is requested.
            Properties.Settings.Default.Language = Language;
            Properties.Settings.Default.Save();
            //刷新當前windows窗口
            RefreshWindow = true;
            // RefreshWindow is only ever set to true in this class, and its change notification
            // fires before App.RefreshWindow runs.
            App.RefreshWindow();
        }
        /// <summary>
        /// 更新displayscale
        /// </summary>
        public void UpdateDisplay()
        {
            //刷新當前windows窗口
            RefreshWindow = true;
            // Same sequence as the language update, but no setting is saved here.
            App.RefreshWindow();
        }
        /// <summary>
        /// 打開hub地址
        /// </summary>
        public IAsyncRelayCommand OpenHubURLCommand => new AsyncRelayCommand(OpenHubURLAsync);
        void OpenHubURLAsync()
        {
            // Empty, null and "--" values all skip the call. Any other string is passed unchanged
            // to Process.Start.
            if (!string.IsNullOrEmpty(ServerURL) && ServerURL != "--")
            {
                Process.Start(ServerURL);
            }
        }

    }
}
