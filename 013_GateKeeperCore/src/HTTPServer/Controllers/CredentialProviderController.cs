/*
 * Exposes HTTP endpoints for a credential provider client, where each action forwards request
 * values to the shared Manager.Instance singleton or its CredentialsManager and FailedLoginManager
 * and returns the result. Most actions wrap whatever the Manager returns in a 200 response, so
 * success or failure is carried in that body. Only FindUserByEmail and ConnectUser turn an outcome
 * into another status code, 404 and 400. GetStatus reads UserConnected and CurrentUser from the
 * Manager, so its user fields depend on Manager state that ConnectUser and DisconnectUser call
 * into.
 */
using GateKeeper.BLE;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.DBSecure.Models;
using GateKeeper.NFC;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Web.Http;

namespace GateKeeper.Core.HTTPServer.Controllers
{
    public class CredentialProviderController : ApiController
    {
        #region Connection

        [HttpGet]
        [Route("api/v3/CredentialProvider/Ping")]
        public async Task<IHttpActionResult> Ping(bool credUI)
        {
            // The credUI flag is passed through unchanged, and whatever CPPing returns becomes the
            // response body.
            return Ok(Manager.Instance.CPPing(credUI));
        }

        [HttpGet]
        [Route("api/v3/CredentialProvider/GetStatus")]
        public async Task<IHttpActionResult> GetStatus()
        {
            // Every field tolerates a missing component. A null Server reports ServerStatus.DOWN.
            // A null NFC makes the comparison null == READY, which gives false. A null
            // fingerCapture gives false. With no user connected, CurrentUser is never read, and
            // the user fields fall back to DeviceType -1, UserName String.Empty and IsOTP false.
            var status = new
            {
                ServerStatus = Manager.Instance.Server?.HubInfo.Status ?? ServerStatus.DOWN,
                IsAnyBluetoothReady = Manager.Instance.BLEAdaptersList.Count() > 0,
                IsFingerprintReady = Manager.Instance.fingerCapture != null,
                IsNFCReady = Manager.Instance.NFC?.CurrentReaderState == NFCController.NFCReaderState.READY,
                LoginType = Manager.Instance.ActiveLoginMethod,
                DefaultLogin = Manager.Instance.DefaultLogin,
                AccessLockState = Manager.Instance.CurrentSettings.AccessLockState,
                AccessLockCountsLeft =
                    Manager.Instance.CurrentSettings.AccessLockCountsLeft,
                AccessLockStartTime =
                    Manager.Instance.CurrentSettings.AccessLockStartTime,
                AccessLockEndTime =
                    Manager.Instance.CurrentSettings.AccessLockEndTime,
                UserRegistrationEnabled =
                    Manager.Instance.CurrentSettings.UserRegistrationEnabled,
                AuthenticatorTypes =
                    Manager.Instance.CurrentSettings.AuthenticatorTypes,
                UserConnected = Manager.Instance.UserConnected,
                DeviceType = Manager.Instance.UserConnected ?
                    (int)Manager.Instance.CurrentUser.DeviceType : -1,
                UserName = Manager.Instance.UserConnected ?
                    Manager.Instance.CurrentUser.UserName : String.Empty,
                IsOTP = Manager.Instance.UserConnected ?
                    Manager.Instance.CurrentUser.IsOTP : false
            };

            return Ok(status);
        }

        [HttpGet]
        public async Task<IHttpActionResult> FindUserByEmail(string email)
        {
            // A null lookup result becomes a 404 with no body, so the caller can tell an unknown
            // email apart from a found user.
            GKUser u = Manager.Instance.FindUserByEmail(email);
            if (u is null)
            {
                return NotFound();
            }
            else
            {
                // The response reports only whether a Secret exists, as HasOTPSecret computed from
                // Secret != null, and never the secret value itself.
                return Ok(new FindUserByEmailResponse()
                {
                    Email = u.Email,
                    ID = u.ID,
                    Name = u.Name,
                    OTPVerified = u.OTPVerified,
                    HasOTPSecret = u.Secret != null
                });
            }
        }

        [HttpPut]
        [Route("api/v3/CredentialProvider/FindSmartCard")]
        public async Task<IHttpActionResult> FindSmartCard(
            [FromBody] CPSmartCardLoginDto dto
        )
        {
            // Only Background and CredUI are read from the DTO here. Its Pin field is used by
            // FindCredentialsSmartCard, which takes the same DTO type.
            return Ok(Manager.Instance.CredentialsManager
                .FindSmartCard(dto.Background, dto.CredUI)
            );
        }

