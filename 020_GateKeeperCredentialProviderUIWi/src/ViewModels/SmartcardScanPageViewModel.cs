/*
 * Waits for card-scan events while the smart card page is shown. Each successful scan becomes a
 * lookup request to the service, and a found credential is handed back to the root view model.
 * Initialize creates a cancellation source, copies the root's access-lock text, and subscribes to
 * root property changes and to the card-scanned event before asking the data provider to subscribe
 * to events. OnNavigatedFrom undoes both subscriptions and cancels any lookup in flight. A flag
 * lets only one lookup run at a time, so scans that arrive meanwhile are dropped, not queued.
 */
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Services;
using GateKeeper.DataService.Windows;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class SmartcardScanPageViewModel : ViewModelBase
    {
        private RootViewModel _root;
        private CancellationTokenSource _cts;
        private const int SCAN_INTERVAL = 500;
        private readonly object _taskLock = new object();
        private Task _backgroundTask;
        private string _accessLockText;
        /// <summary>
        /// Setting a new value also recomputes ShowAccessLockText, so the lock banner shows only
        /// for non-empty text. Setting the same value raises no notifications.
        /// </summary>
        public string AccessLockText
        {
            get => _accessLockText;
            set
            {
                if (_accessLockText != value)
                {
                    _accessLockText = value;
                    OnPropertyChanged(nameof(AccessLockText));
                    ShowAccessLockText = !string.IsNullOrEmpty(_accessLockText);
                }
            }
        }
        private bool _showAccessLockText;
        public bool ShowAccessLockText
        {
            get => _showAccessLockText;
            set
            {
                if (_showAccessLockText != value)
                {
                    _showAccessLockText = value;
                    OnPropertyChanged(nameof(ShowAccessLockText));
                }
            }
        }

        /// <summary>
        /// Set when a scan is accepted and cleared in the handler's finally block, whatever the
        /// lookup's outcome.
        /// </summary>
        private bool _isSmartCardSubmitting;

        public SmartcardScanPageViewModel(RootViewModel root)
        {
            _root = root;
        }

        public override async void Initialize()
        {
            // A fresh source is made each time the page is shown, because OnNavigatedFrom disposes
            // and nulls the previous one. Its token is passed to the lookup call.
            _cts = new CancellationTokenSource();
            AccessLockText = _root.AccessLockText;
            _root.PropertyChanged += RootPropertyChanged;
            EventsDispatcher.CardScanned += CardScannedEventHandler;
            await DataProvider.Instance.SubscribeToEventsAsync();
            _isSmartCardSubmitting = false;
        }

        public override async void OnNavigatedFrom()
        {
            ShowLoading = false;
            _root.PropertyChanged -= RootPropertyChanged;
            EventsDispatcher.CardScanned -= CardScannedEventHandler;
            // Cancelling before disposing lets a lookup that is awaiting the token end with
            // TaskCanceledException, which the handler logs as a warning.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            await Task.CompletedTask;
        }

        private void RootPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only ClientStatus changes refresh the lock text. A null status leaves the previous
            // text in place.
            if(e.PropertyName == nameof(_root.ClientStatus))
            {
                if(_root.ClientStatus == null)
                    return;

                AccessLockText = _root.AccessLockText;
            }
        }

        private async void CardScannedEventHandler(Result<NFCDevice> cardScannedResult)
        {
            CPLogHelper.Info("CardScanned event received.");
            // Failed or empty scan results are ignored without touching the in-progress flag.
            if (cardScannedResult == null || !cardScannedResult.Succeeded || cardScannedResult.Data == null)
                return;
            
            if (_isSmartCardSubmitting)
            {
                CPLogHelper.Info("Smart card submission already in progress. Ignoring this scan.");
                return;
            }

            // The flag is set before the first await, so a scan event raised while the lookup is
            // pending sees it and returns.
            _isSmartCardSubmitting = true;
            try
            { 
                // CredUI is true only in the change-password scenario. The device ID and scan time
                // come straight from the scanned device.
                var dto = new CPSmartCardLoginDto
                {
                    CredUI = _root.Usage == LoginScenario.ChangePassword,
                    DeviceID = cardScannedResult.Data.DeviceID,
                    LastScanned = cardScannedResult.Data.LastScanned
                };
                CPLogHelper.Info($"Usage={_root.Usage}, DeviceID={CommonUtilities.MaskSecret(dto.DeviceID)}, LastScanned={dto.LastScanned}");
                var res = await APICalls.CPFindSmartCard(dto, _root.SessionId, _cts.Token);
                // A null, failed or data-less response falls through silently; the page stays and
                // waits for the next scan.
                if (res != null && res.Succeeded && res.Data != null)
                {
                    await _root.RespondToFindCredentialsResponse(res.Data, false);
                    return;
                }
            }
            catch (TaskCanceledException)
            {
                CPLogHelper.Warn("CardScannedEventHandler canceled.");
            }
            catch (Exception ex)
            {
                CPLogHelper.Error("Error in CardScannedEventHandler: " + ex.Message);
            }
            finally
            {
                _isSmartCardSubmitting = false;
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// A new RelayCommand is created each time this property is read.
        /// </summary>
        public ICommand LoginOptionsCommand => new HandyControl.Tools.Command.RelayCommand(OnLoginOptions);

        private void OnLoginOptions(object obj)
        {
            _root.ShowLoginOptionsPage();
        }
    }
}
