/*
 * Collects a smartcard PIN and sends it with the root's session id to the smartcard
 * find-credentials API. A usable response is handed to the root's
 * RespondToFindCredentialsResponse; anything else sends the user home with a toast. The Pin and
 * IsSubmitting setters both recompute IsSubmitPinEnabled. Initialization subscribes to the root's
 * PropertyChanged to mirror AccessLockText, and leaving the page unsubscribes. After every
 * submission attempt the PIN is cleared and the view is asked to refocus.
 */
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using GateKeeper.DataService.Windows;
using System;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class SmartcardPinPageViewModel : TimeoutViewModelBase
    {
        private readonly RootViewModel _root;
        private string _displayName;
        private string _pin;
        private bool _isSubmitPinEnabled = false;
        private bool _isSubmitting = false;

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

                // Runs even when the value is unchanged. It needs a non-empty PIN of at least four
                // characters while nothing is submitting: "123" stays disabled and "1234" enables.
                IsSubmitPinEnabled = !IsSubmitting && !string.IsNullOrEmpty(_pin) && _pin.Length > 3;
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
                    ShowLoading = value;
                    OnPropertyChanged(nameof(IsSubmitting));
                }

                // Uses the incoming value, so setting the flag to true always disables submit.
                // Setting it to false re-enables submit only if the current PIN still qualifies.
                IsSubmitPinEnabled = !value && !string.IsNullOrEmpty(Pin) && Pin.Length > 3;
            }
        }

        public SmartcardPinPageViewModel(RootViewModel root)
        {
            _root = root;
            SubmitPinCommand = new AsyncRelayCommand(SubmitPinAsync);
        }

        public override int TotalTime => 60;

        protected override async void OnNavigatedFromWithTimeout()
        {
            ShowLoading = false;
            // Removes the handler added in InitializeWithTimeout. Otherwise the root's event would
            // keep calling into this page after it is left.
            _root.PropertyChanged -= RootPropertyChanged;
            ShowCapsLockWarning = false;
            await Task.CompletedTask;
        }

        protected override async void OnTimeout()
        {
            _root.ShowHomePage(new ToastMessage("Timed out. Returning to home screen.", ToastType.Info, 2));
            await Task.CompletedTask;
        }

        protected override async void InitializeWithTimeout()
        {
            CPLogHelper.Info($"SmartcardPinPageViewModel: InitializeWithTimeout called.");
            // The greeting text comes from the response's Message rather than from a credential.
            DisplayName = _root.FindCredentialsResponse!.Message ?? string.Empty;
            Pin = string.Empty;
            IsSubmitPinEnabled = false;
            // Clearing the PIN before IsSubmitting leaves submit disabled whichever order the
            // setters run in.
            IsSubmitting = false;

            StartTimeout();
            ShowUITimer = true;
            _root.PropertyChanged += RootPropertyChanged;
            ShowCapsLockWarning = true;
            await Task.CompletedTask;
        }

        private void RootPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RootViewModel.ClientStatus))
            {
                // A null status keeps the last lock text shown.
                if (_root.ClientStatus == null) return;

                AccessLockText = _root.AccessLockText;
            }
        }

        private string _accessLockText;
        /// <summary>
        /// Setting the text also derives ShowAccessLockText, which is true only when the text is
        /// non-empty.
        /// </summary>
        public string AccessLockText { get => _accessLockText; set { if (_accessLockText != value) { _accessLockText = value; OnPropertyChanged(nameof(AccessLockText)); ShowAccessLockText = !string.IsNullOrEmpty(_accessLockText); } } }
        private bool _showAccessLockText;
        public bool ShowAccessLockText { get => _showAccessLockText; set { if (_showAccessLockText != value) { _showAccessLockText = value; OnPropertyChanged(nameof(ShowAccessLockText)); } } }
        public void Reset()
        {
            Pin = string.Empty;
            IsSubmitPinEnabled = false;
            IsSubmitting = false;
        }

        public IAsyncRelayCommand SubmitPinCommand { get; }
        public IAsyncRelayCommand HomePageCommand => _root.HomePageCommand;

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
                // Background is false and CredUI is true only in the Unlock scenario.
                var loginDto = new CPSmartCardLoginDto
                {
                    Pin = _pin,
                    CredUI = _root.Usage == CredentialProviderCommon.Windows.Enums.LoginScenario.Unlock,
                    Background = false,
                };

                // Logs only the PIN length, never its digits.
                CPLogHelper.Info($"Usage={_root.Usage}, PinLength={loginDto.Pin?.Length ?? 0}");

                // PIN page is only visible when a smartcard is attached, so we login with smartcard directly here.
                var response = await APICalls.CPFindCredentialsSmartCard(loginDto, _root.SessionId);

                // All three conditions must hold before the root gets the data; a null response is
                // treated the same as a failed call.
                if (response != null && response.Succeeded && response.Data != null)
                {
                    await _root.RespondToFindCredentialsResponse(response.Data, false);
                }
                else
                {
                    CPLogHelper.Info("Error in CPFindCredentialsSmartCard");
                    _root.ShowHomePage(new ToastMessage("An error occurred while submitting the PIN. Please try again.", ToastType.Error, 2));
                }
                // The returns in try and catch still run the finally block below.
                return;
            }
            catch (Exception ex)
            {
                CPLogHelper.Info($"Error during PIN submission: {ex.Message}");

                _root.ShowHomePage(new ToastMessage("An error occurred while submitting the PIN.", ToastType.Error, 2));
                return;
            }
            finally
            {
                // Clears the PIN after every attempt, whether it succeeded or failed. Because
                // IsSubmitting is still true at that point, submit stays disabled until the flag
                // is cleared on the next line.
                Pin = string.Empty;
                IsSubmitting = false;
                RequestFocus();
            }
        }

        /// <summary>
        /// Set by the view; RequestFocus invokes it at the end of each submission.
        /// </summary>
        public Action? FocusRequested { get; set; }

        private void RequestFocus()
        {
            FocusRequested?.Invoke();
        }
    }
}
