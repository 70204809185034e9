/*
 * Presents the alternative login and registration choices and enables each one according to
 * whether the session is remote and what the root's client status allows. Each option command's
 * can-execute check reads a matching flag, and the flag setters invalidate the command so the
 * buttons follow. The flags are computed when the page is entered and recomputed whenever the root
 * raises a ClientStatus change. The subscription is removed on navigating away. A timeout, started
 * on entry, returns to the home page with an info toast.
 */
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class LoginOptionsPageViewModel : TimeoutViewModelBase
    {
        private readonly RootViewModel _root;
        private bool _smartcardEnabled;
        private bool _otpEnabled;
        private bool _registrationEnabled;
        private bool _registerTokenEnabled;
        private bool _registerPhoneAppEnabled;
        private bool _resetPinEnabled;
        /// <summary>
        /// Starts true so Bluetooth is offered before InitializeWithTimeout runs; afterwards only
        /// the remote check sets it.
        /// </summary>
        private bool _bluetoothEnabled = true;
        private bool _isRemote;
        private bool _showAdvancedOptions;
        public AsyncRelayCommand BluetoothCommand { get; }
        public AsyncRelayCommand SmartcardCommand { get; }
        public AsyncRelayCommand EmailOtpCommand { get; }
        public AsyncRelayCommand AdminAccessLoginCommand { get; }
        public AsyncRelayCommand RecoveryCodeLoginCommand { get; }
        public AsyncRelayCommand RegistrationCommand { get; }
        public AsyncRelayCommand RegisterTokenCommand { get; }
        public AsyncRelayCommand RegisterPhoneAppCommand { get; }
        public AsyncRelayCommand ResetPinCommand { get; }
        public AsyncRelayCommand ShowAdvancedOptionsCommand { get; }
        /// <summary>
        /// Setting this flag does not invalidate BluetoothCommand, unlike the Smartcard, OTP and
        /// registration setters below.
        /// </summary>
        public bool BluetoothEnabled
        {
            get => _bluetoothEnabled;
            set
            {
                if (_bluetoothEnabled != value)
                {
                    _bluetoothEnabled = value;
                    OnPropertyChanged(nameof(BluetoothEnabled));
                }
            }
        }
        public bool SmartcardEnabled
        {
            get => _smartcardEnabled;
            set
            {
                if (_smartcardEnabled != value)
                {
                    _smartcardEnabled = value;
                    OnPropertyChanged(nameof(SmartcardEnabled));
                    SmartcardCommand.InvalidateCommand();
                }
            }
        }
        public bool OtpEnabled
        {
            get => _otpEnabled;
            set
            {
                if (_otpEnabled != value)
                {
                    _otpEnabled = value;
                    OnPropertyChanged(nameof(OtpEnabled));
                    EmailOtpCommand.InvalidateCommand();
                }
            }
        }
        public bool RegistrationEnabled
        {
            get => _registrationEnabled;
            set
            {
                if (_registrationEnabled != value)
                {
                    _registrationEnabled = value;
                    OnPropertyChanged(nameof(RegistrationEnabled));
                    RegistrationCommand.InvalidateCommand();
                }
            }
        }
        public bool RegisterTokenEnabled
        {
            get => _registerTokenEnabled;
            set
            {
                if (_registerTokenEnabled != value)
                {
                    _registerTokenEnabled = value;
                    // Like the properties above, this invalidates its command so the button
                    // follows the flag.
                    OnPropertyChanged(nameof(RegisterTokenEnabled));
                    RegisterTokenCommand.InvalidateCommand();
                }
            }
        }
        public bool RegisterPhoneAppEnabled
        {
            get => _registerPhoneAppEnabled;
            set
            {
                if (_registerPhoneAppEnabled != value)
                {
                    _registerPhoneAppEnabled = value;
                    OnPropertyChanged(nameof(RegisterPhoneAppEnabled));
                    RegisterPhoneAppCommand.InvalidateCommand();
                }
            }
        }
        /// <summary>
        /// Setting this flag raises PropertyChanged only and does not invalidate ResetPinCommand.
        /// </summary>
        public bool ResetPinEnabled
        {
            get => _resetPinEnabled;
            set
            {
                if (_resetPinEnabled != value)
                {
                    _resetPinEnabled = value;
                    OnPropertyChanged(nameof(ResetPinEnabled));
                }
            }
        }
        public bool IsRemote
        {
            get => _isRemote;
            set
            {
                if (_isRemote != value)
                {
                    _isRemote = value;
                    OnPropertyChanged(nameof(IsRemote));
                }
            }
        }
        public bool ShowAdvancedOptions
        {
            get => _showAdvancedOptions;
            set
            {
                if (_showAdvancedOptions != value)
                {
                    _showAdvancedOptions = value;
                    OnPropertyChanged(nameof(ShowAdvancedOptions));
                }
            }
        }
        /// <summary>
        /// Seven commands get a can-execute check that reads their flag; admin access, recovery
        /// code and the advanced-options toggle are always available.
        /// </summary>
        public LoginOptionsPageViewModel(RootViewModel root)
        {
            _root = root;

            BluetoothCommand = new AsyncRelayCommand(OnBluetooth, _ => BluetoothEnabled);
            SmartcardCommand = new AsyncRelayCommand(OnSmartcard, _ => SmartcardEnabled);
            EmailOtpCommand = new AsyncRelayCommand(OnEmailOtp, _ => OtpEnabled);
            AdminAccessLoginCommand = new AsyncRelayCommand(OnAdminAccessLogin);
            RecoveryCodeLoginCommand = new AsyncRelayCommand(OnRecoveryCodeLogin);
            RegistrationCommand = new AsyncRelayCommand(OnRegistration, _ => RegistrationEnabled);
            RegisterTokenCommand = new AsyncRelayCommand(OnRegisterToken, _ => RegisterTokenEnabled);
            RegisterPhoneAppCommand = new AsyncRelayCommand(OnRegisterPhoneApp, _ => RegisterPhoneAppEnabled);
            ResetPinCommand = new AsyncRelayCommand(OnResetPin, _ => ResetPinEnabled);
            ShowAdvancedOptionsCommand = new AsyncRelayCommand(OnShowAdvancedOptions);
        }
        /// <summary>
        /// The total time handed to the timeout base class for this page: 60.
        /// </summary>
        public override int TotalTime => 60;
        /// <summary>
        /// ResetCredentials and StartTimeout run before the flags are set. Worked cases: a remote
        /// session gets only OTP, admin access and recovery code, whatever the client status. A
        /// local session with a null status gets Bluetooth and reset PIN. A local session whose
        /// status has the Email flag also gets OTP.
        /// </summary>
        protected override async void InitializeWithTimeout()
        {
            _root.ResetCredentials();
            StartTimeout();

            ShowAdvancedOptions = false;
            // The advanced panel starts collapsed on every entry, and the countdown is shown.
            ShowUITimer = true;

            IsRemote = _root.IsRemote;

            BluetoothEnabled = !IsRemote;

            // OTP is the one option a remote session always gets; a local session needs the Email
            // authenticator flag.
            OtpEnabled = IsRemote || (_root.ClientStatus != null &&
                              _root.ClientStatus.AuthenticatorTypes.HasFlag(AuthenticatorType.Email));

            SmartcardEnabled = _root.ClientStatus != null &&
                               _root.ClientStatus.AuthenticatorTypes.HasFlag(AuthenticatorType.TracerSmartcard) &&
                               !IsRemote;

            RegistrationEnabled = _root.ClientStatus != null && _root.ClientStatus.UserRegistrationEnabled &&
                                  !IsRemote;
            // Token and phone-app registration both follow the same DeviceRegistrationEnabled
            // switch.
            RegisterTokenEnabled = _root.ClientStatus != null && _root.ClientStatus.DeviceRegistrationEnabled &&
                                   !IsRemote;
            RegisterPhoneAppEnabled = _root.ClientStatus != null &&
                                      _root.ClientStatus.DeviceRegistrationEnabled &&
                                      !IsRemote;

            ResetPinEnabled = (!IsRemote);

            // Subscribed last, after the initial flags are set, and removed in
            // OnNavigatedFromWithTimeout.
            _root.PropertyChanged += RootPropertyChanged;

            await Task.CompletedTask;
        }
        /// <summary>
        /// Collapses the advanced panel and hides the loading indicator so the next visit starts
        /// clean.
        /// </summary>
        protected override async void OnNavigatedFromWithTimeout()
        {
            ShowLoading = false;
            ShowAdvancedOptions = false;

            _root.PropertyChanged -= RootPropertyChanged;

            await Task.CompletedTask;
        }
        protected override async void OnTimeout()
        {
            _root.ShowHomePage(new ToastMessage("Selection timed out. Returning to home page", ToastType.Info));
            await Task.CompletedTask;
        }
        /// <summary>
        /// Recomputes every flag except BluetoothEnabled, using the IsRemote value captured on
        /// entry. A null status is ignored, so the last flags stay in force.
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

                SmartcardEnabled = clientStatus.AuthenticatorTypes.HasFlag(AuthenticatorType.TracerSmartcard) &&
                                   !IsRemote;
                // Same rule as on entry: Email authenticator or a remote session.
                OtpEnabled = clientStatus.AuthenticatorTypes.HasFlag(AuthenticatorType.Email) ||
                IsRemote;
                RegistrationEnabled = clientStatus.UserRegistrationEnabled && !IsRemote;
                RegisterTokenEnabled = clientStatus.DeviceRegistrationEnabled && !IsRemote;
                RegisterPhoneAppEnabled = clientStatus.DeviceRegistrationEnabled && !IsRemote;
                ResetPinEnabled = !IsRemote;
            }
        }
        /// <summary>
        /// Each handler below only asks the root to show one page; this one opens the PIN and token
        /// login page.
        /// </summary>
        private void OnBluetooth(object obj)
        {
            _root.ShowGateKeeperLoginPage();
        }
        private void OnSmartcard(object obj)
        {
            _root.ShowSmartcardScanPage();
        }
        private void OnEmailOtp(object obj)
        {
            _root.ShowEmailPage();
        }
        private void OnAdminAccessLogin(object obj)
        {
            _root.ShowAdminAccessLoginPage();
        }
        private void OnRecoveryCodeLogin(object obj)
        {
            _root.ShowRecoveryCodePage();
        }
        private void OnRegistration(object obj)
        {
            _root.ShowRegistrationPage();
        }
        private void OnRegisterToken(object obj)
        {
            _root.ShowRegisterTokenPage();
        }
        private void OnRegisterPhoneApp(object obj)
        {
            _root.ShowRegisterPhoneAppPage();
        }
        private void OnResetPin(object obj)
        {
            _root.ShowResetPinPage();
        }
        /// <summary>
        /// Flips the panel each time; entry and navigating away reset it to collapsed.
        /// </summary>
        private void OnShowAdvancedOptions(object obj)
        {
            ShowAdvancedOptions = !ShowAdvancedOptions;
        }
    }
}
