using System;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.ViewModels;
using GateKeeper.DataService.Windows;

namespace GateKeeper.CredentialProviderUI.Windows.Helpers
{
    /// <summary>
    /// The one-time-code steps that the registration, token and PIN-reset pages share: the user found by e-mail, a
    /// code that the hub e-mails or that the authenticator app shows, and the service's check of that code.
    /// </summary>
    public class OtpVerificationHelper : ViewModelBase
    {
        private readonly RootViewModel _root;
        private bool _isEmailOtp;
        private string _otpCode;

        public OtpVerificationHelper(RootViewModel root)
        {
            _root = root;
        }

        /// <summary>
        /// Whether the hub e-mails the code; otherwise the user reads it from the authenticator app.
        /// </summary>
        public bool IsEmailOtp
        {
            get => _isEmailOtp;
            set
            {
                _isEmailOtp = value;
                OnPropertyChanged(nameof(IsEmailOtp));
            }
        }

        public string OtpCode
        {
            get => _otpCode;
            set
            {
                _otpCode = value;
                OnPropertyChanged(nameof(OtpCode));
            }
        }

        public override void Initialize()
        {
            IsEmailOtp = true;
            OtpCode = string.Empty;
        }

        public override void OnNavigatedFrom()
        {
        }

        /// <summary>
        /// The user with this e-mail, or null after a toast saying why not.
        /// </summary>
        public async Task<CPFindUserByEmailResponse> GetUserByEmailAsync(string email)
        {
            if (!EmailHelper.IsValidEmail(email))
            {
                _root.ShowToastMessage(new ToastMessage("Invalid email format", ToastType.Error));
                return null;
            }

            CPLogHelper.Info($"Email submitted: {CommonUtilities.MaskSecret(email)}");
            var response = await APICalls.CPFindUserByEmail(email, _root.SessionId);
            if (response?.Succeeded == true && response.Data != null)
                return response.Data;

            CPLogHelper.Warn("Error in CPFindUserByEmail::" + response?.ErrorMessage);
            _root.ShowToastMessage(new ToastMessage("Invalid Email or you are not an authorized user for this computer. Please contact your administrator.", ToastType.Error));
            return null;
        }

        public async Task<bool> SendOtpViaEmailAsync(Guid userId)
        {
            var response = await APICalls.CPRequestOtpViaHub(new CPRequestOtpViaHubDto { UserID = userId, Method = (int)OtpMethod.Email }, _root.SessionId);
            if (response?.Succeeded == true)
            {
                _root.ShowToastMessage(new ToastMessage("A code was sent to your email.", ToastType.Info));
                return true;
            }

            CPLogHelper.Warn("Error in CPRequestOtpViaHub::" + response?.ErrorMessage);
            _root.ShowToastMessage(new ToastMessage(response?.ErrorMessage ?? "Failed to send the code. Please try again.", ToastType.Error));
            return false;
        }

        /// <summary>
        /// Whether the service accepts OtpCode for the user; a refused code is cleared.
        /// </summary>
        public async Task<bool> ValidateOtpAsync(Guid userId)
        {
            var response = await APICalls.CPValidateOtpCode(new CPValidateOTPDto { UserID = userId, Code = OtpCode }, _root.SessionId);
            if (response?.Succeeded == true && response.Data?.Success == true)
                return true;

            OtpCode = string.Empty;
            _root.ShowToastMessage(new ToastMessage("The code entered is invalid. Please try again.", ToastType.Error));
            return false;
        }
    }
}
