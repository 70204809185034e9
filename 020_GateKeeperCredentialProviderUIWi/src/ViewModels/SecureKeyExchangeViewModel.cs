/*
 * Runs an optional secure key exchange for the device of the chosen credential before login
 * continues. All routes end in FinishSecureKeyExchange: success, API failure, a skipped
 * precondition, the skip button, the 120-unit timeout or an exception. FinishSecureKeyExchange
 * marks the chosen credential's DeviceSecured flag and calls SetChosenCredential(null, true) on
 * the root. The API is reached only when a chosen credential exists, it is not yet marked secured,
 * its device type is Halberd and the client status allows the exchange.
 */
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using GateKeeper.DataService.Windows;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class SecureKeyExchangeViewModel : TimeoutViewModelBase
    {
        private readonly RootViewModel _root;
        public ICommand SecureKeyExchangeCommand { get; }
        public ICommand SkipCommand { get; }
        public ICommand HomePageCommand => _root.HomePageCommand;
        /// <summary>
        /// Here the IsSubmitting setter only toggles the loading indicator. Stopping the countdown
        /// is done by SecureKeyExchangeAsync itself.
        /// </summary>
        private bool _isSubmitting = false;
        private string _displayName;

        public string DisplayName { get => _displayName; set { if (_displayName != value) { _displayName = value; OnPropertyChanged(nameof(DisplayName)); } } }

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
            }
        }

        public SecureKeyExchangeViewModel(RootViewModel root)
        {
            _root = root;
            SecureKeyExchangeCommand = new AsyncRelayCommand(SecureKeyExchangeAsync);
            SkipCommand = new AsyncRelayCommand(SkipSecureKeyExchange);
        }

        public override int TotalTime => 120;

        protected override async void InitializeWithTimeout()
        {
            // With no chosen credential the name is shown as an empty string.
            DisplayName = _root.ChosenCredential?.DisplayName ?? string.Empty;
            ShowUITimer = true;
            StartTimeout();
            await Task.CompletedTask;
        }

        protected override async void OnNavigatedFromWithTimeout()
        {
            ShowLoading = false;
            await Task.CompletedTask;
        }

        protected override async void OnTimeout()
        {
            _root.ShowToastMessage(new ToastMessage("Timeout occurred. Skipping securing token for now...", ToastType.Warning, 2));
            await FinishSecureKeyExchange();
        }

        /// <summary>
        /// The single exit of the page. Because DeviceSecured is set here whatever the outcome, a
        /// later run of SecureKeyExchangeAsync for the same credential takes the already-secured
        /// branch.
        /// </summary>
        private async Task FinishSecureKeyExchange()
        {
            if (_root.ChosenCredential != null)
            {
                _root.ChosenCredential.DeviceSecured = true; // Mark as secured
            }
            await _root.SetChosenCredential(null, true); // Proceed to credential check
        }

        private async Task SecureKeyExchangeAsync()
        {
            try
            {
                // Re-entry guard. It returns before the try block's flag changes, and the finally
                // block still clears IsSubmitting.
                if (IsSubmitting)
                {
                    return;
                }

                IsSubmitting = true;
                ShowUITimer = false;
                // Cancelling the countdown before any await keeps OnTimeout from firing in the
                // middle of the API call and finishing a second time.
                CancelTimeout();

                if (_root.ChosenCredential == null)
                {
                    CPLogHelper.Error("No chosen credential found in SecureKeyExchangeAsync.");
                    _root.ShowToastMessage(new ToastMessage("No chosen credential found. Skipping for now..", ToastType.Error, 2));
                    await FinishSecureKeyExchange();
                    return;
                }

                // Check if device is already secured
                if (_root.ChosenCredential!.DeviceSecured)
                {
                    CPLogHelper.Info("Device already secured. Skipping secure key exchange.");
                    await FinishSecureKeyExchange();
                    return;
                }

                // Check device type
                if (_root.ChosenCredential?.DeviceType != DeviceType.Halberd)
                {
                    CPLogHelper.Info("Device type is not Halberd. Skipping secure key exchange.");
                    await FinishSecureKeyExchange();
                    return;
                }

                if (!_root.ClientStatus.AllowSecureKeyExchange)
                {
                    CPLogHelper.Info("Secure key exchange is disabled in client status. Skipping secure key exchange.");
                    await FinishSecureKeyExchange();
                    return;
                }

                // CredUI is true only for the Unlock scenario. The device and user IDs come from
                // the chosen credential, and the session id is passed alongside.
                var response = await APICalls.CPUpdateSecureKey(new CPSecureKeyExchangeDto
                {
                    DeviceID = _root.ChosenCredential!.DeviceID,
                    UserID = _root.ChosenCredential!.UserID,
                    CredUI = _root.Usage == LoginScenario.Unlock,
                },
                _root.SessionId);
                // Two failure levels are handled. A failed call shows response.ErrorMessage, while
                // a successful call with missing or unsuccessful data shows data.Message. Either
                // falls back to a generic text.
                if (response.Succeeded)
                {
                    var data = response.Data;
                    if (data == null || !data.Success)
                    {
                        _root.ShowToastMessage(new ToastMessage()
                        {
                            Message = data?.Message ?? "Failed to update Secure Key...",
                            Type = ToastType.Error,
                            Timeout = 2,
                        });
                        await FinishSecureKeyExchange();
                        return;
                    }
                    await FinishSecureKeyExchange();
                    return;
                }
                _root.ShowToastMessage(new ToastMessage()
                {
                    Message = response.ErrorMessage ?? "Failed to update Secure Key...",
                    Type = ToastType.Error,
                    Timeout = 2,
                });
                await FinishSecureKeyExchange();
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"Exception in SecureKeyExchangeAsync: {ex.Message}");
                _root.ShowToastMessage(new ToastMessage("An error occurred during secure key exchange. Skipping for now..", ToastType.Error, 2));
                await FinishSecureKeyExchange();
            }
            finally
            {
                // Runs after FinishSecureKeyExchange has been awaited, so the loading state clears
                // only once the root has moved on or the exchange has thrown.
                IsSubmitting = false;
            }
        }

        private async Task SkipSecureKeyExchange()
        {
            // Sets the flag before FinishSecureKeyExchange, which sets it again, and then
            // continues the login without calling the API.
            _root.ChosenCredential!.DeviceSecured = true;
            _root.ShowToastMessage(new ToastMessage("Skipping securing token for now...", ToastType.Warning, 2));
            await FinishSecureKeyExchange();
        }

        public void Reset()
        {
            CPLogHelper.Info("Resetting securekeyExchange timer.");
            IsSubmitting = false;
            ShowUITimer = true;
            // Clears the submitting flag before restarting the countdown, so the exchange can be
            // started again.
            StartTimeout();
        }
    }
}
