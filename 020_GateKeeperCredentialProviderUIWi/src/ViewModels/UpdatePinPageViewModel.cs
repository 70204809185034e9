/*
 * Lets the user change the PIN of the chosen credential's device within 120 seconds. The current
 * PIN, new PIN and confirmation feed a validation rule that every setter recomputes, and the
 * submit command sends them to the service. A successful update clears the credential's
 * expired-PIN flag and passes control back to the root through SetChosenCredential. A service
 * failure shows an error toast and keeps the page, while an exception returns to the home page.
 * While shown, the page follows the root's ClientStatus changes to keep the access-lock text
 * current, and it unsubscribes when left.
 */
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using GateKeeper.DataService.Windows;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class UpdatePinPageViewModel : TimeoutViewModelBase
    {
        private readonly RootViewModel _root;
        private string _displayName;

        private string _pin;
        private string _newPin;
        private string _confirmPin;

        private bool _isSubmitting;
        private bool _isSubmitPinEnabled;
        private string _accessLockText;
        private bool _showAccessLockText;

        #region PropertyBinding

        public string DisplayName
        {
            get => _displayName;
            set
            {
                if (_displayName != value)
                {
                    _displayName = value;
                    OnPropertyChanged(nameof(DisplayName));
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
                // Each setter passes its incoming value in place of its own property and
                // recomputes even for an unchanged value.
                IsSubmitPinEnabled = SubmitPinButtonValidation(IsSubmitting, value, NewPin, ConfirmPin);
            }
        }
        public string NewPin
        {
            get => _newPin;
            set
            {
                if (_newPin != value)
                {
                    _newPin = value;
                    OnPropertyChanged(nameof(NewPin));
                }
                IsSubmitPinEnabled = SubmitPinButtonValidation(IsSubmitting, Pin, value, ConfirmPin);
            }
        } 
        public string ConfirmPin
        {
            get => _confirmPin;
            set
            {
                if (_confirmPin != value)
                {
                    _confirmPin = value;
                    OnPropertyChanged(nameof(ConfirmPin));
                }
                IsSubmitPinEnabled = SubmitPinButtonValidation(IsSubmitting, Pin, NewPin, value);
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
                    ShowLoading = value;
                    OnPropertyChanged(nameof(IsSubmitting)); 
                }
                IsSubmitPinEnabled = SubmitPinButtonValidation(value, Pin, NewPin, ConfirmPin);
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
        /// Example: old "1234", new "5678", confirm "5678" enables submit. An old PIN of "123" is
        /// too short. A confirm of "5679" fails the match. The confirmation gets no length check of
        /// its own, since it must equal the new PIN.
        /// </summary>
        private bool SubmitPinButtonValidation(bool isSubmitting, string pin, string newPin, string confirmPin)
        {
            return
                !isSubmitting &&
                !string.IsNullOrEmpty(pin) &&
                !string.IsNullOrEmpty(newPin) &&
                pin.Length > 3 &&
                newPin.Length > 3 &&
                newPin == confirmPin;
        }
        #endregion
        public IAsyncRelayCommand SubmitPinCommand { get; }
        public IAsyncRelayCommand HomePageCommand => _root.HomePageCommand;
        public UpdatePinPageViewModel(RootViewModel root)
        {
            _root = root;
            // SubmitPinAsync takes no parameter, so the parameterless command overload is used.
            SubmitPinCommand = new AsyncRelayCommand(SubmitPinAsync);
        }
        
        public override int TotalTime => 120;

        protected override async void InitializeWithTimeout()
        {
            // Requires a chosen credential; a null DisplayName shows as empty.
            DisplayName = _root.ChosenCredential.DisplayName ?? string.Empty;
            Pin = string.Empty;
            NewPin = string.Empty;
            ConfirmPin = string.Empty;
            IsSubmitting = false;
            IsSubmitPinEnabled = false;
            ShowUITimer = true;
            StartTimeout();

            // Subscribed on every initialization and removed in OnNavigatedFromWithTimeout, so the
            // handler is active only while this page is shown.
            _root.PropertyChanged += RootPropertyChanged;
            AccessLockText = _root.AccessLockText;
            ShowCapsLockWarning = true;
            await Task.CompletedTask;
        }
        
        protected override async void OnNavigatedFromWithTimeout()
        {
            ShowLoading = false;
            ShowCapsLockWarning = false;
            _root.PropertyChanged -= RootPropertyChanged;
            await Task.CompletedTask;
        }

        private void RootPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(_root.ClientStatus))
            {
                if(_root.ClientStatus == null)
                    return;

                AccessLockText = _root.AccessLockText;
            }
        }

        protected override async void OnTimeout()
        {
            _root.ShowHomePage(new ToastMessage("PIN update timed out. Please try again.", ToastType.Info, 2));
            await Task.CompletedTask;
        }

        private async Task SubmitPinAsync()
        {
            try
            {
                if (IsSubmitting)
                    return;

                // Set before validation, so the button is disabled and loading shown during the
                // check and the service call. Unlike the password page, this does not stop the
                // countdown.
                IsSubmitting = true;

                // Only the new and confirmation values are rechecked here. A mismatch shows a
                // toast and keeps the entered values.
                if (string.IsNullOrEmpty(ConfirmPin) || string.IsNullOrEmpty(NewPin) || NewPin != ConfirmPin)
                {
                    _root.ShowToastMessage(new ToastMessage("PINs do not match or are empty. Please try again.", ToastType.Error, 2));
                    IsSubmitting = false;
                    return;
                }
                
                    // The device ID comes from the chosen credential. CredUI is true only in the
                    // change-password scenario.
                    var dto = new CPUpdatePinDto
                    {
                        DeviceID = _root.ChosenCredential.DeviceID,
                        OldPin = Pin,
                        NewPin = NewPin,
                        CredUI = _root.Usage == LoginScenario.ChangePassword
                    };
                // Only the masked device ID and the PIN lengths are logged, never the PIN values.
                CPLogHelper.Info($"Usage={_root.Usage}, DeviceID={CommonUtilities.MaskSecret(dto.DeviceID)}, OldPinLength={dto.OldPin?.Length ?? 0}, NewPinLength={dto.NewPin?.Length ?? 0}");
                var res = await APICalls.CPUpdatePin(dto, _root.SessionId);
                // There are two levels of failure. A failed call reports the result's
                // ErrorMessage. A successful call with null data or Success false reports the
                // data's message or a default text.
                if (res.Succeeded)
                {
                    var data = res.Data;
                    if (data == null || !data.Success)
                    {
                        _root.ShowToastMessage(new ToastMessage
                        {
                            Message = data?.Message ?? "Failed to update PIN",
                            Type = ToastType.Error,
                            Timeout = 2
                        });
                        return;
                    }

                    // This is the only path that completes the update; every other branch leaves
                    // the page open for another try.
                    await FinishPinUpdate();
                }
                else
                {
                    _root.ShowToastMessage(new ToastMessage(res.ErrorMessage ?? "Failed to update PIN", ToastType.Error, 2));
                    return;
                }
            }
            catch (Exception ex)
            {
                CPLogHelper.Error("Exception in SubmitPinAsync: " + ex.Message);
                // Exceptions return to the home page, whereas service failures stay here with a
                // toast.
                _root.ShowHomePage(new ToastMessage("An unexpected error occurred while updating the PIN.", ToastType.Error, 2));
            }
            finally
            {
                // Always clears submitting, which re-enables the button if the fields still pass
                // validation. The entered PINs are not cleared.
                IsSubmitting = false;
            }
        }

        private async Task FinishPinUpdate()
        {
            // The flag is cleared on the credential object while the root still references it,
            // before the root is told to drop the chosen credential.
            _root.ChosenCredential.PINExpired = false;
            await _root.SetChosenCredential(null, true);// Clear chosen credential after successful update
        }

        /// <summary>
        /// Clears all three PIN fields, turns submitting off and restarts the full 120-second
        /// countdown with the timer visible.
        /// </summary>
        public void ResetUpdatePin()
        {
            CPLogHelper.Info("Resetting updatePin fields and timer.");
            Pin = string.Empty;
            NewPin = string.Empty;
            ConfirmPin = string.Empty;
            IsSubmitting = false;
            IsSubmitPinEnabled = false;
            ShowUITimer = true;
            StartTimeout();
        }
    }
}
