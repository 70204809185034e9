using GateKeeper.Common;
using System.Linq;

namespace GateKeeper.Core.Util
{
    /// <summary>
    /// Maps the service's answers to the CP* types the credential providers read.
    /// </summary>
    public static class CredentialProviderMapper
    {
        public static CPUpdateResponse ToCP(this CPPingResponse ping)
        {
            // A ping always maps to success. The licence message takes precedence over Message.
            return new CPUpdateResponse { Success = true, Message = ping.LicenseMessage ?? ping.Message };
        }

        public static CPUpdateResponse ToCP(this UpdateResponse response)
        {
            return new CPUpdateResponse { Success = response.Success, Message = response.Message };
        }

        public static CPFindCredentialsResponse ToCP(this FindCredentialsResponse response)
        {
            return new CPFindCredentialsResponse
            {
                ResponseCode = response.ResponseCode,
                Message = response.Message,
                Help = response.Help,
                SuperUser = response.SuperUser,
                Credentials = response.Credentials.Select(c => new CPFindCredentialsResponseCredential
                {
                    UserID = c.UserID,
                    CredentialID = c.CredentialID,
                    DeviceID = c.DeviceID,
                    IsLogin = c.IsLogin,
                    IsOtp = c.IsOtp,
                    DisplayName = c.DisplayName,
                    Credential = c.Credential,
                    DeviceType = c.DeviceType,
                    DeviceSecured = c.DeviceSecured,
                    PINExpired = c.PINExpired,
                    RequirePassword = c.RequirePassword,
                    IsKiosk = c.IsKiosk,
                    PhoneAppRegistered = c.PhoneAppRegistered,
                    PhoneAppRegistrationPromptDate = c.PhoneAppRegistrationPromptDate
                }).ToList()
            };
        }

        public static CPLsaValidatorResponse ToCP(this LsaValidatorResponse response)
        {
            // The status codes pass through unchanged for the logon screen to map.
            return new CPLsaValidatorResponse { NtStatus = response.NtStatus, SubStatus = response.SubStatus };
        }

        public static CPTokenOwnershipResponse ToCP(this TokenOwnershipResponse response)
        {
            return new CPTokenOwnershipResponse
            {
                ID = response.ID,
                UserID = response.UserID,
                DeviceID = response.DeviceID,
                DeviceType = response.DeviceType,
                SerialNumber = response.SerialNumber
            };
        }

        public static CPFindUserByEmailResponse ToCP(this FindUserByEmailResponse response)
        {
            return new CPFindUserByEmailResponse
            {
                ID = response.ID,
                Email = response.Email,
                Name = response.Name,
                OTPVerified = response.OTPVerified,
                HasOTPSecret = response.HasOTPSecret
            };
        }
    }
}
