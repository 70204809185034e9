/*
 * Presents the registered devices from the DataProvider singleton as a searchable list and decides
 * whether another token may be added. Devices holds the full list and DevicesView the subset
 * filtered by Query. AddTokenEnabled is recomputed from ServerStatus, Settings and Devices
 * whenever any of them may have changed. Device, settings and service events update these inputs.
 * A session-lock event, and Dispose, replace both lists with empty ones, and Dispose also removes
 * all four handlers from the singleton.
 */
using GateKeeper.Client.Windows.Commands;
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace GateKeeper.Client.Windows.ViewModels
{
    class DevicesViewModel : ViewModelBase, IDisposable
    {
        private List<Device> _devices;

        private ObservableCollection<Device> _devicesView;

        private Settings _settings;

        private string _query;

        private bool _serverStatus;

        private bool _addTokenEnabled;


        DataProvider dataProvider = DataProvider.Instance;
        public List<Device> Devices
        {
            get { return _devices; }
            set
            {
                _devices = value;
                OnPropertyChanged(nameof(Devices));
            }
        }

        public ObservableCollection<Device> DevicesView
        {
            get { return _devicesView; }
            set
            {
                _devicesView = value;
                OnPropertyChanged(nameof(DevicesView));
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
                // Notifies only on an actual change, so repeated service updates do not re-raise
                // bindings.
                if(!value.Equals(_serverStatus))
                {
                    _serverStatus = value;
                    OnPropertyChanged(nameof(ServerStatus));
                }
            }
        }

        public bool AddTokenEnabled
        {
            get { return _addTokenEnabled; }
            set
            {
                if(!value.Equals(_addTokenEnabled))
                {
                    _addTokenEnabled = value;
                    OnPropertyChanged(nameof(AddTokenEnabled));
                }
            }
        }

        public DevicesViewModel()
        {
            Settings = dataProvider.Settings;
            // Connected only when a client status exists and reports the Connected server status.
            ServerStatus = dataProvider.ClientStatus != null && dataProvider.ClientStatus.ServerStatus == GateKeeper.Common.ServerStatus.Connected;
            Devices = dataProvider.Devices == null ? null : dataProvider.Devices.ToList();
            // Runs after Settings, ServerStatus and Devices are assigned because it reads all
            // three.
            UpdateAddTokenEnabled();

            BuildObservableCollection();
            dataProvider.OnDevicesDataReceived += Bgworker_OnDevicesDataReceived;
            dataProvider.OnSettingsDataReceived += Bgworker_OnSettingsDataReceived;
            dataProvider.OnServiceDataReceived += Bgworker_OnServiceDataReceived;
            dataProvider.OnSessionLockEventReceived += DataProvider_OnSessionLockEventRecevied;
        }

        private void DataProvider_OnSessionLockEventRecevied(object sender, LockEventReceivedEventArgs e)
        {
            // Device data is dropped when the session locks, leaving empty lists rather than null.
            ClearData();
        }

        private void Bgworker_OnServiceDataReceived(object sender, ServiceDataReceivedEventArgs e)
        {
            // Without a client status the previous ServerStatus is kept.
            if (DataProvider.Instance.ClientStatus != null)
            {
                ServerStatus = DataProvider.Instance.ClientStatus.ServerStatus == GateKeeper.Common.ServerStatus.Connected;
            }
            UpdateAddTokenEnabled();
        }

        public IAsyncRelayCommand SearchCommand
        {
            get { return new AsyncRelayCommand(SearchCommandAsync); }
        }

        private async Task SearchCommandAsync()
        {
            BuildObservableCollection();
            await Task.CompletedTask;
        }

        private void Bgworker_OnSettingsDataReceived(object sender, SettingsDataReceivedEventArgs e)
        {
            // Only a non-null, changed payload replaces Settings; AddTokenEnabled is recomputed in
            // every case.
            if (e.SettingsResult.Data != null && !Settings.IsSameAs(e.SettingsResult.Data))
            {
                Settings = e.SettingsResult.Data;
            }
            UpdateAddTokenEnabled();
        }

        private void Bgworker_OnDevicesDataReceived(object sender, DevicesDataReceivedEventArgs e)
        {
            // Unchanged device data leaves the list, the view and the token flag untouched.
            if (!Devices.IsSameAs(e.DevicesResult.Data))
            {
                Devices = e.DevicesResult.Data;
                BuildObservableCollection();
                UpdateAddTokenEnabled();
            }
        }

        private void UpdateAddTokenEnabled()
        {
            // All conditions must hold: server connected, settings loaded with registration
            // enabled, at least one existing device, and multiple tokens allowed. For example,
            // zero devices gives false even when everything else is true.
            AddTokenEnabled = ServerStatus && Settings != null && Settings.DeviceRegistrationEnabled && (Devices != null && Devices.Count > 0 && Settings.CanAddMultipleTokens);
        }

        private void BuildObservableCollection()
        {

            if(Devices != null)
            {
                if (string.IsNullOrEmpty(Query))
                {
                    DevicesView = new ObservableCollection<Device>(Devices);
                }
                else
                {
                    // A device matches when its type's display name, or its non-empty serial
                    // number, contains the query, ignoring case. For example, "ab12" matches the
                    // serial "AB12CD".
                    DevicesView = new ObservableCollection<Device>(Devices.Where(x => x.Type.GetDisplayName().ToLower().Contains(Query.ToLower())
                    || (!string.IsNullOrEmpty(x.SerialNumber) && x.SerialNumber.ToLower().Contains(Query.ToLower()))).ToList());
                }
            }
            else
            {
                DevicesView= new ObservableCollection<Device>();
            }
        }



        public void Dispose()
        {
            // Lists are emptied before unsubscribing, so bound views are cleared as the view model
            // goes away.
            ClearData();
            dataProvider.OnDevicesDataReceived -= Bgworker_OnDevicesDataReceived;
            dataProvider.OnSettingsDataReceived -= Bgworker_OnSettingsDataReceived;
            dataProvider.OnServiceDataReceived -= Bgworker_OnServiceDataReceived;
            dataProvider.OnSessionLockEventReceived -= DataProvider_OnSessionLockEventRecevied;
        }
        public void ClearData()
        {

            // Assigning new empty collections raises change notifications for both properties.
            Devices = new List<Device>();
            DevicesView = new ObservableCollection<Device>();
            
        }
    }
}
