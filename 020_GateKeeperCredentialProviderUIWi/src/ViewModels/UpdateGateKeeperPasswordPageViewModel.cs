/*
 * Lets the user enter a new password for the credential the root has chosen, under a 60-second
 * countdown. Each setter for username, domain and password recomputes the submit-enabled flag.
 * IsSubmitting drives the loading indicator and, when turned on, stops the countdown and hides the
 * timer. On submit, the fields are written into the chosen credential (only the password for kiosk
 * credentials) and the root handles the submission. Afterwards the password is always cleared, and
 * the page resets with a new countdown only if it is still the root's current page.
 */
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using System;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class UpdateGateKeeperPasswordPageViewModel : TimeoutViewModelBase
    {
        private readonly RootViewModel _root;
        private string _password;
        private string _username;
        private string _domain;
        private bool _isKiosk;
        private bool _isSubmitEnabled;
        private bool _isSubmitting;


        #region Properties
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
                // Recomputed on every set, even when the value is unchanged, so the button also
                // reflects the current IsSubmitting state.
                IsSubmitEnabled = !IsSubmitting && !string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Domain);
            }
        }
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
                IsSubmitEnabled = !IsSubmitting && !string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Domain);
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
                IsSubmitEnabled = !IsSubmitting && !string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Domain);
            }
        }
        public bool IsKiosk
        {
            get => _isKiosk;
            set
            {
                if (_isKiosk != value)
                {
                    _isKiosk = value;
                    OnPropertyChanged(nameof(IsKiosk));
                }
            }
        }

        private string _title = "Update GateKeeper Password";
        public string Title
        {
            get => _title;
            set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        public bool IsSubmitEnabled
        {
            get => _isSubmitEnabled;
            set
            {
                if(_isSubmitEnabled != value)
                {
                    _isSubmitEnabled = value;
                    OnPropertyChanged(nameof(IsSubmitEnabled));
                }
            }
        }
        /// <summary>
        /// The enable flag uses the incoming value. Turning submitting on cancels the countdown and
        /// hides the timer; turning it off does not restart them, which is left to ResetPage.
        /// </summary>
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
                IsSubmitEnabled = !value && !string.IsNullOrEmpty(Password) &&  !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Domain);
                if(_isSubmitting)
                {
                    CancelTimeout();
                    ShowUITimer = false;
                }
            }
        }
        #endregion

        public IAsyncRelayCommand SubmitUpdateGKPasswordCommandAsync { get; }
        public IAsyncRelayCommand HomePageCommand => _root.HomePageCommand;
        public UpdateGateKeeperPasswordPageViewModel(RootViewModel root)
        {
            _root = root;
            SubmitUpdateGKPasswordCommandAsync = new AsyncRelayCommand((obj) => SubmitUpdateGKPasswordAsync(obj));
        }

        public override int TotalTime => 60;

        protected override async void OnNavigatedFromWithTimeout()
        {
            ShowLoading = false;
            ShowCapsLockWarning = false;
            await Task.CompletedTask;
        }

        protected override async void InitializeWithTimeout()
        {
            // Reads the root's ChosenCredential without a null check, so a credential must be
            // chosen before this page is initialized.
            IsKiosk = _root.ChosenCredential.IsKiosk;
            Title = IsKiosk ? "UPDATE KIOSK ACCOUNT" : "UPDATE YOUR CREDENTIAL";
            Username = _root.ChosenCredential.Credential.UserName;
            Domain = _root.ChosenCredential.Credential.Domain;
            Password = string.Empty;
            IsSubmitEnabled = false;
            IsSubmitting = false;
            ShowCapsLockWarning = true;

            StartTimeout();
            ShowUITimer = true;
            await Task.CompletedTask; 
        }

        protected override async void OnTimeout()
        {
            _root.ShowHomePage(new ToastMessage("Password update timed out. Please try again.", ToastType.Info, 2));
            await Task.CompletedTask;
        }

        private async Task SubmitUpdateGKPasswordAsync( object obj)
        {
            // This return sits outside the try, so a second submit leaves the running one's
            // password and flag untouched.
            if (IsSubmitting)
                return;
            try
            {
                // Missing fields send the user to the home page with an error toast; the finally
                // block still runs afterwards.
                if(string.IsNullOrEmpty(Password) || string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Domain))
                {
                    _root.ShowHomePage(new ToastMessage("Please fill in all fields.", ToastType.Error, 2));
                    IsSubmitting = false;
                    return;
                }

                IsSubmitting = true;

                // Kiosk credentials keep their stored username and domain; only the password is
                // copied.
                if (!IsKiosk)
                {  
                    _root.ChosenCredential.Credential.Password = Password;
                    _root.ChosenCredential.Credential.UserName = Username;
                    _root.ChosenCredential.Credential.Domain = Domain;
                }
                else
                {
                    _root.ChosenCredential.Credential.Password = Password;
                }
                await _root.HandleCredentialSubmission(true);
            }
            catch (Exception ex)
            {
                // Any exception from the submission becomes a home-page error toast carrying the
                // exception's message.
                _root.ShowHomePage(new ToastMessage("Error updating password: " + ex.Message, ToastType.Error, 2));
            }
            finally
            {
                // Runs on success and on error. It clears the password and turns submitting off;
                // the countdown restarts only while this page is still shown.
                if (_root.CurrentPageViewModel == this)
                {
                    ResetPage();
                }
                else
                {
                    // When another page is already current, the password and flag are cleared but
                    // the countdown is not restarted.
                    Password = string.Empty;
                    IsSubmitting = false;
                }
            }
        }

        /// <summary>
        /// Clears the password, turns submitting off (which re-evaluates the button) and restarts
        /// the full 60-second countdown with the timer visible.
        /// </summary>
        public void ResetPage()
        {
            Password = string.Empty;
            IsSubmitting = false;
            ShowUITimer = true;
            StartTimeout();
        }

    }
}
