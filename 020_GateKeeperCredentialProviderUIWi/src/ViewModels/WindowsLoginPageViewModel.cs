using System;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.CredentialProviderUI.Windows.Helpers;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    /// <summary>
    /// A Windows logon with a user name, domain and password typed in, reached after admin access or a recovery
    /// code; the root checks the password and logs on with it.
    /// </summary>
    public class WindowsLoginPageViewModel : TimeoutViewModelBase
    {
        private readonly RootViewModel _root;
        private string _username;
        private string _domain;
        private string _password;
        private bool _isSubmitEnabled;
        private bool _isSubmitting;

        public WindowsLoginPageViewModel(RootViewModel root)
        {
            _root = root;
            SubmitCredentialCommand = new AsyncRelayCommand(SubmitCredentialAsync);
        }

        public override int TotalTime => 120;

        public string Username
        {
            get => _username;
            set
            {
                if (_username != value)
                {
                    _username = value;
                    OnPropertyChanged(nameof(Username));
                }
                UpdateSubmitEnabled();
            }
        }

        public string Domain
        {
            get => _domain;
            set
            {
                if (_domain != value)
                {
                    _domain = value;
                    OnPropertyChanged(nameof(Domain));
                }
                UpdateSubmitEnabled();
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                if (_password != value)
                {
                    _password = value;
                    OnPropertyChanged(nameof(Password));
                }
                UpdateSubmitEnabled();
            }
        }

        public bool IsSubmitEnabled
        {
            get => _isSubmitEnabled;
            set
            {
                if (_isSubmitEnabled != value)
                {
                    _isSubmitEnabled = value;
                    OnPropertyChanged(nameof(IsSubmitEnabled));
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
                // Submitting turns the button off whatever the fields hold.
                UpdateSubmitEnabled();
                // The countdown stops during a submit so it cannot send the user home while the
                // root is logging on.
                if (_isSubmitting)
                {
                    CancelTimeout();
                    ShowUITimer = false;
                }
            }
        }

        public IAsyncRelayCommand SubmitCredentialCommand { get; }
        public IAsyncRelayCommand HomePageCommand => _root.HomePageCommand;

        /// <summary>
        /// All three fields must be filled and no submit may be running.
        /// </summary>
        private void UpdateSubmitEnabled() =>
            IsSubmitEnabled = !IsSubmitting && !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Domain) && !string.IsNullOrEmpty(Password);

        protected override async void InitializeWithTimeout()
        {
            Username = string.Empty;
            // The domain starts as the machine's enrollment domain; the user may change it.
            Domain = MachineDomainUtilities.GetEnrollmentDomain();
            Password = string.Empty;
            // The password was just emptied, so the button stays off after this reset.
            IsSubmitting = false;
            ShowCapsLockWarning = true;
            ShowUITimer = true;
            StartTimeout();
            await Task.CompletedTask;
        }

        protected override async void OnNavigatedFromWithTimeout()
        {
            ShowLoading = false;
            ShowCapsLockWarning = false;
            await Task.CompletedTask;
        }

        protected override async void OnTimeout()
        {
            _root.ShowHomePage(new ToastMessage("Timed out... Returning to home.", ToastType.Info, 2));
            await Task.CompletedTask;
        }

        private async Task SubmitCredentialAsync()
        {
            // A run while the button is off does nothing, which also covers any empty field.
            if (IsSubmitting || !IsSubmitEnabled)
                return;
            IsSubmitting = true;
            try
            {
                // The fields go to the root as typed; the root checks the password and logs on.
                await _root.HandleWindowsLoginSubmission(Username, Domain, Password);
            }
            catch (Exception ex)
            {
                // Any error sends the user home with its message for two seconds.
                _root.ShowHomePage(new ToastMessage("Error logging in: " + ex.Message, ToastType.Error, 2));
            }
            finally
            {
                // Only the password is wiped; user name and domain stay for another try.
                Password = string.Empty;
                IsSubmitting = false;
                // The countdown starts again only while this page is still shown.
                if (_root.CurrentPageViewModel == this)
                {
                    ShowUITimer = true;
                    StartTimeout();
                }
            }
        }
    }
}
