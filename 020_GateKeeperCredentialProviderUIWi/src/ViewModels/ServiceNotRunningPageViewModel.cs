/*
 * Shows a page whose only live value is a wall-clock time refreshed every second. Initialize
 * creates and starts the timer, and OnNavigatedFrom stops and disposes it through StopTimer.
 */
using System;
using System.Timers;
using System.Threading.Tasks;
using GateKeeper.CredentialProviderUI.Windows.ViewModels;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class ServiceNotRunningPageViewModel : ViewModelBase
    {
        private readonly RootViewModel _root;
        private const int REFRESH_INTERVAL = 1000; // 1 second in milliseconds
        private Timer? StatusUpdateTimer;

        private string _lastUpdateTime;

        public string LastUpdateTime
        {
            get => _lastUpdateTime;
            set
            {
                if (_lastUpdateTime != value)
                {
                    _lastUpdateTime = value;
                    OnPropertyChanged(nameof(LastUpdateTime));
                }
            }
        }

        public ServiceNotRunningPageViewModel(RootViewModel root)
        {
            _root = root;
        }
        public override async void Initialize()
        {
            HandyControl.Tools.Logger.Debug($"ServiceNotRunningPageViewModel initialized.");

            // Start the timer
            StatusUpdateTimer = new Timer(REFRESH_INTERVAL);
            // No SynchronizingObject is set, so System.Timers.Timer raises Elapsed on a
            // thread-pool thread, and the PropertyChanged notification comes from that thread.
            StatusUpdateTimer.Elapsed += (sender, e) =>
            {
                // The format gives a 12-hour clock with an AM/PM designator.
                LastUpdateTime = DateTime.Now.ToString("hh:mm:ss tt"); // Update last update time
            };
            StatusUpdateTimer.Start();
            await Task.CompletedTask;
        }
        public override async void OnNavigatedFrom()
        {
            ShowLoading = false;
            StopTimer();
            await Task.CompletedTask;
        }

        public void StopTimer()
        {
            if (StatusUpdateTimer != null)
            {
                StatusUpdateTimer.Stop();
                StatusUpdateTimer.Dispose();
                // Nulling the field makes StopTimer a no-op on later calls.
                StatusUpdateTimer = null;
            }
        }
    }
}
