using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.DataService.Windows
{
    /// <summary>
    /// The static name the clients call: each call goes to the service's pipe through
    /// ApiCallsNamedPipe. The older HTTP calls are kept as APICallsHttp.
    /// </summary>
    public static class APICalls
    {
        /// <summary>
        /// One pipe client serves the whole process, made when the class is first used; every
        /// method below forwards to it with its arguments unchanged.
        /// </summary>
        private static readonly IApiCalls Api = new ApiCallsNamedPipe();

        /// <summary>
        /// An optional token is passed on as given, null included.
        /// </summary>
        public static Task<Result<ConnectedUser>> GetUser(string token = null) => Api.GetUser(token);
        /// <summary>
        /// Calls with no token parameter take none from the caller.
        /// </summary>
        public static Task<Result> ConnectUser(string pin) => Api.ConnectUser(pin);
        public static Task<Result> UpdateUser(UpdateUserDto dto) => Api.UpdateUser(dto);
        public static Task<Result<string>> GetRecoveryCode(string pin) => Api.GetRecoveryCode(pin);
        public static Task<Result<FindCredentialsInfo>> FindCredentials(string pin) => Api.FindCredentials(pin);
        public static Task<Result<GateKeeperUser>> FindUserByEmail(string email) => Api.FindUserByEmail(email);
        /// <summary>
        /// The user's ID, then the code the user typed.
        /// </summary>
        public static Task<Result> ConnectUserWithOTP(Guid id, string code) => Api.ConnectUserWithOTP(id, code);
        public static Task<Result> ConnectUserWithSmartCard(string pin) => Api.ConnectUserWithSmartCard(pin);
        public static Task<Result> SetUserActive(bool userActive) => Api.SetUserActive(userActive);
        public static Task<Result<string>> GetHubIdpSessionId(string token = null) => Api.GetHubIdpSessionId(token);
        public static Task<Result> SendHubIdpSessionCode(string flowId, bool approved, string token = null) => Api.SendHubIdpSessionCode(flowId, approved, token);
        public static Task<Result<SamlAssertionResponse>> GetSamlAssertion(string audience, string token = null) => Api.GetSamlAssertion(audience, token);
        public static Task<Result<List<Credential>>> GetCredentials(string token = null) => Api.GetCredentials(token);
        /// <summary>
        /// GetCredential takes its ID as a string; the delete, decrypt and share calls take a Guid.
        /// </summary>
        public static Task<Result<Credential>> GetCredential(string id, string token = null) => Api.GetCredential(id, token);
        public static Task<Result> DeleteCredential(Guid id, string token = null) => Api.DeleteCredential(id, token);
        public static Task<Result> CreateCredential(UpdateCredentialDto dto, string token = null) => Api.CreateCredential(dto, token);
        public static Task<Result> UpdateCredential(UpdateCredentialDto dto, string token = null) => Api.UpdateCredential(dto, token);
        public static Task<Result<Credential>> DecryptCredential(Guid id, string token = null) => Api.DecryptCredential(id, token);
        public static Task<Result<List<ShareUser>>> GetAllUsers(string email = null, string token = null) => Api.GetAllUsers(email, token);
        /// <summary>
        /// The credential's ID and the IDs of the users it goes to.
        /// </summary>
        public static Task<Result> ShareCredential(Guid id, List<Guid> userIds, string token = null) => Api.ShareCredential(id, userIds, token);
        public static Task<Result<List<Credential>>> GetApplicationCredentials(string token = null) => Api.GetApplicationCredentials(token);
        public static Task<Result> UseAppCredential(Guid id, string token = null) => Api.UseAppCredential(id, token);
        public static Task<Result> ConnectCredential(FindCredentialInfo credential) => Api.ConnectCredential(credential);
        /// <summary>
        /// Takes the PIN as well as the optional token.
        /// </summary>
        public static Task<Result<List<Credential>>> ExportCredentialsInBulk(string pin, string token = null) => Api.ExportCredentialsInBulk(pin, token);
        /// <summary>
        /// The bulk calls send the whole list in a single call.
        /// </summary>
        public static Task<Result> CreateCredentialsInBulk(List<UpdateCredentialDto> dto, string token = null) => Api.CreateCredentialsInBulk(dto, token);
        public static Task<Result> DeleteCredentialsInBulk(List<Guid> ids, string token = null) => Api.DeleteCredentialsInBulk(ids, token);
        public static Task<Result<List<CredentialFeature>>> GetFeatures(string token = null) => Api.GetFeatures(token);
        /// <summary>
        /// User ID and computer name default to null and are passed on as given.
        /// </summary>
        public static Task<Result> UseCredential(Guid id, string userId = null, string computerName = null, string token = null) => Api.UseCredential(id, userId, computerName, token);
        public static Task<Result> LaunchedAddOnApp(string appName, string userId = null, string computerName = null, string token = null) => Api.LaunchedAddOnApp(appName, userId, computerName, token);
        public static Task<Result> ChangeADPassword(ChangeADCredentialDto dto, string token = null) => Api.ChangeADPassword(dto, token);
        public static Task<Result<List<Device>>> GetDevices(string token = null) => Api.GetDevices(token);
        /// <summary>
        /// Takes the device ID string, not the Guid that DeleteDevice and UpdateDevice use.
        /// </summary>
        public static Task<Result> PingDevice(string deviceID, string token = null) => Api.PingDevice(deviceID, token);
        public static Task<Result> DeleteDevice(Guid id, string token = null) => Api.DeleteDevice(id, token);
        public static Task<Result> UpdateDevice(Guid id, string pin, string token = null) => Api.UpdateDevice(id, pin, token);
        public static Task<Result> CreateDevice(CreateDeviceDto dto, string token = null) => Api.CreateDevice(dto, token);
        /// <summary>
        /// Each entry carries its own Registered flag, so callers sort out registered tokens
        /// themselves.
        /// </summary>
        public static Task<Result<List<NearbyDeviceInfoDto>>> NearbyDevices(string token = null) => Api.NearbyDevices(token);
        /// <summary>
        /// Callers treat null data or an empty device ID as no card on the reader.
        /// </summary>
        public static Task<Result<NFCDeviceInfoDto>> NearbyNFCDevice(string token = null) => Api.NearbyNFCDevice(token);
        public static Task<Result> Register(RegisterDto dto) => Api.Register(dto);
        public static Task<Result> RegisterToken(RegisterTokenDto dto) => Api.RegisterToken(dto);
        public static Task<Result<Settings>> GetSettings(string token = null) => Api.GetSettings(token);
        public static Task<Result> SetSetting(string name, string value) => Api.SetSetting(name, value);
        public static Task<Result> LaunchRangeSetup() => Api.LaunchRangeSetup();
        public static Task<Result> LaunchADUpdate(string id = null) => Api.LaunchADUpdate(id);
        public static Task<Result> PauseButtonLock() => Api.PauseButtonLock();
        public static Task<Result> StartSecureKeyExchange(string token = null) => Api.StartSecureKeyExchange(token);
        /// <summary>
        /// Takes a Windows user name, domain and password in full.
        /// </summary>
        public static Task<Result> ResetDatabase(string username, string domain, string password) => Api.ResetDatabase(username, domain, password);
        public static Task<Result<List<Applications>>> GetApps(string token = null) => Api.GetApps(token);
        public static Task<Result> AddApp(string processName, AppFilterType type, string token = null) => Api.AddApp(processName, type, token);
        public static Task<Result> DeleteApp(Guid id, string token = null) => Api.DeleteApp(id, token);
        public static Task<Result> ShouldShowWindow(string processName, string processPath, string token = null) => Api.ShouldShowWindow(processName, processPath, token);
        /// <summary>
        /// Either end of the range may be left null and is passed on as null.
        /// </summary>
        public static Task<Result<List<LocalEvent>>> GetLocalEvents(DateTime? tStart = null, DateTime? tEnd = null, string token = null) => Api.GetLocalEvents(tStart, tEnd, token);
        public static Task<Result<OTPSetup>> OTPSetup(string email, string token = null) => Api.OTPSetup(email, token);
        /// <summary>
        /// Order: user ID, e-mail, secret, code.
        /// </summary>
        public static Task<Result> OTPVerify(Guid userId, string email, string secret, string code, string token = null) => Api.OTPVerify(userId, email, secret, code, token);
        public static Task<Result<Notification>> GetNotification() => Api.GetNotification();
        public static Task<Result<Version>> GetVersion() => Api.GetVersion();
        public static Task<Result<string>> GetRemoteVersion() => Api.GetRemoteVersion();
        public static Task<Result<ClientStatus>> GetClientStatus(string token = null) => Api.GetClientStatus(token);
        public static Task<Result> SendFeedback(object feedback) => Api.SendFeedback(feedback);
        public static Task<Result<RemoteStatus>> GetRemoteStatus() => Api.GetRemoteStatus();
        public static Task<Result<PwdMgrRules>> PasswordManagerRules() => Api.PasswordManagerRules();
        /// <summary>
        /// The session ID here has no default, unlike the CP calls below.
        /// </summary>
        public static Task<Result<string>> GetUserToken(string pin, int sessionId, string username) => Api.GetUserToken(pin, sessionId, username);
        public static Task<Result<string>> VerifyPin(string pin, string token = null) => Api.VerifyPin(pin, token);
        public static Task<Result> VerifyUserToken(string token) => Api.VerifyUserToken(token);
        public static Task<Result> SwitchUser(Guid userID, string token = null) => Api.SwitchUser(userID, token);
        public static Task<Result<List<DecisionArrivedEvents>>> DecisionArrivedEvents(string token = null) => Api.DecisionArrivedEvents(token);
        public static Task<Result<List<DecisionChangedEvents>>> DecisionChangedEvents(string token = null) => Api.DecisionChangedEvents(token);
        public static Task<Result<List<NearbyUser>>> SwitchableUsers(string token = null) => Api.SwitchableUsers(token);
        public static Task<Result<List<NearbyUser>>> NearbyUsers(string token = null) => Api.NearbyUsers(token);
        public static Task<Result<List<LockUnlockEvents>>> GetLockEvents(string token = null) => Api.GetLockEvents(token);
        public static Task<Result<List<LockUnlockEvents>>> GetUnlockEvents(string token = null) => Api.GetUnlockEvents(token);
        public static Task<Result<List<LockUnlockEvents>>> GetSessionLockEvents(string token = null) => Api.GetSessionLockEvents(token);
        public static Task<Result<List<LockUnlockEvents>>> GetSessionUnlockEvents(string token = null) => Api.GetSessionUnlockEvents(token);
        /// <summary>
        /// The CP calls default the session to -1 and the cancellation token to one that never
        /// cancels, so callers may leave both out.
        /// </summary>
        public static Task<Result<CPFindCredentialsResponse>> CPFindCredentialsBluetooth(CPBluetoothLoginDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPFindCredentialsBluetooth(dto, sessionId, ct);
        public static Task<Result<CPFindCredentialsResponse>> CPFindCredentialsBluetoothTouchLogin(CPBluetoothLoginDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPFindCredentialsBluetoothTouchLogin(dto, sessionId, ct);
        public static Task<Result<CPFindCredentialsResponse>> CPFindCredentialsBluetoothQuickReturnLogin(CPBluetoothLoginDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPFindCredentialsBluetoothQuickReturnLogin(dto, sessionId, ct);
        /// <summary>
        /// Callers treat success with null data as no such user.
        /// </summary>
        public static Task<Result<CPFindUserByEmailResponse>> CPFindUserByEmail(string email, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPFindUserByEmail(email, sessionId, ct);
        public static Task<Result<CPFindCredentialsResponse>> CPFindCredentialsWithOTP(CPValidateOTPDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPFindCredentialsWithOTP(dto, sessionId, ct);
        public static Task<Result> CPConnectUser(CPConnectCredentialDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPConnectUser(dto, sessionId, ct);
        public static Task<Result> CPDisconnectUser(int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPDisconnectUser(sessionId, ct);
        public static Task<Result<CPUpdateResponse>> CPValidateAdminAccess(CPAdminOrRecoveryCodeAccessDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPValidateAdminAccess(dto, sessionId, ct);
        public static Task<Result<CPUpdateResponse>> CPValidateRecoveryCode(CPAdminOrRecoveryCodeAccessDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPValidateRecoveryCode(dto, sessionId, ct);
        /// <summary>
        /// Succeeded only says the call went through; callers read whether the code was accepted
        /// from Data.Success as well.
        /// </summary>
        public static Task<Result<CPUpdateResponse>> CPValidateOtpCode(CPValidateOTPDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPValidateOtpCode(dto, sessionId, ct);
        public static Task<Result<CPUpdateResponse>> CPUpdateCredential(CPUpdateCredentialDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPUpdateCredential(dto, sessionId, ct);
        public static Task<Result<CPUpdateResponse>> CPUpdatePin(CPUpdatePinDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPUpdatePin(dto, sessionId, ct);
        public static Task<Result<CPUpdateResponse>> CPUpdateSecureKey(CPSecureKeyExchangeDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPUpdateSecureKey(dto, sessionId, ct);
        public static Task<Result<CPFindCredentialsResponse>> CPFindCredentialsSmartCard(CPSmartCardLoginDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPFindCredentialsSmartCard(dto, sessionId, ct);
        public static Task<Result<CPFindCredentialsResponse>> CPFindSmartCard(CPSmartCardLoginDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPFindSmartCard(dto, sessionId, ct);
        /// <summary>
        /// Status and ping take no cancellation token, so a caller cannot cut them short; the poll
        /// reads any unsuccessful status as the service not running.
        /// </summary>
        public static Task<Result<CPClientStatus>> CPGetStatus(int sessionId = -1) => Api.CPGetStatus(sessionId);
        public static Task<Result<CPUpdateResponse>> CPPing(bool credUI, int sessionId = -1) => Api.CPPing(credUI, sessionId);
        /// <summary>
        /// This and the two LSA calls take no session ID.
        /// </summary>
        public static Task<Result> CPClearFailedLoginAttempts(CancellationToken ct = default(CancellationToken)) => Api.CPClearFailedLoginAttempts(ct);
        public static Task<Result<CPLsaValidatorResponse>> CPLsaValidatePassword(CPLsaValidatePasswordDto dto, CancellationToken ct = default(CancellationToken)) => Api.CPLsaValidatePassword(dto, ct);
        public static Task<Result<CPLsaValidatorResponse>> CPLsaChangePassword(CPLsaChangePasswordDto dto, CancellationToken ct = default(CancellationToken)) => Api.CPLsaChangePassword(dto, ct);
        public static Task<Result<CPTokenOwnershipResponse>> CPValidateTokenOwnership(CPTokenOwnershipDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPValidateTokenOwnership(dto, sessionId, ct);
        public static Task<Result<CPUpdateResponse>> CPResetPin(CPResetPinDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPResetPin(dto, sessionId, ct);
        /// <summary>
        /// Takes the user ID as a string, unlike the Guid IDs of the other calls.
        /// </summary>
        public static Task<Result<PhoneAppQrCodeResponse>> CPGetPhoneAppQrCode(string userId, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPGetPhoneAppQrCode(userId, sessionId, ct);
        /// <summary>
        /// Callers shown check only Succeeded and ErrorMessage of the reply.
        /// </summary>
        public static Task<Result<OtpViaHubResponse>> CPRequestOtpViaHub(CPRequestOtpViaHubDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken)) => Api.CPRequestOtpViaHub(dto, sessionId, ct);
    }
}
