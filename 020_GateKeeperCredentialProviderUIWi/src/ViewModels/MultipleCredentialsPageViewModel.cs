/*
 * Lists the credentials carried by the root view model's find-credentials response, lets the user
 * pick one, and passes the pick back to the root. Each time the page initializes, the base class's
 * timeout hook clears the submitting state, rebuilds the display list, preselects the first entry
 * and starts a 60-unit countdown. If the countdown expires, the root returns to the home page with
 * a toast. Submitting is guarded against re-entry and against having no selection. IsSubmitting
 * disables the button and stops the countdown before the root's SetChosenCredential is awaited.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    // View Model for each credential display item
    public class CredentialDisplayItem
    {
        public CPFindCredentialsResponseCredential Credential { get; set; }
        /// <summary>
        /// Filled in by InitializeCredentialsList: plain "Domain\UserName", or prefixed with
        /// "DisplayName: " when the list spans more than one UserID.
        /// </summary>
        public string DisplayString { get; set; }
    }

    public class MultipleCredentialsPageViewModel : TimeoutViewModelBase
    {
        private RootViewModel _root;
        private ObservableCollection<CredentialDisplayItem> _credentialsCollection;
        /// <summary>
        /// Holds the same list object as the root's response, since the assignment copies only the
        /// reference.
        /// </summary>
        private List<CPFindCredentialsResponseCredential> _credentials;
        private CredentialDisplayItem? _selectedCredential;
        private string _displayName;
        private bool _isSubmitting;
        private bool _isSubmitEnabled;

        public ObservableCollection<CredentialDisplayItem> CredentialsCollection
        {
            get => _credentialsCollection;
            set
            {
                if (_credentialsCollection != value)
                {
                    _credentialsCollection = value;
                    OnPropertyChanged(nameof(CredentialsCollection));
                }
            }
        }

        public List<CPFindCredentialsResponseCredential> Credentials
        {
            get => _credentials;
            set
            {
                if (_credentials != value)
                {
                    _credentials = value;
                    OnPropertyChanged(nameof(Credentials));
                }
            }
        }

        public CredentialDisplayItem? SelectedCredential
        {
            get => _selectedCredential;
            set
            {
                if (_selectedCredential != value)
                {
                    _selectedCredential = value;
                    OnPropertyChanged(nameof(SelectedCredential));
                }
            }
        }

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
                // Runs on every set, even when the value is unchanged, so the submit button always
                // mirrors the submitting flag.
                IsSubmitEnabled = !_isSubmitting;

                // Setting the flag to true stops the countdown and hides the timer. Setting it
                // back to false restarts neither; only InitializeWithTimeout calls StartTimeout
                // again.
                if (_isSubmitting)
                {
                    CancelTimeout();
                    ShowUITimer = false;
                }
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

        public IAsyncRelayCommand SubmitCredentialCommand { get; }
        public IAsyncRelayCommand HomePageCommand => _root.HomePageCommand;

        public MultipleCredentialsPageViewModel(RootViewModel root)
        {
            _root = root;
            // Submit stays disabled until InitializeCredentialsList has a list to choose from.
            IsSubmitEnabled = false;
            SubmitCredentialCommand = new AsyncRelayCommand(SubmitCredential);
        }

        public override int TotalTime => 60;

        protected override async void InitializeWithTimeout()
        {
            // Clearing IsSubmitting first re-enables the button and leaves the timer alone; the
            // list is built before StartTimeout so the countdown starts on a filled page.
            IsSubmitting = false;
            ShowUITimer = true;
            InitializeCredentialsList();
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
            _root.ShowHomePage(new ToastMessage("Selection timed out. Returning to previous screen.", ToastType.Info, 2));
            await Task.CompletedTask;
        }

        private void InitializeCredentialsList()
        {
            Credentials = _root.FindCredentialsResponse.Credentials; // CPFindCredentialsResponse.Credentials
            // Compares every entry's UserID with the first one's. UserIDs 5, 5, 7 give true; 5, 5
            // give false. An empty list gives false without First being called.
            bool multipleUsers = Credentials.Any(x => x.UserID != Credentials.First().UserID);
            CredentialsCollection = new ObservableCollection<CredentialDisplayItem>(
                Credentials.Select(c => new CredentialDisplayItem
                {
                    Credential = c,
                    DisplayString = multipleUsers ? $"{c.DisplayName}: {c.Credential.Domain}\\{c.Credential.UserName}" :
                    $"{c.Credential.Domain}\\{c.Credential.UserName}",
                })
            );
            // Raises the notification unconditionally, on top of the one the setter raises when
            // the reference changes.
            OnPropertyChanged(nameof(CredentialsCollection));

            // Preselects the first entry so the user can submit without touching the list.
            if (CredentialsCollection.Any())
            {
                SelectedCredential = CredentialsCollection.First();
            }

            if (multipleUsers)
            {
                DisplayName = $"Multiple users found. Please select your credential.";
            }
            else
            {
                // This branch reads the first item, so it needs at least one credential in the
                // list.
                DisplayName = $"Hello, {CredentialsCollection.First().Credential.DisplayName}";
            }

            IsSubmitEnabled = true;
        }


        private async Task SubmitCredential()
        {
            // A second invocation while one is awaiting returns early and only logs.
            if (IsSubmitting)
            {
                CPLogHelper.Info("SubmitCredentialCommand is already in progress.");
                return;
            }

            // Shows a toast and leaves the page as it is. The countdown keeps running because
            // IsSubmitting was never set.
            if (SelectedCredential == null)
            {
                CPLogHelper.Warn("No credential selected for submission.");
                _root.ShowToastMessage(new ToastMessage("No credential selected. Please select a credential to continue.", ToastType.Warning, 2));
                return;
            }

            // Set before the await so the button is disabled and the countdown is cancelled while
            // the root handles the choice.
            IsSubmitting = true;
            try
            {
                // Step 1: set the chosen credential and proceed to credential check
                await _root.SetChosenCredential(SelectedCredential.Credential, false);
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"Error submitting credential{ex.Message}");
                // Only the failure path clears the flag. After a successful call the button stays
                // disabled until the page initializes again.
                IsSubmitting = false;
            }
        }
    }
}
