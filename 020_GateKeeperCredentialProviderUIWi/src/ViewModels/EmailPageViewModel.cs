/*
 * Asks for an email address and looks the user up through the find-user-by-email API with the root
 * session id. On success it stores the response on the root and moves to the OTP page; otherwise
 * it shows an error toast and stays. While shown, it listens to the root's PropertyChanged so the
 * access-lock notice follows ClientStatus changes; Initialize subscribes and OnNavigatedFrom
 * unsubscribes, so the two must stay paired or handlers pile up across visits. Every submission
 * ends with the field cleared, and a separate command opens the login options page.
 */
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Views;
using GateKeeper.DataService.Windows;
using HandyControl.Tools.Command;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class EmailPageViewModel : ViewModelBase
    {
        #region Private Fields
        private readonly RootViewModel _root;
        private string _email;
        private bool _isSubmitEmailEnabled;
        private bool _isSubmitting;
        private string _accessLockText;
        private bool _showAccessLockText;
        #endregion
        #region Properties


        public string Email
        {
            get => _email;
            set
            {
                if (_email != value)
                {
                    _email = value;
                    OnPropertyChanged(nameof(Email));
                }
                // Example: "a@b" enables submit but "ab" does not; the only check is for '@', not
                // full address syntax.
                IsSubmitEmailEnabled = !IsSubmitting && !string.IsNullOrEmpty(_email) && _email.Contains("@");
            }
        }

        public IAsyncRelayCommand SubmitEmailCommand { get; }

        public bool IsSubmitEmailEnabled
        {
            get => _isSubmitEmailEnabled;
            set
            {
                if (_isSubmitEmailEnabled != value)
                {
                    _isSubmitEmailEnabled = value;
                    OnPropertyChanged(nameof(IsSubmitEmailEnabled));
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
                    ShowLoading = value; // Show loading indicator when submitting
                    OnPropertyChanged(nameof(IsSubmitting));
                }
                // Uses the incoming value instead of the field; the result is the same because the
                // field was just set.
                IsSubmitEmailEnabled = !value && !string.IsNullOrEmpty(Email) && Email.Contains("@");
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
                    // Visibility follows the text only when the text actually changes, and a null
                    // or empty text hides the notice.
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

        public ICommand LoginOptionsCommand { get; }
        #endregion


        #region Constructor

        public EmailPageViewModel(RootViewModel root)
        {
            // A null root throws at construction instead of on first use.
            _root = root ?? throw new ArgumentNullException(nameof(root));

            SubmitEmailCommand = new AsyncRelayCommand(SubmitEmailAsync);
            LoginOptionsCommand = new RelayCommand((object obj) => OnLoginOptions(obj));
            // Set through the field, so construction raises no Email change notification.
            _email = string.Empty;
            IsSubmitEmailEnabled = false;
        }
        #endregion
        #region Methods
        public override async void Initialize()
        {
            CPLogHelper.Info("Initializing EmailPageViewModel");
            // The root's ResetCredentials runs on every visit, before any email is entered.
            _root.ResetCredentials();
            Email = string.Empty;
            IsSubmitting = false;
            IsSubmitEmailEnabled = false;
            // Subscribe to root property changes
            _root.PropertyChanged += RootPropertyChanged;
            // Read once here because the handler reacts only to later ClientStatus changes.
            AccessLockText = _root.AccessLockText;

            await Task.CompletedTask;
        }

        public override async void OnNavigatedFrom()
        {
            // Unsubscribe from root property changes
            _root.PropertyChanged -= RootPropertyChanged;
            ShowLoading = false;
            await Task.CompletedTask;
        }


        private void RootPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RootViewModel.ClientStatus))
            {
                // A null status leaves the current notice in place.
                if (_root.ClientStatus == null)
                    return;
                AccessLockText = _root.AccessLockText;
            }
        }

        private async Task SubmitEmailAsync()
        {
            if (IsSubmitting)
            {
                CPLogHelper.Info("SubmitEmailCommand is already in progress");
                return; // Prevent multiple submissions
            }
            IsSubmitting = true;

            // The address reaches the log only through MaskSecret.
            CPLogHelper.Info($"Email submitted: {CommonUtilities.MaskSecret(Email)}");
            try
            {
                Result<CPFindUserByEmailResponse>? response = await APICalls.CPFindUserByEmail(Email, _root.SessionId);
                if(response?.Succeeded == true)
                {
                    // Proceed to Email verification
                    _root.FindUserByEmailResponse = response.Data;
                    // The lookup data is stored on the root before the OTP page is shown.
                    _root.ShowOTPPage();
                }
                else
                {
                    // A failed or null response logs the error text and keeps the user on this
                    // page.
                    CPLogHelper.Warn("Error in CPFindUserByEmail::"+ response?.ErrorMessage);
                    _root.ShowToastMessage(new ToastMessage("Invalid Email or you are not an authorized user for this computer. Please contact your administrator.", ToastType.Error, 5));
                }
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"Error in CPFindUserByEmail::{ex}");
                _root.ShowToastMessage(new ToastMessage("Error validating Email. Please try again.", ToastType.Error, 5));
            }
            finally
            {
                // IsSubmitting is cleared before Email, so the last enable check sees an empty
                // address and leaves submit disabled.
                IsSubmitting = false;
                Email = string.Empty; // Reset email after submission
            }
        }

        private void OnLoginOptions(object obj)
        {
            _root.ShowLoginOptionsPage();
        }
        #endregion
    }
}
