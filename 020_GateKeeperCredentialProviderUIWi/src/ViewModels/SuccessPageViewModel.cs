/*
 * Shows the display name and the domain-and-user of the credential the root has chosen, under a
 * 60-second countdown. When the countdown ends, the root returns to the home page with an info
 * toast.
 */
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using System;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class SuccessPageViewModel : TimeoutViewModelBase
    {
        private readonly RootViewModel _root;

        public string DisplayName => _root.ChosenCredential == null ? "" : _root.ChosenCredential.DisplayName ?? "";

        public string CredentialDisplay =>
            _root.ChosenCredential == null ? "" : $"{_root.ChosenCredential.Credential.Domain}\\{_root.ChosenCredential.Credential.UserName}";
        public SuccessPageViewModel(RootViewModel root)
        {
            _root = root;
        }

        public override int TotalTime => 60;

        protected override async void InitializeWithTimeout()
        {
            CPLogHelper.Info($"SuccessPageViewModel initialized.");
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
            _root.ShowHomePage(new ToastMessage("Operation timed out. Returning to home page.", ToastType.Info, 2));
            await Task.CompletedTask;
        }

        /// <summary>
        /// Delegates to the root's command, so this page and the root share the same home-page
        /// action.
        /// </summary>
        public IAsyncRelayCommand HomePageCommand => _root.HomePageCommand;
    }
}
