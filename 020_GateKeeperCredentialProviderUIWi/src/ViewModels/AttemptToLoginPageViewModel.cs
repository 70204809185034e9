/*
 * Shows the display name of the credential chosen on the root while the inherited timeout runs,
 * and returns home with an info toast when it expires.
 */
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using System;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class AttemptToLoginPageViewModel : TimeoutViewModelBase
    {
        private readonly RootViewModel _root;

        /// <summary>
        /// Empty string when no credential has been chosen.
        /// </summary>
        public string DisplayName => _root.ChosenCredential == null ? "" : _root.ChosenCredential.DisplayName;

        public AttemptToLoginPageViewModel(RootViewModel root)
        {
            _root = root;
        }

        public override int TotalTime => 60;
        protected override async void InitializeWithTimeout()
        {
            CPLogHelper.Info("AttemptToLoginPageViewModel initialized.");
            // The timer is shown and the countdown restarted on every visit to the page.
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
            _root.ShowHomePage(new ToastMessage("Timed out... Returning to home.", ToastType.Info, 2));
            await Task.CompletedTask;
        }
    }
}
