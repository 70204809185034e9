using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GateKeeper.Common;
using GateKeeper.Common.ServerDto;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.Cryptography;
using GateKeeper.DBSecure.Models;
using GateKeeper.Registry;
using GateKeeper.Transport.Http;

namespace GateKeeper.Core.HubAccess
{
    /// <summary>
    /// The service's client of the management hub, over HTTP(S) through the shared
    /// SecureHttpClientFactory client (its server certificate must validate without errors).
    ///
    /// Routes: every call is <c>POST {base}/api/{MethodName}</c>, named exactly after the method
    /// below, with a JSON body (Newtonsoft defaults: property names as written, enums as numbers,
    /// byte[] as Base64) and a JSON reply. {base} is the hub address from the settings: a host
    /// without a scheme is reached over https, and the port is the settings' port
    /// (default https://localhost:3015). Every call except RenewToken and GetServerVersion carries
    /// <c>Authorization: Bearer {jwt}</c>; a 401 reply drops the token so the main sync loop renews
    /// it. Any 2xx reply is success unless a method says otherwise.
    ///
    /// Secrets are held locally under CryptoService and travel in plain text inside TLS: user
    /// OTP secrets and credential passwords and secrets are decrypted before they are sent and
    /// encrypted again when they arrive. PIN hashes, recovery hashes and device keys travel as
    /// Base64 bytes.
    /// </summary>
    public class ServerSyncHelpers
    {
        private const int BATCH_SIZE = 400;
        private const int LOCK_SCREEN_IMAGE_ATTEMPTS = 3;
        private const int LOCK_SCREEN_IMAGE_RETRY_DELAY_MS = 5000;

        private static readonly string DATA_FOLDER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper");
        private static readonly string UPDATE_FOLDER = Path.Combine(DATA_FOLDER, "Update");
        private static readonly string PENDING_UPDATE_FILE = Path.Combine(UPDATE_FOLDER, "PendingUpdate.json");

        private static readonly JsonSerializerSettings RequestJsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly IAppContext _context;
        private readonly string _baseUrl;
        private readonly TokenSignature _tokenSignature = new TokenSignature();

        /// <summary>
        /// The hub's JWT for this computer; null until RenewToken succeeds.
        /// </summary>
        private string _token;

        /// <summary>
        /// Time of the newest scan already posted, so each scan is posted once.
        /// </summary>
        private DateTime _lastScanPosted = DateTime.MinValue;

        /// <summary>
        /// The installer started by TryClientUpdate in this run of the service.
        /// </summary>
        private Process _updateProcess;

        public ServerSyncHelpers(IAppContext context, string host, int port)
        {
            _context = context;
            _baseUrl = BuildBaseUrl(host, port);
        }

        public bool IsTokenNull => string.IsNullOrEmpty(Volatile.Read(ref _token));

        #region TOKEN AND SERVER
        /// <summary>
        /// Asks the hub for a token with a signed TokenRequestDto. Success needs a 200 or 201 reply
        /// holding a JWT whose signature validates; the code is the hub's status (202 disconnected,
        /// 428 unknown computer, 702 removed), or -1 when the hub can't be reached. Any failure
        /// drops the current token.
        /// </summary>
        public async Task<(bool, int)> RenewToken()
        {
            try
            {
                var (ipAddress, macAddress) = GetNetworkAddresses();
                var tokenRequest = new TokenRequestDto
                {
                    Name = Environment.MachineName,
                    IpAddress = ipAddress,
                    MacAddress = macAddress,
                    Secret = RegistryAccess.GetServerSecret(),
                    OperatingSystem = RegistryAccess.GetOSVersion(),
                    ClientVersion = ClientVersion.ToString()
                };
                tokenRequest.Signature = _tokenSignature.Sign(tokenRequest);

                using (var response = await PostAsync(tokenRequest, authorize: false))
                {
                    int status = (int)response.StatusCode;
                    if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                    {
                        var tokenResponse = JsonConvert.DeserializeObject<TokenResponseDto>(await response.Content.ReadAsStringAsync());
                        if (tokenResponse?.Token != null && _tokenSignature.Validate(tokenResponse))
                        {
                            Volatile.Write(ref _token, tokenResponse.Token.Jwt);
                            return (true, status);
                        }

                        LogHelper.Warn("RenewToken: the token's signature is not valid");
                    }

                    Volatile.Write(ref _token, null);
                    return (false, status);
                }
            }
            catch (Exception ex)
            {
                Volatile.Write(ref _token, null);
                LogHelper.Error("RenewToken: " + ex.Message);
                return (false, -1);
            }
        }

