/*
 * Declares the asynchronous contract that callers in this service use for user, credential,
 * device, settings, event and sign-in operations, without holding any state or logic itself. Every
 * member returns a Task wrapping Result or Result<T> from GateKeeper.Common, so callers await the
 * call and read the outcome from that wrapper. Most non-CP members take an optional token that
 * defaults to null. The CP-prefixed members usually add a sessionId that defaults to -1 and a
 * CancellationToken. Any required order of calls is left to the implementing class.
 */
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.DataService.Windows
{
    /// <summary>
    /// The default values written here apply only when a method is called through an IApiCalls
    /// reference. A call made through the concrete implementing type uses that type's own defaults
    /// instead, so the two sets of defaults should be kept in step.
    /// </summary>
    public interface IApiCalls
    {
        /// <summary>
        /// Calling GetUser() with no argument passes null for token. This group of members takes a
        /// pin, email, id or dto, and several of them, such as ConnectUser, UpdateUser and
        /// SetUserActive, have no token parameter at all.
        /// </summary>
        Task<Result<ConnectedUser>> GetUser(string token = null);
        Task<Result> ConnectUser(string pin);
        Task<Result> UpdateUser(UpdateUserDto dto);
        Task<Result<string>> GetRecoveryCode(string pin);
        Task<Result<FindCredentialsInfo>> FindCredentials(string pin);
        Task<Result<GateKeeperUser>> FindUserByEmail(string email);
        Task<Result> ConnectUserWithOTP(Guid id, string code);
        Task<Result> ConnectUserWithSmartCard(string pin);
        Task<Result> SetUserActive(bool userActive);

        /// <summary>
        /// GetHubIdpSessionId returns a string, and SendHubIdpSessionCode takes a flowId string,
        /// but this interface does not link the two values. Any link between them is set by the
        /// implementation.
        /// </summary>
        Task<Result<string>> GetHubIdpSessionId(string token = null);
        Task<Result> SendHubIdpSessionCode(string flowId, bool approved, string token = null);

        Task<Result<SamlAssertionResponse>> GetSamlAssertion(string audience, string token = null);

        /// <summary>
        /// The single-item lookup takes its id as a string, while delete and decrypt take a Guid. A
        /// caller holding a Guid must convert it to text for GetCredential.
        /// </summary>
        Task<Result<List<Credential>>> GetCredentials(string token = null);
        Task<Result<Credential>> GetCredential(string id, string token = null);
        Task<Result> DeleteCredential(Guid id, string token = null);
        Task<Result> CreateCredential(UpdateCredentialDto dto, string token = null);
        Task<Result> UpdateCredential(UpdateCredentialDto dto, string token = null);
        Task<Result<Credential>> DecryptCredential(Guid id, string token = null);

        /// <summary>
        /// Both parameters are optional. Because email comes first, a caller that only wants to
        /// pass a token must name it, for example GetAllUsers(token: t).
        /// </summary>
        Task<Result<List<ShareUser>>> GetAllUsers(string email = null, string token = null);
        Task<Result> ShareCredential(Guid id, List<Guid> userIds, string token = null);

        Task<Result<List<Credential>>> GetApplicationCredentials(string token = null);
        Task<Result> UseAppCredential(Guid id, string token = null);

        Task<Result> ConnectCredential(FindCredentialInfo credential);

        /// <summary>
        /// ExportCredentialsInBulk needs a pin, but the create and delete bulk calls do not. Those
        /// two take lists, and nothing in this contract sets how an empty list is treated.
        /// </summary>
        Task<Result<List<Credential>>> ExportCredentialsInBulk(string pin, string token = null);
        Task<Result> CreateCredentialsInBulk(List<UpdateCredentialDto> dto, string token = null);
        Task<Result> DeleteCredentialsInBulk(List<Guid> ids, string token = null);

        Task<Result<List<CredentialFeature>>> GetFeatures(string token = null);

        /// <summary>
        /// The three strings after the Guid all default to null. To set only computerName, a caller
        /// writes UseCredential(id, computerName: name), because positional arguments would fill
        /// userId first.
        /// </summary>
        Task<Result> UseCredential(Guid id, string userId = null, string computerName = null, string token = null);
        Task<Result> LaunchedAddOnApp(string appName, string userId = null, string computerName = null, string token = null);

        Task<Result> ChangeADPassword(ChangeADCredentialDto dto, string token = null);

        Task<Result<List<Device>>> GetDevices(string token = null);
        Task<Result> PingDevice(string deviceID, string token = null);
        Task<Result> DeleteDevice(Guid id, string token = null);
        Task<Result> UpdateDevice(Guid id, string pin, string token = null);
        Task<Result> CreateDevice(CreateDeviceDto dto, string token = null);
        Task<Result<List<NearbyDeviceInfoDto>>> NearbyDevices(string token = null);
        Task<Result<NFCDeviceInfoDto>> NearbyNFCDevice(string token = null);
        Task<Result> Register(RegisterDto dto);
        Task<Result> RegisterToken(RegisterTokenDto dto);
        Task<Result<Settings>> GetSettings(string token = null);
        /// <summary>
        /// SetSetting takes both the name and the value as plain strings, with no token parameter.
        /// Any typing or checking of values happens in the implementation.
        /// </summary>
        Task<Result> SetSetting(string name, string value);
        Task<Result> LaunchRangeSetup();
        Task<Result> LaunchADUpdate(string id = null);
        Task<Result> PauseButtonLock();
        Task<Result> StartSecureKeyExchange(string token = null);
        /// <summary>
        /// ResetDatabase takes a username, domain and password as separate strings. It returns only
        /// a success or failure Result, with no payload.
        /// </summary>
        Task<Result> ResetDatabase(string username, string domain, string password);

        Task<Result<List<Applications>>> GetApps(string token = null);
        Task<Result> AddApp(string processName, AppFilterType type, string token = null);
        Task<Result> DeleteApp(Guid id, string token = null);
        Task<Result> ShouldShowWindow(string processName, string processPath, string token = null);
        /// <summary>
        /// Each bound is a nullable DateTime that defaults to null. A caller may pass a start, an
        /// end, both or neither, and the implementation decides what a missing bound means.
        /// </summary>
        Task<Result<List<LocalEvent>>> GetLocalEvents(DateTime? tStart = null, DateTime? tEnd = null, string token = null);

        Task<Result<OTPSetup>> OTPSetup(string email, string token = null);
        Task<Result> OTPVerify(Guid userId, string email, string secret, string code, string token = null);

        Task<Result<Notification>> GetNotification();
        Task<Result<Version>> GetVersion();
        Task<Result<string>> GetRemoteVersion();
        Task<Result<ClientStatus>> GetClientStatus(string token = null);
        /// <summary>
        /// The parameter is typed as object, so any value compiles. The implementation decides how
        /// that value is turned into a request.
        /// </summary>
        Task<Result> SendFeedback(object feedback);
        Task<Result<RemoteStatus>> GetRemoteStatus();
        Task<Result<PwdMgrRules>> PasswordManagerRules();

        /// <summary>
        /// Unlike the CP-prefixed members, sessionId here has no default, so every caller must
        /// supply one. A Result&lt;string&gt; comes back, and VerifyUserToken later takes a string
        /// token.
        /// </summary>
        Task<Result<string>> GetUserToken(string pin, int sessionId, string username);
        Task<Result<string>> VerifyPin(string pin, string token = null);
        Task<Result> VerifyUserToken(string token);
        Task<Result> SwitchUser(Guid userID, string token = null);

        Task<Result<List<DecisionArrivedEvents>>> DecisionArrivedEvents(string token = null);
        Task<Result<List<DecisionChangedEvents>>> DecisionChangedEvents(string token = null);

        Task<Result<List<NearbyUser>>> SwitchableUsers(string token = null);

        Task<Result<List<NearbyUser>>> NearbyUsers(string token = null);

        Task<Result<List<LockUnlockEvents>>> GetLockEvents(string token = null);
        Task<Result<List<LockUnlockEvents>>> GetUnlockEvents(string token = null);
        Task<Result<List<LockUnlockEvents>>> GetSessionLockEvents(string token = null);
        Task<Result<List<LockUnlockEvents>>> GetSessionUnlockEvents(string token = null);

        /// <summary>
        /// default(CancellationToken) is the same as CancellationToken.None, which never signals
        /// cancellation. A caller that omits ct therefore cannot cancel the call. A caller that
        /// omits sessionId passes -1.
        /// </summary>
        Task<Result<CPFindCredentialsResponse>> CPFindCredentialsBluetooth(CPBluetoothLoginDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken));

        Task<Result<CPFindCredentialsResponse>> CPFindCredentialsBluetoothTouchLogin(CPBluetoothLoginDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken));
        Task<Result<CPFindCredentialsResponse>> CPFindCredentialsBluetoothQuickReturnLogin(CPBluetoothLoginDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken));

        Task<Result<CPFindUserByEmailResponse>> CPFindUserByEmail(string email, int sessionId = -1, CancellationToken ct = default(CancellationToken));

        Task<Result<CPFindCredentialsResponse>> CPFindCredentialsWithOTP(CPValidateOTPDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken));

        Task<Result> CPConnectUser(CPConnectCredentialDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken));
        Task<Result> CPDisconnectUser(int sessionId = -1, CancellationToken ct = default(CancellationToken));

        Task<Result<CPUpdateResponse>> CPValidateAdminAccess(CPAdminOrRecoveryCodeAccessDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken));
        Task<Result<CPUpdateResponse>> CPValidateRecoveryCode(CPAdminOrRecoveryCodeAccessDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken));
        Task<Result<CPUpdateResponse>> CPValidateOtpCode(CPValidateOTPDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken));

        Task<Result<CPUpdateResponse>> CPUpdateCredential(CPUpdateCredentialDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken));
        Task<Result<CPUpdateResponse>> CPUpdatePin(CPUpdatePinDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken));
        Task<Result<CPUpdateResponse>> CPUpdateSecureKey(CPSecureKeyExchangeDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken));

        Task<Result<CPFindCredentialsResponse>> CPFindCredentialsSmartCard(CPSmartCardLoginDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken));
        Task<Result<CPFindCredentialsResponse>> CPFindSmartCard(CPSmartCardLoginDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// CPGetStatus and CPPing take a sessionId but no CancellationToken. Through this
        /// interface, a caller can only stop waiting for them, not ask them to cancel.
        /// </summary>
        Task<Result<CPClientStatus>> CPGetStatus(int sessionId = -1);

        Task<Result<CPUpdateResponse>> CPPing(bool credUI, int sessionId = -1);
        /// <summary>
        /// This member takes neither a sessionId nor any payload, only an optional
        /// CancellationToken.
        /// </summary>
        Task<Result> CPClearFailedLoginAttempts(CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// The two LSA members take a dto and a CancellationToken but no sessionId, unlike the CP
        /// calls around them. They return a CPLsaValidatorResponse rather than a CPUpdateResponse.
        /// </summary>
        Task<Result<CPLsaValidatorResponse>> CPLsaValidatePassword(CPLsaValidatePasswordDto dto, CancellationToken ct = default(CancellationToken));
        Task<Result<CPLsaValidatorResponse>> CPLsaChangePassword(CPLsaChangePasswordDto dto, CancellationToken ct = default(CancellationToken));

        Task<Result<CPTokenOwnershipResponse>> CPValidateTokenOwnership(CPTokenOwnershipDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken));
        Task<Result<CPUpdateResponse>> CPResetPin(CPResetPinDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// The user is identified by a string userId here, whereas SwitchUser and OTPVerify
        /// elsewhere in this interface take a Guid.
        /// </summary>
        Task<Result<PhoneAppQrCodeResponse>> CPGetPhoneAppQrCode(string userId, int sessionId = -1, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// This is the last member of the interface. Like most CP calls, it accepts an optional
        /// sessionId (-1 by default) and an optional CancellationToken.
        /// </summary>
        Task<Result<OtpViaHubResponse>> CPRequestOtpViaHub(CPRequestOtpViaHubDto dto, int sessionId = -1, CancellationToken ct = default(CancellationToken));
    }
}
