using System;
using System.Threading.Tasks;
using GateKeeper.CredentialProviderUI.Windows.Helpers;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    /// <summary>
    /// A credential that asks for its Windows password at each logon: the user types it, the root checks it and
    /// logs on with it, and a password that differs from the stored one is written back to the GateKeeper profile.
    /// </summary>
    public class VerifyPasswordPageViewModel : TimeoutViewModelBase
    {
        private readonly RootViewModel _root;
        private string _password;
        private bool _isSubmitEnabled;
        private bool _isSubmitting;

        public VerifyPasswordPageViewModel(RootViewModel root)
        {
            _root = root;
            SubmitPasswordCommand = new AsyncRelayCommand(SubmitPasswordAsync);
        }

        public override int TotalTime => 120;

        public string CredentialDisplay => _root.ChosenCredential == null ? "" : $"{_root.ChosenCredential.Credential?.Domain}\\{_root.ChosenCredential.Credential?.UserName}";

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
                // Recomputed on every set, even an unchanged one, so the button always follows
                // both the box and IsSubmitting.
                IsSubmitEnabled = !IsSubmitting && !string.IsNullOrEmpty(Password);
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
                // Submitting turns the button off whatever the box holds.
                IsSubmitEnabled = !value && !string.IsNullOrEmpty(Password);
                // The countdown stops during a submit so it cannot send the user home while the
                // root is logging on.
                if (_isSubmitting)
                {
                    CancelTimeout();
                    ShowUITimer = false;
                }
            }
        }

        public IAsyncRelayCommand SubmitPasswordCommand { get; }
        public IAsyncRelayCommand HomePageCommand => _root.HomePageCommand;

        protected override async void InitializeWithTimeout()
        {
            OnPropertyChanged(nameof(CredentialDisplay));
            // Each visit starts with an empty box and a fresh countdown.
            Password = string.Empty;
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
            _root.ShowHomePage(new ToastMessage("Password verification timed out. Please try again.", ToastType.Info, 2));
            await Task.CompletedTask;
        }

        private async Task SubmitPasswordAsync()
        {
            // A second press while a submit runs, an empty box or no chosen credential does
            // nothing.
            if (IsSubmitting || string.IsNullOrEmpty(Password) || _root.ChosenCredential?.Credential == null)
                return;
            IsSubmitting = true;
            try
            {
                // Compared before the overwrite below; afterwards the stored password equals the
                // typed one and the difference is lost.
                bool changed = Password != _root.ChosenCredential.Credential.Password;
                // The root logs on with the chosen credential, so the typed password is written
                // into it first.
                _root.ChosenCredential.Credential.Password = Password;
                await _root.HandleCredentialSubmission(changed);
            }
            catch (Exception ex)
            {
                // Any error sends the user home with its message for two seconds.
                _root.ShowHomePage(new ToastMessage("Error verifying password: " + ex.Message, ToastType.Error, 2));
            }
            finally
            {
                // The box is emptied whether the submit worked or not.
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
