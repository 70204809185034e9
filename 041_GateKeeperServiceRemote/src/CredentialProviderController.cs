/*
 * Credential-provider endpoints on explicit attribute routes under api/v3/CredentialProvider.
 * Unlike the token-based controllers, calls here are keyed by an integer sessionId query value.
 * That value goes straight to ClientAPI.ExecuteAPI, together with the body DTO and the target name
 * CredentialProviderController. There is no try/catch, so a throw from ExecuteAPI is left to Web
 * API's own error handling rather than an explicit 500.
 */
using System.Threading.Tasks;
using System.Web.Http;
using GateKeeper.Common;
using GateKeeper.Native.Windows;

namespace GateKeeper.Service.Remote
{
    public class CredentialProviderController : ApiController
    {
        /// <summary>
        /// Answers in-process and never calls ExecuteAPI. A successful reply therefore shows only
        /// that this HTTP host is up, not that anything behind ExecuteAPI is reachable.
        /// </summary>
        [System.Web.Http.HttpGet, System.Web.Http.Route("api/v3/CredentialProvider/Ping")]
        public async Task<IHttpActionResult> Ping()
        {
            return Ok(new CPUpdateResponse()
            {
                Success = true,
                Message = "remote"
            });
        }

        /// <summary>
        /// sessionId has no default and is not in the route template. A request that omits it from
        /// the query is not matched to this action.
        /// </summary>
        [System.Web.Http.HttpGet, System.Web.Http.Route("api/v3/CredentialProvider/GetStatus")]
        public async Task<IHttpActionResult> GetStatus(int sessionId)
        {
            return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialProviderController", "GetStatus", sessionId));

        }

        /// <summary>
        /// FindUserByEmail, ConnectUser, DisconnectUser and FindSmartCard accept their parameters
        /// but return 404 on every call.
        /// </summary>
        [System.Web.Http.HttpGet, System.Web.Http.Route("api/v3/CredentialProvider/FindUserByEmail")]
        public async Task<IHttpActionResult> FindUserByEmail(string email, int sessionId)
        {
            return NotFound();
        }

        [System.Web.Http.HttpPut, System.Web.Http.Route("api/v3/CredentialProvider/ConnectUser")]
        public IHttpActionResult ConnectUser()
        {
            return NotFound();
        }

        [System.Web.Http.HttpGet, System.Web.Http.Route("api/v3/CredentialProvider/DisconnectUser")]
        public IHttpActionResult DisconnectUser()
        {
            return NotFound();
        }

        /// <summary>
        /// Binds the same CPSmartCardLoginDto as FindCredentialsSmartCard below, but only the
        /// latter passes it on.
        /// </summary>
        [System.Web.Http.HttpPut, System.Web.Http.Route("api/v3/CredentialProvider/FindSmartCard")]
        public IHttpActionResult FindSmartCard([FromBody]CPSmartCardLoginDto dto)
        {
            return NotFound();
        }

        /// <summary>
        /// ValidateAdminAccess and ValidateRecoveryCode bind the same
        /// CPAdminOrRecoveryCodeAccessDto shape. Only the target action name passed on differs.
        /// </summary>
        [System.Web.Http.HttpPut, System.Web.Http.Route("api/v3/CredentialProvider/ValidateAdminAccess")]
        public async Task<IHttpActionResult> ValidateAdminAccess([FromBody]CPAdminOrRecoveryCodeAccessDto dto, int sessionId)
        {
            return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialProviderController", "ValidateAdminAccess", sessionId, dto));
        }

        [System.Web.Http.HttpPut, System.Web.Http.Route("api/v3/CredentialProvider/ValidateRecoveryCode")]
        public async Task<IHttpActionResult> ValidateRecoveryCode([FromBody]CPAdminOrRecoveryCodeAccessDto dto, int sessionId)
        {
            return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialProviderController", "ValidateRecoveryCode", sessionId, dto));
        }
        
        [System.Web.Http.HttpPut, System.Web.Http.Route("api/v3/CredentialProvider/UpdateCredential")]
        public async Task<IHttpActionResult> UpdateCredential([FromBody]CPUpdateCredentialDto dto, int sessionId)
        {
            return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialProviderController", "UpdateCredential", sessionId, dto));
        }

        [System.Web.Http.HttpPut, System.Web.Http.Route("api/v3/CredentialProvider/UpdatePin")]
        public async Task<IHttpActionResult> UpdatePin([FromBody]CPUpdatePinDto dto, int sessionId)
        {
            return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialProviderController", "UpdatePin", sessionId, dto));

        }

        /// <summary>
        /// The FindCredentials* actions differ only in the body shape they bind and in the target
        /// name. Each passes sessionId first and the DTO second.
        /// </summary>
        [System.Web.Http.HttpPut, System.Web.Http.Route("api/v3/CredentialProvider/FindCredentialsBluetooth")]
        public async Task<IHttpActionResult> FindCredentialsBluetooth([FromBody]CPBluetoothLoginDto dto, int sessionId)
        {
            return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialProviderController", "FindCredentialsBluetooth", sessionId, dto));

        }

        [System.Web.Http.HttpPut, System.Web.Http.Route("api/v3/CredentialProvider/FindCredentialsWithOTP")]
        public async Task<IHttpActionResult> FindCredentialsWithOTP([FromBody]CPValidateOTPDto dto, int sessionId)
        {
            return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialProviderController", "FindCredentialsWithOTP", sessionId, dto));

        }

        [System.Web.Http.HttpPut, System.Web.Http.Route("api/v3/CredentialProvider/FindCredentialsSmartCard")]
        public async Task<IHttpActionResult> FindCredentialsSmartCard([FromBody]CPSmartCardLoginDto dto, int sessionId)
        {
            return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialProviderController", "FindCredentialsSmartCard", sessionId, dto));
        }
    }
}
