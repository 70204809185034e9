/*
 * Runs the PIN and token-touch login page and sends each credential it collects to a lookup call,
 * passing any returned data to the root view model. A typed PIN is sent when the user submits it,
 * and touch or quick-unlock device events are sent when they arrive from the static
 * EventsDispatcher. Initialize must run before any event handler fires, because it creates the
 * cancellation source that those handlers pass to their API calls. OnNavigatedFrom undoes every
 * subscription Initialize makes and cancels in-flight device lookups. Separate busy flags make
 * each of the three paths ignore repeat triggers while a lookup is pending.
 */
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Services;
using GateKeeper.DataService.Windows;
using HandyControl.Tools.Command;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class GateKeeperLoginPageViewModel : ViewModelBase
    {
        private readonly RootViewModel _root;
        /// <summary>
        /// Created in Initialize and cancelled, disposed and nulled in OnNavigatedFrom; the touch
        /// and quick-unlock lookups take their token from it, but the PIN lookup does not.
        /// </summary>
        private CancellationTokenSource _cts;
        private string _subTitle;
        private string _pin;
        private bool _isSubmitPinEnabled;
        private bool _isSubmitting;
        private string _accessLockText;
        private bool _showAccessLockText;
        private LoginMethod _activeLoginMethod;
        /// <summary>
        /// Busy flags for the two device-event paths, kept apart from IsSubmitting so a pending
        /// device lookup neither blocks nor shows as a PIN submission.
        /// </summary>
        private bool _isTouchTokenSubmitting;
        private bool _isQuickUnlockSubmitting;
        public string SubTitle
        {
            get => _subTitle;
            set
            {
                if (_subTitle != value)
                {
                    _subTitle = value;
                    OnPropertyChanged(nameof(SubTitle));
                }
            }
        }
        public string Pin
        {
            get => _pin;
            set
            {
                if (_pin != value)
                {
                    _pin = value;
                    OnPropertyChanged(nameof(Pin));
                }

                // Recomputed on every assignment, even an unchanged one: the button is enabled
                // only while nothing is submitting and the PIN has at least 4 characters, so "123"
                // gives false and "1234" gives true.
                IsSubmitPinEnabled = !IsSubmitting &&
                                     !string.IsNullOrEmpty(_pin) &&
                                     _pin.Length >= 4;
            }
        }
        public bool IsSubmitPinEnabled
        {
            get => _isSubmitPinEnabled;
            set
            {
                if (_isSubmitPinEnabled != value)
                {
                    _isSubmitPinEnabled = value;
                    OnPropertyChanged(nameof(IsSubmitPinEnabled));
                }
            }
        }
        public bool IsSubmitting
        {
            get => _isSubmitting;
            set
            {
                if (_isSubmitting != value)
                {
                    _isSubmitting = value;
                    // The loading indicator follows the submitting state, so it is on exactly
                    // while a PIN lookup is pending.
                    ShowLoading = value;
                    OnPropertyChanged(nameof(IsSubmitting));
                }

                // Recomputed with the new value rather than the field, so clearing Pin before
                // setting IsSubmitting to false leaves the button disabled.
                IsSubmitPinEnabled = !value &&
                                     !string.IsNullOrEmpty(Pin) &&
                                     Pin.Length >= 4;
            }
        }

        public string AccessLockText
        {
            get => _accessLockText;
            set
            {
                if (_accessLockText != value)
                {
                    _accessLockText = value;
                    OnPropertyChanged(nameof(AccessLockText));
                    // The banner is shown only for non-empty text; null and "" both hide it.
                    ShowAccessLockText = !string.IsNullOrEmpty(_accessLockText);
                }
            }
        }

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

        public LoginMethod ActiveLoginMethod
        {
            get => _activeLoginMethod;
            set
            {
                if (_activeLoginMethod != value)
                {
                    _activeLoginMethod = value;
                    OnPropertyChanged(nameof(ActiveLoginMethod));
                    // SubTitle is rewritten only inside the change check, so assigning the value
                    // the field already holds leaves SubTitle as it was.
                    SubTitle = ActiveLoginMethod == LoginMethod.Touch ? "Enter your PIN or Touch your token to the USB sensor to login." : "Enter your PIN to login.";
                }
            }
        }
        public IAsyncRelayCommand SubmitPinCommand { get; }
        public ICommand LoginOptionsCommand { get; }
        public GateKeeperLoginPageViewModel(RootViewModel root)
        {
            _root = root;
            SubmitPinCommand = new AsyncRelayCommand(SubmitPinAsync);
            LoginOptionsCommand = new RelayCommand(OnLoginOptions);
        }

        /// <summary>
        /// Clears the entered PIN and submission state without touching subscriptions or the
        /// cancellation source.
        /// </summary>
        public void Reset()
        {
            Pin = string.Empty;
            IsSubmitPinEnabled = false;
            IsSubmitting = false;
        }
        public override async void Initialize()
        {
            CPLogHelper.Info("Initializing GateKeeperLoginPageViewModel.");

            // The token source must exist before the device events are subscribed below, since
            // their handlers read _cts.Token.
            _cts = new();
            _root.ResetCredentials();

            Pin = string.Empty;
            IsSubmitPinEnabled = false;
            IsSubmitting = false;
            AccessLockText = _root.AccessLockText;
            // With no client status yet, PIN-only login is assumed; RootPropertyChanged corrects
            // it once status arrives.
            ActiveLoginMethod = _root.ClientStatus?.ActiveLoginMethod ?? LoginMethod.Pin;
            _root.PropertyChanged += RootPropertyChanged;

            ShowCapsLockWarning = true;
            EventsDispatcher.TokenTouched += OnTokenTouched;
            EventsDispatcher.QuickUnlockDeviceAvailable += OnQuickUnlockDeviceAvailable;


            // Declared async void, so an exception from this subscription is not returned to the
            // caller.
            await DataProvider.Instance.SubscribeToEventsAsync();
            await Task.CompletedTask;
        }
        public override async void OnNavigatedFrom()
        {
            ShowLoading = false;
            _root.PropertyChanged -= RootPropertyChanged;
            EventsDispatcher.TokenTouched -= OnTokenTouched;
            EventsDispatcher.QuickUnlockDeviceAvailable -= OnQuickUnlockDeviceAvailable;

            // Unsubscribing comes first so no new device event starts after the source is
            // cancelled; cancelling makes pending device lookups end in the TaskCanceledException
            // branches.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;

            ShowCapsLockWarning = false;

            await Task.CompletedTask;
        }
        /// <summary>
        /// Reacts only to ClientStatus changes; a null status is ignored, so the banner and login
        /// method keep their last values.
        /// </summary>
        private void RootPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RootViewModel.ClientStatus))
            {
                var clientStatus = _root.ClientStatus;
                if (clientStatus == null)
                {
                    return;
                }

                AccessLockText = _root.AccessLockText;
                ActiveLoginMethod = clientStatus.ActiveLoginMethod;
            }
        }
        /// <summary>
        /// Drops the touch unless Touch login is active, the result succeeded with a device id, and
        /// no other touch lookup is pending. CredUI is true only in the Recovery scenario. A failed
        /// or empty lookup result only clears the busy flag, with no toast.
        /// </summary>
        private async void OnTokenTouched(Result<string> touchedTokenResult)
        {
            if (ActiveLoginMethod != LoginMethod.Touch)
            {
                CPLogHelper.Info("ActiveLoginMethod is not Touch. Ignoring TokenTouched event.");
                return;
            }

            if (touchedTokenResult == null || !touchedTokenResult.Succeeded || touchedTokenResult.Data == null)
            {
                CPLogHelper.Info("Invalid token touched result.");
                return;
            }

            if (_isTouchTokenSubmitting)
            {
                CPLogHelper.Info("Already processing a token touch. Ignoring subsequent event.");
                return;
            }

            _isTouchTokenSubmitting = true;

            CPBluetoothLoginDto cPBluetoothLoginDto = new()
            {
                CredUI = (_root.Usage == LoginScenario.Recovery),
                TouchedDeviceId = touchedTokenResult.Data
            };

            // The device id is masked before logging.
            CPLogHelper.Info($"Usage: {_root.Usage}, TouchedDeviceId: {cPBluetoothLoginDto.TouchedDeviceId.MaskSecret()}");

            try
            {
                var cpFindCredentialsResponseResult =
                    await APICalls.CPFindCredentialsBluetoothTouchLogin(cPBluetoothLoginDto, _root.SessionId, _cts.Token);

                if (cpFindCredentialsResponseResult != null && cpFindCredentialsResponseResult.Succeeded &&
                    cpFindCredentialsResponseResult.Data != null)
                {
                    await _root.RespondToFindCredentialsResponse(cpFindCredentialsResponseResult.Data, true);
                    return;
                }
            }
            catch (TaskCanceledException)
            {
                CPLogHelper.Warn($"OnTokenTouched canceled.");
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"Error in OnTokenTouched: {ex}");
            }
            finally
            {
                _isTouchTokenSubmitting = false;
            }
        }
        /// <summary>
        /// Quick unlock is taken only while PIN login is active. The local busy flag is checked
        /// before asking the root to mark the attempt, so an event dropped as a duplicate in-flight
        /// call does not use up that mark. Lookup failure handling matches OnTokenTouched.
        /// </summary>
        private async void OnQuickUnlockDeviceAvailable(Result<QuickUnlockObject> quickUnlockDeviceResult)
        {
            if (ActiveLoginMethod != LoginMethod.Pin)
            {
                CPLogHelper.Info("ActiveLoginMethod is not Pin. Ignoring QuickUnlockDeviceAvailable event.");
                return;
            }

            if (quickUnlockDeviceResult == null || !quickUnlockDeviceResult.Succeeded || quickUnlockDeviceResult.Data == null)
            {
                CPLogHelper.Info("Invalid QuickUnlock device result.");
                return;
            }

            if (_isQuickUnlockSubmitting)
            {
                CPLogHelper.Info("Already processing a QuickUnlock device. Ignoring subsequent event.");
                return;
            }

            if (!_root.TryMarkQuickUnlockAttempted())
            {
                CPLogHelper.Info("QuickUnlock already attempted for this device. Ignoring subsequent event.");
                return;
            }

            _isQuickUnlockSubmitting = true;

            CPBluetoothLoginDto cPBluetoothLoginDto = new()
            {
                CredUI = (_root.Usage == LoginScenario.Recovery),
                QuickUnlockDeviceId = quickUnlockDeviceResult.Data.DeviceIdentifier
            };

            CPLogHelper.Info($"Usage: {_root.Usage}, QuickUnlockDeviceId: {cPBluetoothLoginDto.QuickUnlockDeviceId.MaskSecret()}");

            try
            {
                var cpFindCredentialsResponseResult =
                    await APICalls.CPFindCredentialsBluetoothQuickReturnLogin(cPBluetoothLoginDto, _root.SessionId, _cts.Token);

                if (cpFindCredentialsResponseResult != null && cpFindCredentialsResponseResult.Succeeded &&
                    cpFindCredentialsResponseResult.Data != null)
                {
                    await _root.RespondToFindCredentialsResponse(cpFindCredentialsResponseResult.Data, true);
                    return;
                }
            }
            catch (TaskCanceledException)
            {
                CPLogHelper.Warn($"OnQuickUnlockDeviceAvailable canceled.");
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"Error in OnQuickUnlockDeviceAvailable: {ex}");
            }
            finally
            {
                _isQuickUnlockSubmitting = false;
            }
        }
        /// <summary>
        /// Guards against double submission, then sends the current PIN with CredUI set for the
        /// Recovery scenario. A failed result or any exception returns to the home page with an
        /// error toast.
        /// </summary>
        private async Task SubmitPinAsync()
        {
            if (IsSubmitting)
            {
                CPLogHelper.Info("SubmitPinCommand is already in progress.");
                return;
            }

            IsSubmitting = true;

            try
            {
                CPBluetoothLoginDto cPBluetoothLoginDto = new()
                {
                    CredUI = (_root.Usage == LoginScenario.Recovery),
                    Pin = Pin
                };

                // Only the PIN length is logged, 0 when the PIN is null.
                CPLogHelper.Info($"Usage: {_root.Usage}, PinLength={cPBluetoothLoginDto.Pin?.Length ?? 0}");

                // 🟢 Call Bluetooth API
                var cpFindCredentialsResponseResult = await APICalls.CPFindCredentialsBluetooth(cPBluetoothLoginDto, sessionId: -1);

                if (cpFindCredentialsResponseResult != null && cpFindCredentialsResponseResult.Succeeded &&
                    cpFindCredentialsResponseResult.Data != null)
                {
                    await _root.RespondToFindCredentialsResponse(cpFindCredentialsResponseResult.Data, false);
                    return;
                }

                CPLogHelper.Info($"Error in CPFindCredentialsBluetooth.");
                _root.ShowHomePage(new ToastMessage("An error occurred while submitting the PIN. Please try again.", ToastType.Error));
            }
            catch (Exception ex)
            {
                _root.ShowHomePage(new ToastMessage("An error occurred while submitting the PIN. Please try again.", ToastType.Error));
            }
            finally
            {
                // Clearing Pin before resetting IsSubmitting means the button ends disabled
                // whatever the outcome; focus is then handed back to the view.
                Pin = string.Empty;
                IsSubmitting = false;
                RequestFocus();
            }
        }
        private void OnLoginOptions(object obj)
        {
            _root.ShowLoginOptionsPage();
        }

        /// <summary>
        /// Set by the view; RequestFocus does nothing while it is null.
        /// </summary>
        public Action FocusRequested { get; set; }

        private void RequestFocus()
        {
            FocusRequested?.Invoke();
        }
    }
}