        public async Task<bool> Heartbeat()
        {
            return await PostForSuccess(new { UserId = _context.CurrentUser?.UserID, Time = DateTime.Now });
        }

        /// <summary>
        /// Reply {"ServerVersion": "x.y.z"}; null when the hub can't be reached or the text is not a
        /// version.
        /// </summary>
        public async Task<Version> GetServerVersion()
        {
            var reply = await PostForData<ServerVersionReply>(new { }, authorize: false);
            return Version.TryParse(reply?.ServerVersion, out var version) ? version : null;
        }

        /// <summary>
        /// Reply: ComputerDtoWithSerials. The code is the hub's status, or -1 when the hub can't be
        /// reached.
        /// </summary>
        public async Task<(ComputerDtoWithSerials, int)> GetComputerById()
        {
            try
            {
                using (var response = await PostAsync(new { ComputerId = RegistryAccess.ReadComputerID() }))
                {
                    int status = (int)response.StatusCode;
                    if (!response.IsSuccessStatusCode)
                    {
                        LogHelper.Warn($"GetComputerById: {status}");
                        return (null, status);
                    }

                    return (JsonConvert.DeserializeObject<ComputerDtoWithSerials>(await response.Content.ReadAsStringAsync()), status);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("GetComputerById: " + ex.Message);
                return (null, -1);
            }
        }

        public async Task<bool> PostComputerInfo()
        {
            var (ipAddress, macAddress) = GetNetworkAddresses();
            return await PostForSuccess(new
            {
                Name = Environment.MachineName,
                Domain = GetMachineDomain(),
                IpAddress = ipAddress,
                MacAddress = macAddress,
                OperatingSystem = RegistryAccess.GetOSVersion(),
                ClientVersion = ClientVersion.ToString()
            });
        }

        public async Task<bool> PostComputerUpdateStatus(UpdateStatus status, DateTime time)
        {
            return await PostForSuccess(new { Status = status, Time = time, ClientVersion = ClientVersion.ToString() });
        }

        public async Task<bool> PostComputerAccessLockState()
        {
            var settings = _context.CurrentSettings;
            return await PostForSuccess(new
            {
                settings.AccessLockState,
                settings.AccessLockStartTime,
                settings.AccessLockEndTime,
                settings.AccessLockCountsLeft
            });
        }

        public async Task<bool> PostComputerCredential(string username, string domain, string password)
        {
            return await PostForSuccess(new { Username = username, Domain = domain, Password = password });
        }

        /// <summary>
        /// Reply: the GKPwdMgrRules fields, each a comma-separated list.
        /// </summary>
        public async Task<GKPwdMgrRules> GetPwdMgrRules()
        {
            return await PostForData<GKPwdMgrRules>(new { });
        }

        /// <summary>
        /// Reply: the image bytes (image/png, image/bmp or image/jpeg), saved under
        /// %ProgramData%\GateKeeper as LockScreen with the matching extension; 204 or 404 means the
        /// hub has no image. attempt counts the tries made so far: a failure is tried again after a
        /// pause, up to LOCK_SCREEN_IMAGE_ATTEMPTS tries.
        /// </summary>
        public async Task DownloadLockScreenImage(int attempt)
        {
            try
            {
                using (var response = await PostAsync(new { }))
                {
                    if (response.StatusCode == HttpStatusCode.NoContent || response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return;
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        var image = await response.Content.ReadAsByteArrayAsync();
                        string extension;
                        switch (response.Content.Headers.ContentType?.MediaType)
                        {
                            case "image/png":
                                extension = ".png";
                                break;
                            case "image/bmp":
                                extension = ".bmp";
                                break;
                            default:
                                extension = ".jpg";
                                break;
                        }

                        Directory.CreateDirectory(DATA_FOLDER);
                        File.WriteAllBytes(Path.Combine(DATA_FOLDER, "LockScreen" + extension), image);
                        LogHelper.Info($"DownloadLockScreenImage: {image.Length} bytes");
                        return;
                    }

                    LogHelper.Warn($"DownloadLockScreenImage: {(int)response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("DownloadLockScreenImage: " + ex.Message);
            }

            if (attempt + 1 < LOCK_SCREEN_IMAGE_ATTEMPTS)
            {
                await Task.Delay(LOCK_SCREEN_IMAGE_RETRY_DELAY_MS);
                await DownloadLockScreenImage(attempt + 1);
            }
        }
        #endregion

        #region USERS
        /// <summary>
        /// Reply: the hub user with devices and credentials. 304 means the hub's copy has not
        /// changed, and existing is returned; null on any failure.
        /// </summary>
        public async Task<GKUser> GetUser(Guid userId, GKUser existing, bool isOnlineMode)
        {
            try
            {
                using (var response = await PostAsync(new { UserId = userId, existing?.Serial, IsOnlineMode = isOnlineMode }))
                {
                    if (response.StatusCode == HttpStatusCode.NotModified)
                    {
                        return existing;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        LogHelper.Warn($"GetUser: {(int)response.StatusCode}");
                        return null;
                    }

                    return ToGKUser(JsonConvert.DeserializeObject<HubUser>(await response.Content.ReadAsStringAsync()));
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("GetUser: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reply: a JSON array of hub users.
        /// </summary>
        public async Task<List<GKUser>> GetUsersInBulk(List<Guid> userIds)
        {
            var users = await PostForData<List<HubUser>>(new { UserIds = userIds });
            return users?.Select(ToGKUser).ToList();
        }

        /// <summary>
        /// Reply: a JSON array of UserDto.
        /// </summary>
        public async Task<List<UserDto>> GetAllUsersByEmail(string email)
        {
            return await PostForData<List<UserDto>>(new { Email = email });
        }

        /// <summary>
        /// Registers the user with its devices and credentials. Returns the hub's status: 201 when
        /// registered, otherwise the hub's code (700 no active licences, 701 licence limit reached,
        /// 409, 412, 490, 400, ...), or -1 when the hub can't be reached. A refusal whose JSON body
        /// holds a numeric Code throws UserRegistrationServerException with that code instead.
        /// </summary>
        public async Task<int> PostUser(GKUser user)
        {
            int status;
            string body;
            try
            {
                using (var response = await PostAsync(ToHubUser(user, true)))
                {
                    status = (int)response.StatusCode;
                    body = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("PostUser: " + ex.Message);
                return -1;
            }

            if (status != (int)HttpStatusCode.Created)
            {
                LogHelper.Warn($"PostUser: {status}");
                var code = ReadCode(body);
                if (code.HasValue)
                {
                    throw new UserRegistrationServerException(code.Value);
                }
            }

            return status;
        }

        /// <summary>
        /// Sends the user's own fields only; devices and credentials are left as the hub has them.
        /// </summary>
        public async Task<bool> PutUser(GKUser user)
        {
            return await PostForSuccess(ToHubUser(user, false));
        }

        public async Task<bool> PutRecoveryCode(Guid userId, byte[] code)
        {
            return await PostForSuccess(new { UserId = userId, RecoveryHash = code });
        }

        /// <summary>
        /// Reply: HubSessionInfo. Throws when the hub does not answer with one; the callers log it.
        /// </summary>
        public async Task<HubSessionInfo> PutConnectedUserInfo(ConnectedUser connectedUser)
        {
            var sessionInfo = await PostForData<HubSessionInfo>(new
            {
                connectedUser.UserID,
                connectedUser.DeviceID,
                connectedUser.DeviceIdentifier,
                connectedUser.DeviceType,
                connectedUser.SerialNumber,
                connectedUser.IsOTP,
                connectedUser.ConnectTime
            });

            return sessionInfo ?? throw new InvalidOperationException("The hub returned no session");
        }

        public async Task<bool> PutDisconnectedUserInfo(Guid userId)
        {
            return await PostForSuccess(new { UserId = userId });
        }

        public async Task<bool> PostIdpFlowIdAndSessionCode(Guid userId, string flowId, string sessionCode, bool approved)
        {
            return await PostForSuccess(new { UserId = userId, FlowId = flowId, SessionCode = sessionCode, Approved = approved });
        }

        /// <summary>
        /// Reply: SamlAssertionResponse.
        /// </summary>
        public async Task<SamlAssertionResponse> PostSamlAssertionRequest(Guid userId, string audience, string subject, string sessionCode)
        {
            return await PostForData<SamlAssertionResponse>(new { UserId = userId, Audience = audience, Subject = subject, SessionCode = sessionCode });
        }
        #endregion

        #region CREDENTIALS
        /// <summary>
        /// Reply: {"Serial": n, "Credentials": [...]}; 304 means nothing changed since serial. When
        /// nothing changed or the hub can't be reached, the connected user's cached credentials
        /// (or an empty list) come back with the serial that was passed.
        /// </summary>
        public async Task<(List<Credential>, int)> GetCurrentUserCredentials(Guid userId, int serial)
        {
            try
            {
                using (var response = await PostAsync(new { UserId = userId, Serial = serial }))
                {
                    if (response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotModified)
                    {
                        var reply = JsonConvert.DeserializeObject<HubCredentials>(await response.Content.ReadAsStringAsync());
                        var credentials = (reply?.Credentials ?? new List<HubCredential>()).Select(c => new Credential
                        {
                            ID = c.ID,
                            Type = c.Type,
                            Username = c.Username,
                            Domain = c.Domain,
                            PasswordBytes = CryptoService.Encrypt(c.Password),
                            Secret = CryptoService.Encrypt(c.Secret),
                            Meta = c.Meta ?? "",
                            ParentCredentialId = c.ParentCredentialId
                        }).ToList();

                        return (credentials, reply?.Serial ?? serial);
                    }

                    if (response.StatusCode != HttpStatusCode.NotModified)
                    {
                        LogHelper.Warn($"GetCurrentUserCredentials: {(int)response.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("GetCurrentUserCredentials: " + ex.Message);
            }

            var currentUser = _context.CurrentUser;
            var cached = currentUser != null && currentUser.UserID == userId ? currentUser.Credentials : null;
            return (cached ?? new List<Credential>(), serial);
        }

        public async Task<bool> PutCredential(Guid userId, GKCredential credential, bool isCP)
        {
            return await PostForSuccess(new { UserId = userId, IsCP = isCP, Credential = ToHubCredential(credential) });
        }

        public async Task<bool> PostCredentialsInBulk(Guid userId, List<GKCredential> credentials)
        {
            return await PostForSuccess(new { UserId = userId, Credentials = credentials.Select(ToHubCredential).ToList() });
        }

        public async Task<bool> DeleteCredential(Guid userId, Guid credentialId)
        {
            return await PostForSuccess(new { UserId = userId, CredentialId = credentialId });
        }

        public async Task<bool> DeleteCredentialsInBulk(Guid userId, List<Guid> credentialIds)
        {
            return await PostForSuccess(new { UserId = userId, CredentialIds = credentialIds });
        }

        public async Task<bool> ShareCredential(Guid userId, Guid credentialId, List<Guid> shareUserIds)
        {
            return await PostForSuccess(new { UserId = userId, CredentialId = credentialId, ShareUserIds = shareUserIds });
        }
        #endregion

        #region DEVICES
        /// <summary>
        /// Reply: a JSON array of the device identifiers the hub has no registration for.
        /// </summary>
        public async Task<List<string>> GetUnregisteredDevices(List<string> deviceIdentifiers)
        {
            return await PostForData<List<string>>(new { DeviceIds = deviceIdentifiers });
        }

        public async Task<bool> PutDevice(Guid userId, GKDevice device, bool isCP)
        {
            return await PostForSuccess(new { UserId = userId, IsCP = isCP, Device = ToHubDevice(device) });
        }

        public async Task<bool> PutDeviceBattery(Guid userId, GKDevice device)
        {
            return await PostForSuccess(new { UserId = userId, DeviceId = device.ID, device.Battery });
        }

        public async Task<bool> DeleteDevice(Guid userId, Guid deviceId)
        {
            return await PostForSuccess(new { UserId = userId, DeviceId = deviceId });
        }

        public async Task<bool> UpdateSmartCard(Guid userId, GKDevice device, bool isCP)
        {
            return await PostForSuccess(new { UserId = userId, IsCP = isCP, Device = ToHubDevice(device) });
        }

        /// <summary>
        /// Asks whether the device's new PIN hash may be used. 2xx succeeds; 409 (Conflict) means the
        /// PIN was used before; null when the hub can't be reached.
        /// </summary>
        public async Task<Result> PinHashCheck(Guid userId, GKDevice device, bool isCP)
        {
            try
            {
                using (var response = await PostAsync(new { UserId = userId, IsCP = isCP, DeviceId = device.ID, device.PINHash }))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        return Result.Success();
                    }

                    return Result.Fail($"PinHashCheck: {(int)response.StatusCode}", response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("PinHashCheck: " + ex.Message);
                return null;
            }
        }
        #endregion

        #region LOGS AND SCANS
        /// <summary>
        /// Posts the stored events, oldest first, in batches of BATCH_SIZE as {"Events": [...]};
        /// each accepted batch is deleted locally. Adds SyncCodes.PostLogs when all were posted.
        /// </summary>
        public async Task<long> PostLogs(long syncCode)
        {
            try
            {
                var events = (await _context.DBAccessSecure.GetManyAsync<GKEvent>()).OrderBy(x => x.Time).ToList();
                if (events.Count == 0)
                {
                    return syncCode;
                }

                for (int i = 0; i < events.Count; i += BATCH_SIZE)
                {
                    var batch = events.Skip(i).Take(BATCH_SIZE).ToList();
                    if (!await PostForSuccess(new { Events = batch }))
                    {
                        return syncCode;
                    }

                    await _context.DBAccessSecure.DeleteRangeAsync(batch);
                }

                return syncCode | (long)SyncCodes.PostLogs;
            }
            catch (Exception ex)
            {
                LogHelper.Error("PostLogs: " + ex.Message);
                return syncCode;
            }
        }

        /// <summary>
        /// Posts the lock and unlock decisions recorded since the last post as {"Scans": [...]}.
        /// Adds SyncCodes.PostScans when posted.
        /// </summary>
        public async Task<long> PostScans(long syncCode)
        {
            var queue = _context.BLEManager?.Scans;
            if (queue == null)
            {
                return syncCode;
            }

            var scans = queue.Peek(queue.Count).Where(x => x.DateTime > _lastScanPosted).ToList();
            if (scans.Count == 0)
            {
                return syncCode;
            }

            if (!await PostForSuccess(new { Scans = scans }))
            {
                return syncCode;
            }

            _lastScanPosted = scans.Max(x => x.DateTime);
            return syncCode | (long)SyncCodes.PostScans;
        }

        /// <summary>
        /// Posts the keys seen in the last minute with their latest decision, as
        /// {"Devices": [{"DeviceAddress", "Time", "Decision"}]}; nothing is sent when none were seen.
        /// </summary>
        public async Task<bool> PostScannedDevices()
        {
            var decisions = _context.BLEManager?.KeyAllDecisions;
            if (decisions == null || decisions.IsEmpty)
            {
                return true;
            }

            var devices = decisions.Select(x => new { DeviceAddress = x.Key, x.Value.Time, Decision = (int)x.Value.Decision }).ToList();
            return await PostForSuccess(new { Devices = devices });
        }
        #endregion

        #region CLIENT UPDATE
        /// <summary>
        /// The result of an update started by TryClientUpdate that the hub has not been told yet:
        /// Success once the running version reaches the target, Failed when the installer ended
        /// without reaching it, null while it runs or when nothing is pending.
        /// </summary>
        public Task<UpdateStatus?> CheckUpdateStatus()
        {
            UpdateStatus? status = null;
            try
            {
                var pending = ReadPendingUpdate();
                if (pending != null && !pending.Reported && Version.TryParse(pending.TargetVersion, out var target))
                {
                    if (ClientVersion >= target)
                    {
                        status = UpdateStatus.Success;
                        File.Delete(PENDING_UPDATE_FILE);
                    }
                    else if (_updateProcess == null || _updateProcess.HasExited)
                    {
                        // Kept, marked as reported, so the same target is not installed again.
                        status = UpdateStatus.Failed;
                        pending.Reported = true;
                        File.WriteAllText(PENDING_UPDATE_FILE, JsonConvert.SerializeObject(pending));
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("CheckUpdateStatus: " + ex.Message);
            }

            return Task.FromResult(status);
        }

        /// <summary>
        /// Installs the hub's target version once it is newer than the running one and its trigger
        /// time has passed: downloads TargetVersionURL, checks the file's SHA-256 (hex) against the
        /// hub's checksum, and starts it (an .msi through msiexec). A target already tried is not
        /// tried again.
        /// </summary>
        public async Task<bool> TryClientUpdate()
        {
            try
            {
                var settings = _context.CurrentSettings;
                if (string.IsNullOrEmpty(settings.TargetVersionURL) || string.IsNullOrEmpty(settings.UpdateFileHash)
                    || !Version.TryParse(settings.TargetVersion, out var target) || target <= ClientVersion
                    || settings.SoftwareUpdateTriggerTime > DateTime.Now)
                {
                    return false;
                }

                if ((_updateProcess != null && !_updateProcess.HasExited) || ReadPendingUpdate()?.TargetVersion == settings.TargetVersion)
                {
                    return false;
                }

                byte[] installer;
                using (var client = SecureHttpClientFactory.Create(TimeSpan.FromMinutes(10)))
                {
                    installer = await client.GetByteArrayAsync(settings.TargetVersionURL);
                }

                string hash;
                using (var sha = SHA256.Create())
                {
                    hash = BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", "");
                }

                if (!string.Equals(hash, settings.UpdateFileHash, StringComparison.OrdinalIgnoreCase))
                {
                    LogHelper.Warn("TryClientUpdate: the downloaded file does not match the checksum");
                    return false;
                }

                var fileName = Path.GetFileName(new Uri(settings.TargetVersionURL).LocalPath);
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = "GateKeeperUpdate.msi";
                }

                Directory.CreateDirectory(UPDATE_FOLDER);
                var path = Path.Combine(UPDATE_FOLDER, fileName);
                File.WriteAllBytes(path, installer);
                File.WriteAllText(PENDING_UPDATE_FILE, JsonConvert.SerializeObject(new PendingUpdate { TargetVersion = settings.TargetVersion }));

                LogHelper.Info($"TryClientUpdate: installing {settings.TargetVersion}");
                _updateProcess = path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                    ? Process.Start("msiexec", $"/i \"{path}\" /qn")
                    : Process.Start(path);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("TryClientUpdate: " + ex.Message);
                return false;
            }
        }

        private static PendingUpdate ReadPendingUpdate()
        {
            return File.Exists(PENDING_UPDATE_FILE) ? JsonConvert.DeserializeObject<PendingUpdate>(File.ReadAllText(PENDING_UPDATE_FILE)) : null;
        }
        #endregion

        #region CREDENTIAL PROVIDER
        /// <summary>
        /// Reply: the hub user owning the device, with devices and credentials; null when none.
        /// </summary>
        public async Task<GKUser> CPUserByDeviceIdOnHub(string deviceId)
        {
            return ToGKUser(await PostForData<HubUser>(new { DeviceId = deviceId }));
        }

        /// <summary>
        /// Reply: a JSON array of the hub users owning any of the devices.
        /// </summary>
        public async Task<List<GKUser>> CPUsersByDeviceIdsOnHub(List<string> deviceIds)
        {
            var users = await PostForData<List<HubUser>>(new { DeviceIds = deviceIds });
            return users?.Select(ToGKUser).ToList();
        }

        public async Task<GKUser> CPUserByEmailOnHub(string email)
        {
            return ToGKUser(await PostForData<HubUser>(new { Email = email }));
        }

        /// <summary>
        /// Sends the recovery code's hash (the form PutRecoveryCode stores), never the code.
        /// </summary>
        public async Task<GKUser> CPUserByReceoveryCodeOnHub(string recoveryCode)
        {
            return ToGKUser(await PostForData<HubUser>(new { RecoveryHash = CommonUtilities.ComputeHash(recoveryCode) }));
        }

        /// <summary>
        /// Reply: OtpViaHubResponse.
        /// </summary>
        public async Task<OtpViaHubResponse> CPPostRequestOtpViaHub(string userId, int method)
        {
            return await PostForData<OtpViaHubResponse>(new { UserId = userId, Method = method });
        }
        #endregion

        #region HTTP
        private static string BuildBaseUrl(string host, int port)
        {
            if (string.IsNullOrEmpty(host))
            {
                return null;
            }

            var address = host.Contains("://") ? host : "https://" + host;
            return new UriBuilder(address) { Port = port }.Uri.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// POSTs body as JSON to {base}/api/{call}. A 401 drops the token the request carried.
        /// </summary>
        private async Task<HttpResponseMessage> PostAsync(object body, bool authorize = true, [CallerMemberName] string call = "")
        {
            if (_baseUrl == null)
            {
                throw new InvalidOperationException("No hub address");
            }

            var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/{call}")
            {
                Content = new StringContent(JsonConvert.SerializeObject(body, RequestJsonSettings), Encoding.UTF8, "application/json")
            };

            var token = Volatile.Read(ref _token);
            if (authorize && token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            else if (call == nameof(RenewToken))
            {
                var apiKey = RegistryAccess.GetServerApiKey();
                if (!string.IsNullOrEmpty(apiKey))
                {
                    request.Headers.Add("ApiKey", apiKey);
                }
            }

            using (request)
            {
                var response = await SecureHttpClientFactory.Instance.SendAsync(request);
                if (authorize && token != null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Interlocked.CompareExchange(ref _token, null, token);
                }

                return response;
            }
        }

        private async Task<bool> PostForSuccess(object body, [CallerMemberName] string call = "")
        {
            try
            {
                using (var response = await PostAsync(body, true, call))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        LogHelper.Warn($"{call}: {(int)response.StatusCode}");
                    }

                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"{call}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The reply deserialized as T, or null on a non-2xx reply, an empty body or an error.
        /// </summary>
        private async Task<T> PostForData<T>(object body, bool authorize = true, [CallerMemberName] string call = "") where T : class
        {
            try
            {
                using (var response = await PostAsync(body, authorize, call))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        LogHelper.Warn($"{call}: {(int)response.StatusCode}");
                        return null;
                    }

                    return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"{call}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The numeric "Code" of a JSON object body (any letter case), if there is one.
        /// </summary>
        private static int? ReadCode(string body)
        {
            try
            {
                var code = JObject.Parse(body).GetValue("Code", StringComparison.OrdinalIgnoreCase);
                return code != null && code.Type == JTokenType.Integer ? (int?)code.Value<int>() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion

        #region COMPUTER INFO
        private static Version ClientVersion => (Assembly.GetEntryAssembly() ?? typeof(ServerSyncHelpers).Assembly).GetName().Version;

        /// <summary>
        /// The first IPv4 address of an interface that is up and not loopback, and that interface's
        /// MAC address; empty strings when there is none.
        /// </summary>
        private static (string, string) GetNetworkAddresses()
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }

                    var address = nic.GetIPProperties().UnicastAddresses.FirstOrDefault(x => x.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (address != null)
                    {
                        return (address.Address.ToString(), nic.GetPhysicalAddress().ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("GetNetworkAddresses: " + ex.Message);
            }

            return ("", "");
        }

        private static string GetMachineDomain()
        {
            try
            {
                return IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            catch (Exception)
            {
                return "";
            }
        }
        #endregion

        #region WIRE MODELS
        private static HubUser ToHubUser(GKUser user, bool withDevicesAndCredentials)
        {
            return new HubUser
            {
                ID = user.ID,
                Serial = user.Serial,
                Name = user.Name,
                Email = user.Email,
                EmployeeId = user.EmployeeId,
                Phone = user.Phone,
                PhoneExt = user.PhoneExt,
                Secret = Plain(user.Secret),
                RecoveryHash = user.RecoveryHash,
                OTPVerified = user.OTPVerified,
                PhoneAppRegistered = user.PhoneAppRegistered,
                PhoneAppRegistrationPromptDate = user.PhoneAppRegistrationPromptDate,
                Devices = withDevicesAndCredentials ? user.Devices?.Select(ToHubDevice).ToList() : null,
                Credentials = withDevicesAndCredentials ? user.Credentials?.Select(ToHubCredential).ToList() : null
            };
        }

        private static HubDevice ToHubDevice(GKDevice device)
        {
            return new HubDevice
            {
                ID = device.ID,
                Type = device.Type,
                DeviceID = device.DeviceID,
                SerialNumber = device.SerialNumber,
                FirmwareVersion = device.FirmwareVersion,
                Battery = device.Battery,
                SecureKey = device.SecureKey,
                PINHash = device.PINHash,
                PINExpireTime = device.PINExpireTime,
                PINResetTime = device.PINResetTime
            };
        }

        private static HubCredential ToHubCredential(GKCredential credential)
        {
            return new HubCredential
            {
                ID = credential.ID,
                Type = credential.Type,
                Domain = credential.Domain,
                Username = credential.Username,
                Password = Plain(credential.Password),
                Secret = Plain(credential.Secret),
                Meta = credential.Meta,
                ParentCredentialId = credential.ParentCredentialId
            };
        }

        private static GKUser ToGKUser(HubUser hubUser)
        {
            if (hubUser == null)
            {
                return null;
            }

            var user = new GKUser
            {
                ID = hubUser.ID,
                Serial = hubUser.Serial,
                Name = hubUser.Name,
                Email = hubUser.Email,
                EmployeeId = hubUser.EmployeeId,
                Phone = hubUser.Phone,
                PhoneExt = hubUser.PhoneExt,
                Secret = CryptoService.Encrypt(hubUser.Secret),
                RecoveryHash = hubUser.RecoveryHash,
                OTPVerified = hubUser.OTPVerified,
                PhoneAppRegistered = hubUser.PhoneAppRegistered,
                PhoneAppRegistrationPromptDate = hubUser.PhoneAppRegistrationPromptDate
            };

            user.Devices = (hubUser.Devices ?? new List<HubDevice>()).Select(x => new GKDevice
            {
                ID = x.ID,
                Type = x.Type,
                DeviceID = x.DeviceID,
                SerialNumber = x.SerialNumber,
                FirmwareVersion = x.FirmwareVersion,
                Battery = x.Battery,
                SecureKey = x.SecureKey,
                PINHash = x.PINHash,
                PINExpireTime = x.PINExpireTime,
                PINResetTime = x.PINResetTime,
                UserID = user.ID
            }).ToList();

            user.Credentials = (hubUser.Credentials ?? new List<HubCredential>()).Select(x => new GKCredential
            {
                ID = x.ID,
                Type = x.Type,
                Domain = x.Domain,
                Username = x.Username,
                Password = CryptoService.Encrypt(x.Password),
                Secret = CryptoService.Encrypt(x.Secret),
                Meta = x.Meta,
                ParentCredentialId = x.ParentCredentialId,
                UserID = user.ID
            }).ToList();

            return user;
        }

        /// <summary>
        /// CryptoService text of a stored secret; null stays null.
        /// </summary>
        private static string Plain(byte[] encrypted)
        {
            return encrypted == null ? null : CryptoService.Decrypt(encrypted);
        }

        internal class HubUser
        {
            public Guid ID { get; set; }
            public int Serial { get; set; }
            public string Name { get; set; }
            public string Email { get; set; }
            public string EmployeeId { get; set; }
            public string Phone { get; set; }
            public string PhoneExt { get; set; }
            public string Secret { get; set; }
            public byte[] RecoveryHash { get; set; }
            public bool OTPVerified { get; set; }
            public bool PhoneAppRegistered { get; set; }
            public DateTime PhoneAppRegistrationPromptDate { get; set; }
            public List<HubDevice> Devices { get; set; }
            public List<HubCredential> Credentials { get; set; }
        }

        internal class HubDevice
        {
            public Guid ID { get; set; }
            public DeviceType Type { get; set; }
            public string DeviceID { get; set; }
            public string SerialNumber { get; set; }
            public int FirmwareVersion { get; set; }
            public int Battery { get; set; }
            public byte[] SecureKey { get; set; }
            public byte[] PINHash { get; set; }
            public DateTime PINExpireTime { get; set; }
            public DateTime PINResetTime { get; set; }
        }

        internal class HubCredential
        {
            public Guid ID { get; set; }
            public CredentialType Type { get; set; }
            public string Domain { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public string Secret { get; set; }
            public string Meta { get; set; }
            public Guid? ParentCredentialId { get; set; }
        }

        internal class HubCredentials
        {
            public int Serial { get; set; }
            public List<HubCredential> Credentials { get; set; }
        }

        internal class ServerVersionReply
        {
            public string ServerVersion { get; set; }
        }

        internal class PendingUpdate
        {
            public string TargetVersion { get; set; }
            public bool Reported { get; set; }
        }
        #endregion
    }
}
