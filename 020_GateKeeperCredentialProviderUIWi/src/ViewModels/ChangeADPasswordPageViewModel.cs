/*
 * Takes a new password and its confirmation for the chosen credential and passes the new password
 * to the root's HandleChangePasswordSubmission. NewPassword, ConfirmPassword and IsSubmitting each
 * recompute IsSubmitEnabled with the same rule, so the button follows whichever one changed last.
 * The inherited timeout starts in InitializeWithTimeout and in ResetPage. On expiry or on an
 * exception the page goes home with a toast, and after every attempt both fields are cleared.
 */
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using System;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class ChangeADPasswordPageViewModel : TimeoutViewModelBase
    {
        private readonly RootViewModel _root;
        private string _newPassword;
        private string _confirmPassword;
        private bool _isSubmitEnabled;
        private bool _isSubmitting;

        public string NewPassword
        {
            get => _newPassword;
            set
            {
                if (_newPassword != value)
                {
                    _newPassword = value;
                    OnPropertyChanged(nameof(NewPassword));
                }

                // Enabled only for a non-empty, ordinally equal pair with no submission running:
                // "abc"/"abc" enables it, while "abc"/"abd" or ""/"" do not.
                IsSubmitEnabled = !string.IsNullOrEmpty(NewPassword) && string.Equals(NewPassword, ConfirmPassword) && !IsSubmitting;

            }
        }

        public string ConfirmPassword
        {
            get => _confirmPassword;
            set
            {
                if (_confirmPassword != value)
                {
                    _confirmPassword = value;
                    OnPropertyChanged(nameof(ConfirmPassword));
                }
                IsSubmitEnabled = !string.IsNullOrEmpty(NewPassword) && string.Equals(NewPassword, ConfirmPassword) && !IsSubmitting;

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
                    // Drives the shared loading indicator; this setter does not cancel the
                    // countdown, so it keeps running during a submission.
                    ShowLoading = value;
                    OnPropertyChanged(nameof(IsSubmitting));
                }

                IsSubmitEnabled = !string.IsNullOrEmpty(NewPassword) && string.Equals(NewPassword, ConfirmPassword) && !IsSubmitting;

            }
        }

        /// <summary>
        /// Formats Domain\UserName. It is empty when no credential has been chosen, and null parts
        /// concatenate as empty strings.
        /// </summary>
        public string CredentialDisplay => _root.ChosenCredential == null ? "" : _root?.ChosenCredential?.Credential?.Domain + "\\" + _root?.ChosenCredential?.Credential?.UserName ;

        #region Command
        public IAsyncRelayCommand SubmitChangeADPasswordCommandAsync { get; }
        public IAsyncRelayCommand HomePageCommand { get { return _root.HomePageCommand; } }

        #endregion Command


        #region Constructor & Initialization
        public ChangeADPasswordPageViewModel(RootViewModel root)
        {
            _root = root;
            SubmitChangeADPasswordCommandAsync = new AsyncRelayCommand(SubmitChangeADPasswordAsync);
        }

        public override int TotalTime => 60;
        /// <summary>
        /// Both fields are cleared before the countdown starts, so a revisit begins with an empty
        /// form.
        /// </summary>
        protected override async void InitializeWithTimeout()
        {
            NewPassword = string.Empty;
            ConfirmPassword = string.Empty;
            IsSubmitEnabled = false;
            IsSubmitting = false;
            ShowUITimer = true;
            StartTimeout();
            ShowCapsLockWarning = true;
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
            // The toast is built with an initializer, so no duration argument is passed, unlike
            // the other pages' timeout toasts.
            _root.ShowHomePage(new ToastMessage
            {
                Message = "Timeout expired. Returning to home page.",
                Type = ToastType.Info
            });
            await Task.CompletedTask;
        }
        #endregion Constructor & Initialization


        #region Logics
        private async void SubmitChangeADPasswordAsync(object obj)
        {
            if (IsSubmitting)
                return;
            try
            {
                // Checks the enable rule again at execution time, using != for the equality test.
                if (string.IsNullOrEmpty(NewPassword) || NewPassword != ConfirmPassword)
                {
                    _root.ShowToastMessage(new ToastMessage
                    {
                        Message = "Passwords do not match or are empty.",
                        Type = ToastType.Error
                    });
                    IsSubmitting = false;
                    // This return still runs finally, so a mismatch also clears both fields and,
                    // if the page is current, restarts the countdown.
                    return;
                }
                IsSubmitting = true;
                // Any navigation after the change is left to the root; IsSubmitting stays true
                // until finally.
                await _root.HandleChangePasswordSubmission(NewPassword);
            }
            catch (Exception)
            {
                _root.ShowHomePage(new ToastMessage
                {
                    Message = "An error occurred while changing the password. Please try again.",
                    Type = ToastType.Error
                });
            }
            finally
            {
                // Both password fields are always cleared after an attempt, so no password is kept
                // on the page; the countdown restarts only while this page is still shown.
                if (_root.CurrentPageViewModel == this)
                {
                    ResetPage();
                }
                else
                {
                    NewPassword = string.Empty;
                    ConfirmPassword = string.Empty;
                    IsSubmitting = false;
                }
            }
        }

        /// <summary>
        /// IsSubmitEnabled is not set directly here; clearing NewPassword already makes the rule
        /// false.
        /// </summary>
        public void ResetPage()
        {
            NewPassword = string.Empty;
            ConfirmPassword = string.Empty;
            IsSubmitting = false;
            ShowUITimer = true;
            StartTimeout();
        }
        #endregion
    }
}