        [HttpPut]
        [Route("api/v3/CredentialProvider/ConnectUser")]
        public async Task<IHttpActionResult> ConnectUser(
            [FromBody] ConnectCredentialDto dto
        )
        {
            // The boolean from ConnectCredential maps to 200 or 400, neither with a body.
            // Arguments go in the order CredentialID, DeviceID, UserID, IsLogin.
            if (Manager.Instance.ConnectCredential(
                dto.CredentialID,
                dto.DeviceID,
                dto.UserID,
                dto.IsLogin
            ))
            {
                return Ok();
            }
            else
            {
                return BadRequest();
            }
        }

        [HttpGet]
        [Route("api/v3/CredentialProvider/DisconnectUser")]
        public async Task<IHttpActionResult> DisconnectUser()
        {
            // A 200 is returned once DisconnectUser returns. There is no check of whether a user
            // was connected beforehand.
            Manager.Instance.DisconnectUser();
            return Ok();
        }

        [HttpPut]
        public async Task<IHttpActionResult> ValidateAdminAccess(
            [FromBody] CPAdminOrRecoveryCodeAccessDto dto
        )
        {
            // This action shares CPAdminOrRecoveryCodeAccessDto with ValidateRecoveryCode. Here
            // the Password field is checked as an admin password, and the validation result
            // becomes the body.
            return Ok(Manager.Instance.CredentialsManager
                .ValidateAdminAccess(dto.Password)
            );
        }

        [HttpPut]
        public async Task<IHttpActionResult> ValidateRecoveryCode(
            [FromBody] CPAdminOrRecoveryCodeAccessDto dto
        )
        {
            // The same Password field is passed to ValidateRecoveryCode, so here it carries a
            // recovery code.
            return Ok(Manager.Instance.CredentialsManager
                .ValidateRecoveryCode(dto.Password)
            );
        }

        #endregion

        #region Credential Registration

        [HttpPut]
        [Route("api/v3/CredentialProvider/UpdateCredential")]
        public async Task<IHttpActionResult> UpdateCredential(
            [FromBody] CPUpdateCredentialDto dto
        )
        {
            // The credential is identified by CredentialID, and the update result is returned as
            // the body.
            return Ok(Manager.Instance.CredentialsManager
                .UpdateCredential(
                    dto.CredentialID,
                    dto.Credential
                )
            );
        }

        [HttpPut]
        [Route("api/v3/CredentialProvider/UpdatePin")]
        public async Task<IHttpActionResult> UpdatePin(
            [FromBody] CPUpdatePinDto dto
        )
        {
            // Argument order is DeviceID, OldPin, NewPin, and the result of UpdatePIN is returned
            // unchanged.
            return Ok(Manager.Instance.CredentialsManager
                .UpdatePIN(
                    dto.DeviceID,
                    dto.OldPin,
                    dto.NewPin
                )
            );
        }

        [HttpPut]
        [Route("api/v3/CredentialProvider/FindCredentialsBluetooth")]
        public async Task<IHttpActionResult> FindCredentialsBluetooth(
            [FromBody] CPBluetoothLoginDto dto
        )
        {
            // The Bluetooth path calls the general FindCredentials with the PIN plus the
            // Background and CredUI flags.
            return Ok(Manager.Instance.CredentialsManager
                .FindCredentials(
                    dto.Pin,
                    dto.Background,
                    dto.CredUI
                )
            );
        }

        [HttpPut]
        public async Task<IHttpActionResult> FindCredentialsWithOTP(
            [FromBody] CPValidateOTPDto dto
        )
        {
            // Unlike the other lookups, CredUI comes first here, followed by UserID and the OTP
            // Code.
            return Ok(Manager.Instance.CredentialsManager
                .FindCredentialsByOTPCode(
                    dto.CredUI,
                    dto.UserID,
                    dto.Code
                )
            );
        }

        [HttpPut]
        [Route("api/v3/CredentialProvider/FindCredentialsSmartCard")]
        public async Task<IHttpActionResult> FindCredentialsSmartCard(
            [FromBody] CPSmartCardLoginDto dto
        )
        {
            // Unlike FindSmartCard, this call uses the DTO's Pin and ignores Background.
            return Ok(Manager.Instance.CredentialsManager
                .FindCredentialsSmartCard(
                    dto.Pin,
                    dto.CredUI
                )
            );
        }

        [HttpGet]
        [Route("api/v3/CredentialProvider/ClearFailedLoginAttempts")]
        public async Task<IHttpActionResult> ClearFailedLoginAttempts()
        {
            // This runs on a parameterless GET and always answers 200 once the call returns.
            Manager.Instance.FailedLoginManager.ClearFailedLoginAttempts();
            return Ok();
        }

        #endregion
    }
}
