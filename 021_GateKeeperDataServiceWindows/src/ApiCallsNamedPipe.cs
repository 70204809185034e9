/*
 * Implements IApiCalls by turning each operation into one request over a named pipe through
 * NamedPipeClient.SendRequestAndBuildResultFromResponse and returning the Result that call builds.
 * Each method places small named values in an anonymous object as the first argument, a DTO, list
 * or other object as the second, the caller's token as the third, and a failure message and a
 * timeout in milliseconds after that. A few methods unwrap one string from a typed response into a
 * Result<string>. The methods whose names start with CP also create a CancellationTokenSource with
 * the same timeout and pass its token on. The class has no fields other than constants, so its
 * methods share no state and can be called in any order.
 */
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.Transport;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.DataService.Windows
{
    /// <summary>
    /// Every method awaits exactly one pipe request and does nothing else of consequence: none
    /// retries, catches or logs. Any exception thrown while preparing arguments, such as by ToLower
    /// or Uri.EscapeDataString, or thrown by NamedPipeClient, therefore reaches the caller
    /// unchanged. In every call the fourth argument is null.
    /// </summary>
    public class ApiCallsNamedPipe : IApiCalls
    {
        // Timeout constants (in milliseconds)
        private const int TIMEOUT_2S = 2000;
        /// <summary>
        /// GetFeatures, SetUserActive, GetVersion, GetRemoteVersion, CPConnectUser,
        /// CPDisconnectUser, CPGetStatus and CPPing use this shortest bound. Changing a constant
        /// changes every method that names it, and for CP methods it changes both the timeout
        /// argument and the cancellation source together.
        /// </summary>
        private const int TIMEOUT_5S = 5000;  // 5 seconds - fast operations
        /// <summary>
        /// Most methods use this value, including all the credential, device, event and settings
        /// calls that do not name another constant.
        /// </summary>
        private const int TIMEOUT_10S = 10000;  // 10 seconds - default timeout
        /// <summary>
        /// Used by the Hub IdP calls, GetAllUsers, ShareCredential, the bulk credential calls,
        /// ChangeADPassword, NearbyDevices, Register, StartSecureKeyExchange, ResetDatabase and
        /// most of the CP calls.
        /// </summary>
        private const int TIMEOUT_60S = 60000;  // 60 seconds - slower operations
        /// <summary>
        /// Used only by RegisterToken, SendFeedback, CPUpdateSecureKey and CPRequestOtpViaHub.
        /// </summary>
        private const int TIMEOUT_120S = 120000;  // 120 seconds - very slow operations

        /// <summary>
        /// The only request in the class that passes null as the failure message. The token is its
        /// only input; with the default it is passed as null, so the call goes out without a token.
        /// </summary>
        public async Task<Result<ConnectedUser>> GetUser(string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<ConnectedUser>(null, null, token, null, null, timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// The PIN travels in the anonymous parameter object under the property name PIN. No token
        /// argument is given, so the token slot is null.
        /// </summary>
        public async Task<Result> ConnectUser(string pin) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { PIN = pin
            }, null, null, null, "Failed to connect user", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// The DTO goes in the second argument with the parameter slot and token slot both null.
        /// </summary>
        public async Task<Result> UpdateUser(UpdateUserDto dto) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, dto, null, null, "Failed to update user", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Converts the typed UserRecoveryCode response into a plain string result so callers never
        /// handle the transport type.
        /// </summary>
        public async Task<Result<string>> GetRecoveryCode(string pin)
        {
            var dataServiceResult = await NamedPipeClient.SendRequestAndBuildResultFromResponse<UserRecoveryCode>(new { PIN = pin
                    }, null, null, null, "Failed to get recovery code", timeoutMilliseconds: TIMEOUT_10S);

            // Data is read from the response only when Succeeded is true, so a failed call never
            // dereferences the response to get RecoveryCode. On failure the returned result has
            // Succeeded false, Data null and the ErrorMessage copied from the pipe result.
            return new Result<string>
            {
                Succeeded = dataServiceResult.Succeeded,
                Data = dataServiceResult.Succeeded ? dataServiceResult.Data.RecoveryCode : null,
                ErrorMessage = dataServiceResult.ErrorMessage,
            };
        }

        /// <summary>
        /// The email goes in the parameter object with no token.
        /// </summary>
        public async Task<Result<GateKeeperUser>> FindUserByEmail(string email) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<GateKeeperUser>(new { Email = email }, null, null, null, "Failed to find user by email", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// The Guid and the code are sent as ID and Code in one parameter object; no token is
        /// passed.
        /// </summary>
        public async Task<Result> ConnectUserWithOTP(Guid id, string code) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new
            {
                ID = id,
                Code = code
            }, null, null, null, "Failed to connect user with OTP", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Same argument shape as ConnectUser, differing only in the failure message, so on this
        /// side the two calls build identical arguments.
        /// </summary>
        public async Task<Result> ConnectUserWithSmartCard(string pin) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { PIN = pin }, null, null, null, "Failed to connect user with smart card", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Uses the 60-second bound rather than the 10-second default, and unwraps the
        /// HubIdpSessionId field the same way GetRecoveryCode unwraps its code.
        /// </summary>
        public async Task<Result<string>> GetHubIdpSessionId(string token = null)
        {
            var dataServiceResult = await NamedPipeClient.SendRequestAndBuildResultFromResponse<UserHubIdpSessionId>(
                    null, null, token, null, "Failed to get Hub IdP session ID", timeoutMilliseconds: TIMEOUT_60S);

            // Data is read only on success; a failure yields Succeeded false, Data null and the
            // pipe's ErrorMessage.
            return new Result<string>
            {
                Succeeded = dataServiceResult.Succeeded,
                Data = dataServiceResult.Succeeded ? dataServiceResult.Data.HubIdpSessionId : null,
                ErrorMessage = dataServiceResult.ErrorMessage,
            };
        }

        /// <summary>
        /// The flow id and the approval flag are sent together in one parameter object; approved
        /// goes through as a bool and is not converted to text here.
        /// </summary>
        public async Task<Result> SendHubIdpSessionCode(string flowId, bool approved, string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new
            {
                FlowId = flowId,
                Approved = approved
            }, null, token, null, "Failed to send Hub IdP session code", timeoutMilliseconds: TIMEOUT_60S);

        /// <summary>
        /// Sends three values in one parameter object, naming the PIN property Pin rather than PIN
        /// as the other calls do. The property names of an anonymous object are exactly those
        /// written here, so renaming one changes the object NamedPipeClient receives.
        /// </summary>
        public async Task<Result<string>> GetUserToken(string pin, int sessionId, string username)
        {
            var dataServiceResult = await NamedPipeClient.SendRequestAndBuildResultFromResponse<UserToken>(new
            {
                Pin = pin,
                SessionId = sessionId,
                Username = username,
            }, null, null, null, "Failed to get user token", timeoutMilliseconds: TIMEOUT_10S);

            // On success the Token field of the UserToken response becomes Data; on failure Data
            // stays null and only the error is passed on.
            return new Result<string>
            {
                Succeeded = dataServiceResult.Succeeded,
                Data = dataServiceResult.Succeeded ? dataServiceResult.Data.Token : null,
                ErrorMessage = dataServiceResult.ErrorMessage,
            };
        }

        /// <summary>
        /// Sends the PIN along with an existing token and reads back a UserToken, so the returned
        /// string is the Token field of that response, not the token that was passed in.
        /// </summary>
        public async Task<Result<string>> VerifyPin(string pin, string token)
        {
            var dataServiceResult = await NamedPipeClient.SendRequestAndBuildResultFromResponse<UserToken>(new { PIN = pin }, null, token, null, "Failed to verify PIN", timeoutMilliseconds: TIMEOUT_10S);

            return new Result<string>
            {
                Succeeded = dataServiceResult.Succeeded,
                Data = dataServiceResult.Succeeded ? dataServiceResult.Data.Token : null,
                ErrorMessage = dataServiceResult.ErrorMessage,
            };
        }

        /// <summary>
        /// The token to check is put in the parameter object as Token, while the token slot (third
        /// argument) is left null.
        /// </summary>
        public async Task<Result> VerifyUserToken(string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { Token = token }, null, null, null, "Failed to verify user token", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// The named argument token: sits in its own position, which C# allows before later
        /// positional arguments, so it fills the same slot as a positional token.
        /// </summary>
        public async Task<Result<SamlAssertionResponse>> GetSamlAssertion(string audience, string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<SamlAssertionResponse>(new { Audience = audience }, null, token: token, null, "Failed to get SAML assertion", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// No parameter object is sent; the list comes back typed as List&lt;Credential&gt;.
        /// </summary>
        public async Task<Result<List<Credential>>> GetCredentials(string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<Credential>>(null, null, token, null, "Failed to get credentials", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Takes the credential id as a string, whereas DeleteCredential and DecryptCredential take
        /// a Guid; each is passed as ID as it is.
        /// </summary>
        public async Task<Result<Credential>> GetCredential(string id, string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Credential>(new { ID = id }, null, token, null, "Failed to get credential", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Id goes in the parameter object as ID and token is optional, defaulting to null.
        /// </summary>
        public async Task<Result> DeleteCredential(Guid id, string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { ID = id }, null, token, null, "Failed to delete credential", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// CreateCredential and UpdateCredential pass the same argument shape with the same DTO
        /// type; in this class only the method and the failure message differ.
        /// </summary>
        public async Task<Result> CreateCredential(UpdateCredentialDto dto, string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, dto, token, null, "Failed to add new password", timeoutMilliseconds: TIMEOUT_10S);

        public async Task<Result> UpdateCredential(UpdateCredentialDto dto, string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, dto, token, null, "Failed to update password", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Sends only the credential id and reads a Credential back.
        /// </summary>
        public async Task<Result<Credential>> DecryptCredential(Guid id, string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Credential>(new { ID = id }, null, token, null, "Failed to decrypt password", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Email defaults to null, and the anonymous object is still built, so an Email property
        /// with a null value is passed rather than no parameter object. Uses the 60-second bound.
        /// </summary>
        public async Task<Result<List<ShareUser>>> GetAllUsers(string email = null, string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<ShareUser>>(new { Email = email }, null, token, null, "Failed to get users", timeoutMilliseconds: TIMEOUT_60S);

        /// <summary>
        /// The credential goes in the parameter object as ID, and the users it is shared with go in
        /// the body.
        /// </summary>
        public async Task<Result> ShareCredential(Guid id, List<Guid> userIds, string token = null)
        {
            // The list is wrapped in GuidListDto rather than passed bare, unlike
            // DeleteCredentialsInBulk, which sends its List<Guid> directly. The DTO holds the same
            // list instance the caller passed.
            var dto = new GuidListDto { Ids = userIds };
            return await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { ID = id }, dto, token, null, "Failed to share password", timeoutMilliseconds: TIMEOUT_60S);
        }

        public async Task<Result<List<Credential>>> GetApplicationCredentials(string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<Credential>>(null, null, token, null, "Failed to get application credentials", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Records use of an application credential; sends only its id and the token.
        /// </summary>
        public async Task<Result> UseAppCredential(Guid id, string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { ID = id }, null, token, null, "Failed to log app credential usage", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Sends the PIN with the token and reads back a full list of credentials, with the
        /// 60-second bound.
        /// </summary>
        public async Task<Result<List<Credential>>> ExportCredentialsInBulk(string pin, string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<Credential>>(new { PIN = pin }, null, token, null, "Failed to export credentials", timeoutMilliseconds: TIMEOUT_60S);

        /// <summary>
        /// The whole list of DTOs is the body; the parameter object is null.
        /// </summary>
        public async Task<Result> CreateCredentialsInBulk(List<UpdateCredentialDto> dto, string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, dto, token, null, "Failed to add new passwords", timeoutMilliseconds: TIMEOUT_60S);

        /// <summary>
        /// The list of ids is passed directly as the body.
        /// </summary>
        public async Task<Result> DeleteCredentialsInBulk(List<Guid> ids, string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, ids, token, null, "Failed to delete passwords", timeoutMilliseconds: TIMEOUT_60S);

        /// <summary>
        /// Uses the 5-second bound, the shortest one any method here takes.
        /// </summary>
        public async Task<Result<List<CredentialFeature>>> GetFeatures(string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<CredentialFeature>>(null, null, token, null, "Failed to get credential features", timeoutMilliseconds: TIMEOUT_5S);

        /// <summary>
        /// The three identifiers go in one parameter object; unlike most credential calls the token
        /// parameter here has no default.
        /// </summary>
        public async Task<Result> UseCredential(Guid id, string userId, string computerName, string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { ID = id, UserId = userId, ComputerName = computerName }, null, token, null, "Failed to log credential usage", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// The DTO is the body and the token is required; 60-second bound.
        /// </summary>
        public async Task<Result> ChangeADPassword(ChangeADCredentialDto dto, string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, dto, token, null, "Failed to change AD password", timeoutMilliseconds: TIMEOUT_60S);

        public async Task<Result<List<Device>>> GetDevices(string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<Device>>(null, null, token, null, "Failed to get devices", timeoutMilliseconds: TIMEOUT_10S);

        public async Task<Result> DeleteDevice(Guid id, string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { ID = id }, null, token, null, "Failed to delete device", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Sends the device id with a PIN in one parameter object.
        /// </summary>
        public async Task<Result> UpdateDevice(Guid id, string pin, string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { ID = id, PIN = pin }, null, token, null, "Failed to update device", timeoutMilliseconds: TIMEOUT_10S);

        public async Task<Result> CreateDevice(CreateDeviceDto dto, string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, dto, token, null, "Failed to add new device", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// The device id is a string here, while DeleteDevice and UpdateDevice take a Guid.
        /// </summary>
        public async Task<Result> PingDevice(string deviceID, string token = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { DeviceID = deviceID }, null, token, null, "Failed to ping device", timeoutMilliseconds: TIMEOUT_10S);

        public async Task<Result<NFCDeviceInfoDto>> NearbyNFCDevice(string token) =>
             await NamedPipeClient.SendRequestAndBuildResultFromResponse<NFCDeviceInfoDto>(null, null, token, null, "Failed to get nearby NFC device", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// DegreesFromNorth is fixed at 5 in every call; callers cannot supply it. Uses the
        /// 60-second bound.
        /// </summary>
        public async Task<Result<List<NearbyDeviceInfoDto>>> NearbyDevices(string token) =>
             await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<NearbyDeviceInfoDto>>(
            new { DegreesFromNorth = 5 }, null, token, null, "Failed to get nearby devices", timeoutMilliseconds: TIMEOUT_60S);

        /// <summary>
        /// No token is passed; the DTO is the body and the 60-second bound applies.
        /// </summary>
        public async Task<Result> Register(RegisterDto dto) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, dto, null, null, "Failed to register user", timeoutMilliseconds: TIMEOUT_60S);

        /// <summary>
        /// Uses the 120-second bound with the DTO as body and no token.
        /// </summary>
        public async Task<Result> RegisterToken(RegisterTokenDto dto) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, dto, null, null, "Failed to register token", timeoutMilliseconds: TIMEOUT_120S);

        public async Task<Result<Settings>> GetSettings(string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Settings>(null, null, token, null, "Failed to get settings", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Name and value are wrapped in a new SetUserSettingDto as the body without any change,
        /// and no token is sent.
        /// </summary>
        public async Task<Result> SetSetting(string name, string value) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, new SetUserSettingDto() { Name = name, Value = value }, null, null, "Failed to set setting", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Sends nothing at all: no parameter object, body or token, only the failure message and
        /// timeout.
        /// </summary>
        public async Task<Result> LaunchRangeSetup() =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, null, null, null, "Failed to launch range setup", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// With the default id the parameter object still carries an ID property set to null.
        /// </summary>
        public async Task<Result> LaunchADUpdate(string id = null) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { ID = id }, null, null, null, "Failed to launch AD update", timeoutMilliseconds: TIMEOUT_10S);

        public async Task<Result> PauseButtonLock() =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, null, null, null, "Failed to pause button lock", timeoutMilliseconds: TIMEOUT_10S);

        public async Task<Result> StartSecureKeyExchange(string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, null, token, null, "Failed to start secure key exchange", timeoutMilliseconds: TIMEOUT_60S);

        /// <summary>
        /// The method takes username, domain, password, but the NetworkCredential constructor takes
        /// user name, password, domain, so the arguments are reordered in the call. Keep this
        /// mapping if either signature changes.
        /// </summary>
        public async Task<Result> ResetDatabase(string username, string domain, string password) =>
                    await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, new NetworkCredential(username, password, domain), null, null, "Failed to reset database", timeoutMilliseconds: TIMEOUT_60S);

        /// <summary>
        /// App name, user id and computer name go in one parameter object with the token.
        /// </summary>
        public async Task<Result> LaunchedAddOnApp(string appName, string userId, string computerName, string token) =>
                    await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { AppName = appName, UserId = userId, ComputerName = computerName }, null, token, null, "Failed to log add-on app launch", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Sends the flag as UserActive with no token, using the 5-second bound.
        /// </summary>
        public async Task<Result> SetUserActive(bool userActive) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { UserActive = userActive }, null, null, null, "Failed to set user active status", timeoutMilliseconds: TIMEOUT_5S);

        public async Task<Result<List<Applications>>> GetApps(string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<Applications>>(null, null, token, null, "Failed to get applications", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// The process name is lowercased with ToLower, which uses the current culture, before it
        /// is stored as Value. A null processName throws NullReferenceException here, before any
        /// request is made. The failure message appends the original, not lowercased, name.
        /// </summary>
        public async Task<Result> AddApp(string processName, AppFilterType type, string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, new Applications { Value = processName.ToLower(), Type = type }, token, null, "Failed to blacklist application " + processName, timeoutMilliseconds: TIMEOUT_10S);

        public async Task<Result> DeleteApp(Guid id, string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { ID = id }, null, token, null, "Failed to delete application", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Both strings are escaped before sending. A null name or path makes Uri.EscapeDataString
        /// throw ArgumentNullException, so the request is never made.
        /// </summary>
        public async Task<Result> ShouldShowWindow(string processName, string processPath, string token)
        {
            // EscapeDataString keeps only unreserved characters, so a path like C:\Program
            // Files\app.exe becomes C%3A%5CProgram%20Files%5Capp.exe.
            var encodedName = Uri.EscapeDataString(processName);
            var encodedPath = Uri.EscapeDataString(processPath);

            // The API expects URI-encoded parameters
            return await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { Name = encodedName, Path = encodedPath }, null, token, null, "Failed to check if Application Password Manager should be shown", timeoutMilliseconds: TIMEOUT_10S);
        }

        /// <summary>
        /// Takes no arguments and sends no token.
        /// </summary>
        public async Task<Result<PwdMgrRules>> PasswordManagerRules() =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<PwdMgrRules>(null, null, null, null, "Failed to get password manager rules", timeoutMilliseconds: TIMEOUT_10S);

        public async Task<Result<Notification>> GetNotification() =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Notification>(null, null, null, null, "Failed to get notification", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Sends the email with the token and reads back the OTPSetup data.
        /// </summary>
        public async Task<Result<OTPSetup>> OTPSetup(string email, string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<OTPSetup>(new { Email = email }, null, token, null, "Failed to setup OTP", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Builds the body from four separate values rather than taking a DTO from the caller.
        /// </summary>
        public async Task<Result> OTPVerify(Guid userId, string email, string secret, string code, string token)
        {
            // The four values are copied into OTPSetupDto as given, with no checks on the secret
            // or code.
            var setupDto = new OTPSetupDto
            {
                UserId = userId,
                Email = email,
                Secret = secret,
                Code = code
            };

            return await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, setupDto, token, null, "Failed to verify OTP setup", timeoutMilliseconds: TIMEOUT_10S);
        }

        /// <summary>
        /// The response type is System.Version itself, written in full.
        /// </summary>
        public async Task<Result<System.Version>> GetVersion() =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<System.Version>(null, null, null, null, "Failed to get version", timeoutMilliseconds: TIMEOUT_5S);

        /// <summary>
        /// Unlike GetVersion, the remote version comes back as a plain string.
        /// </summary>
        public async Task<Result<string>> GetRemoteVersion() =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<string>(null, null, null, null, "Failed to get remote version", timeoutMilliseconds: TIMEOUT_5S);

        public async Task<Result<ClientStatus>> GetClientStatus(string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<ClientStatus>(null, null, token, null, "Failed to get client status", timeoutMilliseconds: TIMEOUT_10S);

        public async Task<Result<RemoteStatus>> GetRemoteStatus() =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<RemoteStatus>(null, null, null, null, "Failed to get remote status", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Feedback is typed as object, so any value the caller builds goes in the body unchanged;
        /// uses the 120-second bound.
        /// </summary>
        public async Task<Result> SendFeedback(object feedback) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, feedback, null, null, "Failed to send feedback", timeoutMilliseconds: TIMEOUT_120S);

        /// <summary>
        /// Sends only the PIN, with no token.
        /// </summary>
        public async Task<Result<FindCredentialsInfo>> FindCredentials(string pin) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<FindCredentialsInfo>(
                new { PIN = pin }, null, null, null, "Failed to find credentials", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// The FindCredentialInfo passed in is the body; no token is sent.
        /// </summary>
        public async Task<Result> ConnectCredential(FindCredentialInfo credential) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, credential, null, null, "Failed to connect credential", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Sends the target user's Guid as UserID together with the current token.
        /// </summary>
        public async Task<Result> SwitchUser(Guid userID, string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { UserID = userID }, null, token, null, "Failed to switch user", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// The event queries from here down to GetSessionUnlockEvents all pass only a token and
        /// read a typed list back; they differ in response type and failure message.
        /// </summary>
        public async Task<Result<List<DecisionArrivedEvents>>> DecisionArrivedEvents(string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<DecisionArrivedEvents>>(null, null, token, null, "Failed to get decision arrived events", timeoutMilliseconds: TIMEOUT_10S);

        public async Task<Result<List<NearbyUser>>> SwitchableUsers(string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<NearbyUser>>(null, null, token, null, "Failed to get switchable users", timeoutMilliseconds: TIMEOUT_10S);

        public async Task<Result<List<NearbyUser>>> NearbyUsers(string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<NearbyUser>>(null, null, token, null, "Failed to get nearby users", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// GetLockEvents, GetUnlockEvents and the two session variants all read
        /// List&lt;LockUnlockEvents&gt;.
        /// </summary>
        public async Task<Result<List<LockUnlockEvents>>> GetLockEvents(string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<LockUnlockEvents>>(null, null, token, null, "Failed to get lock events", timeoutMilliseconds: TIMEOUT_10S);

        public async Task<Result<List<DecisionChangedEvents>>> DecisionChangedEvents(string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<DecisionChangedEvents>>(null, null, token, null, "Failed to get decision changed events", timeoutMilliseconds: TIMEOUT_10S);

        public async Task<Result<List<LockUnlockEvents>>> GetUnlockEvents(string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<LockUnlockEvents>>(null, null, token, null, "Failed to get unlock events", timeoutMilliseconds: TIMEOUT_10S);

        public async Task<Result<List<LockUnlockEvents>>> GetSessionLockEvents(string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<LockUnlockEvents>>(null, null, token, null, "Failed to get session lock events", timeoutMilliseconds: TIMEOUT_10S);

        public async Task<Result<List<LockUnlockEvents>>> GetSessionUnlockEvents(string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<LockUnlockEvents>>(null, null, token, null, "Failed to get session unlock events", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// Either bound may be null; both are sent as they are, as Start and End in one parameter
        /// object.
        /// </summary>
        public async Task<Result<List<LocalEvent>>> GetLocalEvents(DateTime? tStart, DateTime? tEnd, string token) =>
            await NamedPipeClient.SendRequestAndBuildResultFromResponse<List<LocalEvent>>(new { Start = tStart, End = tEnd }, null, token, null, "Failed to get local events", timeoutMilliseconds: TIMEOUT_10S);

        /// <summary>
        /// The CP pattern used from here on: the session id goes in the parameter object as
        /// sessionId, a property name C# infers from the variable name, so renaming the parameter
        /// changes the property. sessionId defaults to -1 in this method.
        /// </summary>
        public async Task<Result<CPFindCredentialsResponse>> CPFindCredentialsBluetooth(CPBluetoothLoginDto dto, int sessionId = -1, CancellationToken ct = default)
        {
            // The cancellation source starts counting when it is constructed, just before the
            // request, and is given the same 60000 ms as the timeout argument. The using block
            // disposes it only after the awaited call has finished.
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_60S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPFindCredentialsResponse>(new { sessionId }, dto, null, null, "Failed to find credentials via Bluetooth", timeoutMilliseconds: TIMEOUT_60S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// Builds the same arguments as CPFindCredentialsBluetooth, including the failure message;
        /// only the method differs.
        /// </summary>
        public async Task<Result<CPFindCredentialsResponse>> CPFindCredentialsBluetoothTouchLogin(CPBluetoothLoginDto dto, int sessionId = -1, CancellationToken ct = default)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_60S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPFindCredentialsResponse>(new { sessionId }, dto, null, null, "Failed to find credentials via Bluetooth", timeoutMilliseconds: TIMEOUT_60S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// A third Bluetooth variant with the same arguments and the same 60-second source as the
        /// two above.
        /// </summary>
        public async Task<Result<CPFindCredentialsResponse>> CPFindCredentialsBluetoothQuickReturnLogin(CPBluetoothLoginDto dto, int sessionId = -1, CancellationToken ct = default)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_60S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPFindCredentialsResponse>(new { sessionId }, dto, null, null, "Failed to find credentials via Bluetooth", timeoutMilliseconds: TIMEOUT_60S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// The email and the inferred sessionId property share one parameter object; there is no
        /// body.
        /// </summary>
        public async Task<Result<CPFindUserByEmailResponse>> CPFindUserByEmail(string email, int sessionId, CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_60S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPFindUserByEmailResponse>(new { Email = email, sessionId }, null, null, null, "Failed to find user by email", timeoutMilliseconds: TIMEOUT_60S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// The OTP DTO is the body and the session id the parameter; 60-second bound.
        /// </summary>
        public async Task<Result<CPFindCredentialsResponse>> CPFindCredentialsWithOTP(CPValidateOTPDto dto, int sessionId, CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_60S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPFindCredentialsResponse>(new { sessionId }, dto, null, null, "Failed to find credentials with OTP", timeoutMilliseconds: TIMEOUT_60S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// One of the few CP calls on the 5-second bound, applied to both the timeout argument and
        /// the cancellation source.
        /// </summary>
        public async Task<Result> CPConnectUser(CPConnectCredentialDto dto, int sessionId, CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_5S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { sessionId }, dto, null, null, "Failed to connect user", timeoutMilliseconds: TIMEOUT_5S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// Sends only the session id, with no body, on the 5-second bound.
        /// </summary>
        public async Task<Result> CPDisconnectUser(int sessionId, CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_5S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(new { sessionId }, null, null, null, "Failed to disconnect user", timeoutMilliseconds: TIMEOUT_5S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// CPValidateAdminAccess and CPValidateRecoveryCode take the same DTO type and the same
        /// arguments, and both read a CPUpdateResponse; here they differ only in the failure
        /// message.
        /// </summary>
        public async Task<Result<CPUpdateResponse>> CPValidateAdminAccess(CPAdminOrRecoveryCodeAccessDto dto, int sessionId, CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_10S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPUpdateResponse>(new { sessionId }, dto, null, null, "Failed to validate admin access", timeoutMilliseconds: TIMEOUT_10S, cancellationToken: timeoutCts.Token);
            }
        }

        public async Task<Result<CPUpdateResponse>> CPValidateRecoveryCode(CPAdminOrRecoveryCodeAccessDto dto, int sessionId, CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_10S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPUpdateResponse>(new { sessionId }, dto, null, null, "Failed to validate recovery code", timeoutMilliseconds: TIMEOUT_10S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// Uses the same CPValidateOTPDto as CPFindCredentialsWithOTP but with the 10-second bound
        /// and a CPUpdateResponse result.
        /// </summary>
        public async Task<Result<CPUpdateResponse>> CPValidateOtpCode(CPValidateOTPDto dto, int sessionId, CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_10S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPUpdateResponse>(new { sessionId }, dto, null, null, "Failed to validate OTP code", timeoutMilliseconds: TIMEOUT_10S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// The DTO is the body, with the session id as the parameter and a 60-second bound.
        /// </summary>
        public async Task<Result<CPUpdateResponse>> CPUpdateCredential(CPUpdateCredentialDto dto, int sessionId, CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_60S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPUpdateResponse>(new { sessionId }, dto, null, null, "Failed to update credential", timeoutMilliseconds: TIMEOUT_60S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// Same shape as CPUpdateCredential, with a PIN DTO.
        /// </summary>
        public async Task<Result<CPUpdateResponse>> CPUpdatePin(CPUpdatePinDto dto, int sessionId, CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_60S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPUpdateResponse>(new { sessionId }, dto, null, null, "Failed to update PIN", timeoutMilliseconds: TIMEOUT_60S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// The only CP update call on the 120-second bound, used for both the timeout argument and
        /// the cancellation source.
        /// </summary>
        public async Task<Result<CPUpdateResponse>> CPUpdateSecureKey(CPSecureKeyExchangeDto dto, int sessionId, CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_120S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPUpdateResponse>(new { sessionId }, dto, null, null, "Failed to set secure key", timeoutMilliseconds: TIMEOUT_120S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// CPFindCredentialsSmartCard and CPFindSmartCard send the same DTO type and arguments;
        /// here they differ only in the failure message.
        /// </summary>
        public async Task<Result<CPFindCredentialsResponse>> CPFindCredentialsSmartCard(CPSmartCardLoginDto dto, int sessionId, CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_60S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPFindCredentialsResponse>(new { sessionId }, dto, null, null, "Failed to find credentials via SmartCard", timeoutMilliseconds: TIMEOUT_60S, cancellationToken: timeoutCts.Token);
            }
        }

        public async Task<Result<CPFindCredentialsResponse>> CPFindSmartCard(CPSmartCardLoginDto dto, int sessionId, CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_60S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPFindCredentialsResponse>(new { sessionId }, dto, null, null, "Failed to find SmartCard", timeoutMilliseconds: TIMEOUT_60S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// Takes no CancellationToken parameter; the token passed on comes only from its own
        /// 5-second source.
        /// </summary>
        public async Task<Result<CPClientStatus>> CPGetStatus(int sessionId)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_5S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPClientStatus>(new { sessionId }, null, null, null, "Failed to get client status", timeoutMilliseconds: TIMEOUT_5S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// The CredUI flag and the inferred sessionId property go in one parameter object, on the
        /// 5-second bound.
        /// </summary>
        public async Task<Result<CPUpdateResponse>> CPPing(bool credUI, int sessionId)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_5S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPUpdateResponse>(new { CredUI = credUI, sessionId }, null, null, null, "Failed to ping", timeoutMilliseconds: TIMEOUT_5S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// Sends neither a session id nor any body, only the failure message and the 10-second
        /// bound.
        /// </summary>
        public async Task<Result> CPClearFailedLoginAttempts(CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_10S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<Result>(null, null, null, null, "Failed to clear failed login attempts", timeoutMilliseconds: TIMEOUT_10S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// The LSA calls take no session id, so the parameter object is null and the DTO is the
        /// whole request.
        /// </summary>
        public async Task<Result<CPLsaValidatorResponse>> CPLsaValidatePassword(CPLsaValidatePasswordDto dto, CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_60S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPLsaValidatorResponse>(null, dto, null, null, "Failed to validate password", timeoutMilliseconds: TIMEOUT_60S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// Same shape as CPLsaValidatePassword, with a change-password DTO and the same response
        /// type.
        /// </summary>
        public async Task<Result<CPLsaValidatorResponse>> CPLsaChangePassword(CPLsaChangePasswordDto dto, CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_60S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPLsaValidatorResponse>(null, dto, null, null, "Failed to change password", timeoutMilliseconds: TIMEOUT_60S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// Sends the ownership DTO with the session id, reading a CPTokenOwnershipResponse, on the
        /// 60-second bound.
        /// </summary>
        public async Task<Result<CPTokenOwnershipResponse>> CPValidateTokenOwnership(CPTokenOwnershipDto dto, int sessionId, CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_60S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPTokenOwnershipResponse>(new { sessionId }, dto, null, null, "Failed to validate token ownership", timeoutMilliseconds: TIMEOUT_60S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// The reset DTO is the body, with the session id as the parameter, on the 60-second bound.
        /// </summary>
        public async Task<Result<CPUpdateResponse>> CPResetPin(CPResetPinDto dto, int sessionId, CancellationToken ct)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_60S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<CPUpdateResponse>(new { sessionId }, dto, null, null, "Failed to reset pin", timeoutMilliseconds: TIMEOUT_60S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// The user id and the inferred sessionId property share the parameter object; sessionId
        /// defaults to -1 as in the Bluetooth calls.
        /// </summary>
        public async Task<Result<PhoneAppQrCodeResponse>> CPGetPhoneAppQrCode(string userId, int sessionId = -1, CancellationToken ct = default)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_60S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<PhoneAppQrCodeResponse>(new { UserId = userId, sessionId }, null, null, null, "Failed to get phone app QR code", timeoutMilliseconds: TIMEOUT_60S, cancellationToken: timeoutCts.Token);
            }
        }

        /// <summary>
        /// Uses the 120-second bound with the DTO as body; sessionId defaults to -1.
        /// </summary>
        public async Task<Result<OtpViaHubResponse>> CPRequestOtpViaHub(CPRequestOtpViaHubDto dto, int sessionId = -1, CancellationToken ct = default)
        {
            using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(TIMEOUT_120S)))
            {
                return await NamedPipeClient.SendRequestAndBuildResultFromResponse<OtpViaHubResponse>(new { sessionId }, dto, null, null, "Failed to send OTP request", timeoutMilliseconds: TIMEOUT_120S, cancellationToken: timeoutCts.Token);
            }
        }
    }
}
