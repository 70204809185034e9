/*
 * Runs a native messaging host over standard input and output. Main loops reading length-prefixed
 * JSON requests with Read, hands each one to ProcessMessage, and sends the returned string back
 * through Write. ProcessMessage dispatches on the request's "text" field and parses the optional
 * "query" string into one of the DTO types. It checks any GUIDs, then calls APICalls synchronously
 * through AsyncHelper.RunSync, passing the request's "token" where needed. Each reply is a string,
 * usually serialized JSON, which Write wraps as the "data" field of an outer object, and the loop
 * ends when Read returns null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using GateKeeper.Common;
using System;
using System.Collections.Generic;
using GateKeeper.DataService.Windows;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace GateKeeper.NativeMessaging.Windows {
    class Program {
        /// <summary>
        /// Shared by request parsing and reply building. The camel-case resolver maps a DTO
        /// property such as Pin to the JSON key "pin", and replies built with these settings are
        /// indented. The error objects below are serialized without these settings, so they come
        /// out compact.
        /// </summary>
        public static JsonSerializerSettings JsonSerializerSettings { get; private set; } = new JsonSerializerSettings {
            ContractResolver = new DefaultContractResolver {
                NamingStrategy = new CamelCaseNamingStrategy()
            },
            Formatting = Formatting.Indented,
        };
        /// <summary>
        /// Handles requests one at a time in arrival order. A request that throws inside the inner
        /// block gets no reply, and the loop moves on to the next one. An exception from Read
        /// itself, such as a JSON parse error, is caught by the outer block and ends the process
        /// with exit code 1, while Read returning null ends it normally.
        /// </summary>
        public static void Main(string[] args) {
            try {
                JObject data;
                while ((data = Read()) != null) {
                    try {
                        var message = ProcessMessage(data);
                        Write(message);
                        if (message == "exit") {
                            return;
                        }
                    }
                    catch (Exception) {
                    }
                }
            }
            catch (Exception) {

                // Reached only when Read or the loop itself throws; failures while handling a
                // single message never get here.
                Environment.Exit(1);
            }



        }

        /// <summary>
        /// Turns one request object into a reply string. The "text" key is required: if it is
        /// missing, reading its value throws and the outer catch replies with {"error": message}.
        /// "query" holds a JSON string that each case deserializes into its own DTO, and "token" is
        /// passed unchanged to the API calls. Both may be absent and are then null.
        /// </summary>
        public static string ProcessMessage(JObject data) {
            try {
                var text = data["text"].Value<string>();
                var query = data["query"]?.Value<string>();
                var token = data["token"]?.Value<string>();
                switch (text) {
                    // These three answer from the host process itself with no API call;
                    // session-user joins the session id and user name with a comma, e.g. 2, a
                    // comma, then the name.
                    case "user":
                        return Environment.UserName;
                    case "session":
                        return $"{Process.GetCurrentProcess().SessionId}";
                    case "session-user":
                        return $"{Process.GetCurrentProcess().SessionId},{Environment.UserName}";
                    case "new-session-user":
                        // Carries the same data as session-user, but wrapped in a Result and
                        // serialized with the shared settings, so keys come out as "data",
                        // "sessionID", "username" and "succeeded".
                        return JsonConvert.SerializeObject(GetSession(), JsonSerializerSettings);
                    case "user-token":
                        // Sends the PIN together with this process's session id and user name. Any
                        // failure, including a missing or malformed query, returns null rather
                        // than an error object.
                        try {
                            var queryObj = JsonConvert.DeserializeObject<UserTokenDto>(query, JsonSerializerSettings);
                            return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.GetUserToken(queryObj.Pin, Process.GetCurrentProcess().SessionId, Environment.UserName)), JsonSerializerSettings);
                        }
                        catch (Exception) {
                            return null;
                        }

                    // Parses the same PIN-only shape as user-token but passes null as the second
                    // argument, and like user-token it returns null on any failure.
                    case "verify-pin":
                        try {
                            var queryObj = JsonConvert.DeserializeObject<UserTokenDto>(query, JsonSerializerSettings);
                            return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.VerifyPin(queryObj.Pin, null)), JsonSerializerSettings);
                        }
                        catch (Exception) {
                            return null;
                        }

                    case "delete-credential":
                        try {
                            var idDto = JsonConvert.DeserializeObject<IdDto>(query, JsonSerializerSettings);
                            // An empty id, or a query that parses to null, gets "Id is required",
                            // and a non-GUID id gets the format error, so only a well-formed id
                            // reaches DeleteCredential. A missing query makes DeserializeObject
                            // throw, and the exception message is returned.
                            if (idDto == null || string.IsNullOrEmpty(idDto.Id)) {
                                return JsonConvert.SerializeObject(new { error = "Id is required" });
                            }
                            if (!Guid.TryParse(idDto.Id, out Guid credentialId)) {
                                return JsonConvert.SerializeObject(new { error = "Invalid credential ID format" });
                            }
                            return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.DeleteCredential(credentialId, token)), JsonSerializerSettings);
                        }
                        catch (Exception ea) {
                            return JsonConvert.SerializeObject(new { error = ea.Message });
                        }

                    case "delete-credentials-bulk":
                        try {
                            var ids = JsonConvert.DeserializeObject<IdListDto>(query, JsonSerializerSettings);
                            var idGuids = new List<Guid>();
                            // Every id is parsed before any delete is sent, so one bad entry
                            // rejects the whole batch: a list holding one valid GUID and "abc"
                            // returns the format error and nothing is deleted. An empty array
                            // passes an empty list on, and a query without "ids" throws here,
                            // replying with the exception message, ": " and the raw query.
                            foreach (var id in ids.Ids) {
                                if (!Guid.TryParse(id, out Guid g)) {
                                    return JsonConvert.SerializeObject(new { error = "Invalid credential ID format" });
                                }

                                idGuids.Add(g);
                            }
                            return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.DeleteCredentialsInBulk(idGuids, token)), JsonSerializerSettings);
                        }
                        catch (Exception ea) {
                            return JsonConvert.SerializeObject(new { error = ea.Message + ": " + query });
                        }
                    case "share-credential":
                        try {
                            var request = JsonConvert.DeserializeObject<ShareCredentialDto>(query, JsonSerializerSettings);
                            var userIdGuids = new List<Guid>();
                            // Expects {"id": credential, "ids": [user ids]}. The user ids are
                            // checked before the credential id, so when both are bad the reply
                            // names the user ID format.
                            foreach (var id in request.Ids) {
                                if (!Guid.TryParse(id, out Guid g)) {
                                    return JsonConvert.SerializeObject(new { error = "Invalid user ID format" });
                                }

                                userIdGuids.Add(g);
                            }
                            if (!Guid.TryParse(request.Id, out Guid idg)) {
                                return JsonConvert.SerializeObject(new { error = "Invalid credential ID format" });
                            }
                            return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.ShareCredential(idg, userIdGuids, token)), JsonSerializerSettings);
                        }
                        catch (Exception ea) {
                            return JsonConvert.SerializeObject(new { error = ea.Message + ": " + query });
                        }

                    case "export-credentials-bulk":
                        try {
                            var exportQuery = JsonConvert.DeserializeObject<ExportCredentialsInBulkDto>(query, JsonSerializerSettings);
                            // Only the PIN comes from the query; the token is the request's
                            // top-level one.
                            return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.ExportCredentialsInBulk(exportQuery.Pin, token)), JsonSerializerSettings);
                        }
                        catch (Exception ea) {
                            return JsonConvert.SerializeObject(new { error = ea.Message + ": " + query });
                        }

                    // update-credential and create-credential both parse an UpdateCredentialDto,
                    // and create-credentials-bulk expects a JSON array of them. If the query is an
                    // object instead, deserialization throws and the reply carries the exception
                    // message.
                    case "update-credential":
                        try {
                            var updateQuery = JsonConvert.DeserializeObject<UpdateCredentialDto>(query, JsonSerializerSettings);
                            return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.UpdateCredential(updateQuery, token)), JsonSerializerSettings);
                        }
                        catch (Exception ea) {
                            return JsonConvert.SerializeObject(new { error = ea.Message });
                        }

                    case "create-credential":
                        try {
                            var createQuery = JsonConvert.DeserializeObject<UpdateCredentialDto>(query, JsonSerializerSettings);
                            return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.CreateCredential(createQuery, token)), JsonSerializerSettings);
                        }
                        catch (Exception ea) {
                            return JsonConvert.SerializeObject(new { error = ea.Message });
                        }

                    case "create-credentials-bulk":
                        try {
                            var createBulkQuery = JsonConvert.DeserializeObject<List<UpdateCredentialDto>>(query, JsonSerializerSettings);
                            return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.CreateCredentialsInBulk(createBulkQuery, token)), JsonSerializerSettings);
                        }
                        catch (Exception ea) {
                            return JsonConvert.SerializeObject(new { error = ea.Message });
                        }

                    case "decrypt-credential":
                        try {
                            var idDto = JsonConvert.DeserializeObject<IdDto>(query, JsonSerializerSettings);
                            // Unlike delete-credential, an empty or null id is not checked
                            // separately: Guid.TryParse returns false for it, giving the format
                            // error. A query that parses to null throws instead and returns the
                            // exception message.
                            if (!Guid.TryParse(idDto.Id, out Guid credentialId)) {
                                return JsonConvert.SerializeObject(new { error = "Invalid credential ID format" });
                            }
                            return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.DecryptCredential(credentialId, token)), JsonSerializerSettings);
                        }
                        catch (Exception ea) {
                            return JsonConvert.SerializeObject(new { error = ea.Message });
                        }
                    case "use-credential":
                        try {
                            var useCredentialQuery = JsonConvert.DeserializeObject<UseCredentialDto>(query, JsonSerializerSettings);
                            if (!Guid.TryParse(useCredentialQuery.Id, out Guid credentialId)) {
                                return JsonConvert.SerializeObject(new { error = "Invalid credential ID format" });
                            }
                            // Only the credential id is validated as a GUID. UserId and
                            // ComputerName are passed through as plain strings, together with the
                            // request's top-level token.
                            return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.UseCredential(credentialId, useCredentialQuery.UserId, useCredentialQuery.ComputerName, token)), JsonSerializerSettings);
                        }
                        catch (Exception ea) {
                            return JsonConvert.SerializeObject(new { error = ea.Message });
                        }

                    // This and the later cases have no try of their own, so a failing call is
                    // answered by the outer catch with the exception message only.
                    case "current-user":
                        return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.GetUser(token)), JsonSerializerSettings);
                    case "share-users":
                        try {
                            var shareQuery = JsonConvert.DeserializeObject<ShareUserDto>(query, JsonSerializerSettings);
                            // Lower-cases a non-empty email before the lookup. A query that parses
                            // to null, or a null or empty email, is sent as null.
                            string email = shareQuery != null && !string.IsNullOrEmpty(shareQuery.Email) ? shareQuery.Email.ToLower() : null;
                            return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.GetAllUsers(email, token)), JsonSerializerSettings);
                        }
                        catch (Exception ea) {
                            return JsonConvert.SerializeObject(new { error = ea.Message });
                        }
                    case "all-credentials":
                        return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.GetCredentials(token)), JsonSerializerSettings);
                    case "session-information":
                        // Combines three API calls into one reply; see SessionInformation below.
                        return JsonConvert.SerializeObject(SessionInformation(token), JsonSerializerSettings);
                    case "client-status":
                        return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.GetClientStatus(token)), JsonSerializerSettings);
                    case "remote-status":
                        return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.GetRemoteStatus()), JsonSerializerSettings);
                    case "features":
                        return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.GetFeatures(token)), JsonSerializerSettings);
                    case "settings":
                        // Passes null rather than the request token.
                        return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.GetSettings(null)), JsonSerializerSettings);
                    case "match-rules":
                        return JsonConvert.SerializeObject(AsyncHelper.RunSync(() => APICalls.PasswordManagerRules()), JsonSerializerSettings);
                    case "exit":
                        return JsonConvert.SerializeObject(new { message = "exit" }, JsonSerializerSettings);
                    default:
                        // Unrecognised text is echoed back under an "unknown" key instead of
                        // "error", e.g. text "ping" gives {"unknown": "ping"}.
                        return JsonConvert.SerializeObject(new { unknown = text }, JsonSerializerSettings);
                }
            }
            catch (Exception ex) {
                return JsonConvert.SerializeObject(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Builds the reply from the current process alone, with no API call, and always marks it
        /// succeeded.
        /// </summary>
        private static Result<Session> GetSession() {

            return new Result<Session>() { Data = new Session() { SessionID = Process.GetCurrentProcess().SessionId, Username = Environment.UserName }, Succeeded = true };
        }
        /// <summary>
        /// Calls GetClientStatus, GetRemoteStatus and GetFeatures one after another, each blocking,
        /// and copies their data onto a SessionInformation seeded with this process's session id
        /// and user name. A null result or null Data skips that block, leaving those fields at
        /// their type defaults, yet Succeeded is still set to true. An exception from any call
        /// propagates to ProcessMessage's outer catch.
        /// </summary>
        private static Result<SessionInformation> SessionInformation(string token = null) {
            Result<SessionInformation> result = new Result<SessionInformation>();
            var clientStatus = AsyncHelper.RunSync(() => APICalls.GetClientStatus(token));
            var remoteStatus = AsyncHelper.RunSync(() => APICalls.GetRemoteStatus());
            var featureList = AsyncHelper.RunSync(() => APICalls.GetFeatures(token));
            result.Data = new SessionInformation() { SessionID = Process.GetCurrentProcess().SessionId, Username = Environment.UserName };
            result.Data.ClientFeatures = featureList?.Data;
            if (clientStatus != null && clientStatus.Data != null) {
                result.Data.BLECount = clientStatus.Data.BLECount;
                result.Data.FPCount = clientStatus.Data.FPCount;
                result.Data.ServerStatus = clientStatus.Data.ServerStatus;
                result.Data.ServerSync = clientStatus.Data.ServerSync;
                result.Data.NextServerSync = clientStatus.Data.NextServerSync;
                result.Data.ServerURL = clientStatus.Data.ServerURL;
                result.Data.VersionAsString = clientStatus.Data.VersionAsString;
                result.Data.Version = clientStatus.Data.Version;
                result.Data.ComputerName = clientStatus.Data.ComputerName;
            }
            if (remoteStatus != null && remoteStatus.Data != null) {
                result.Data.RemoteVersion = remoteStatus.Data.RemoteVersion;
                result.Data.IsRemote = remoteStatus.Data.IsRemote;
            }
            result.Succeeded = true;
            return result;
        }

        /// <summary>
        /// Reads one frame: a 4-byte length in machine byte order, then that many bytes of UTF-8
        /// JSON. A length of zero or less returns null, which ends Main's loop. At end of input
        /// nothing is read into the new buffer, so the length is 0 and the same path is taken.
        /// </summary>
        public static JObject Read() {
            var stdin = Console.OpenStandardInput();
            var lengthBytes = new byte[4];
            stdin.Read(lengthBytes, 0, 4);

            var length = BitConverter.ToInt32(lengthBytes, 0);
            if (length <= 0) {
                return null;
            }

            var message = new byte[length];
            var total = 0;
            // Stream.Read may return fewer bytes than requested, so reading repeats until the
            // frame is complete. If the stream ends early the loop stops and only the bytes
            // received are decoded, e.g. a 100-byte frame cut after 60 bytes decodes those 60.
            while (total < length) {
                var read = stdin.Read(message, total, length - total);
                if (read <= 0) {
                    break;
                }
                total += read;
            }

            // Invalid JSON throws here, outside Main's per-message catch.
            return JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(message, 0, total));
        }

        /// <summary>
        /// Sends one frame back. The reply string becomes the "data" field of an outer object, so a
        /// JSON reply arrives as an escaped string inside it and the receiver must parse it a
        /// second time.
        /// </summary>
        public static void Write(JToken data) {

            var json = new JObject();
            json["data"] = data;

            var bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));

            var stdout = Console.OpenStandardOutput();
            // Writes the length prefix byte by byte, lowest byte first: a 300-byte payload (0x12C)
            // gives 2C 01 00 00, which matches how Read decodes lengths on a little-endian
            // machine.
            stdout.WriteByte((byte)((bytes.Length >> 0) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 8) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 16) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 24) & 0xFF));
            stdout.Write(bytes, 0, bytes.Length);
            // Flushing pushes the whole frame out immediately instead of leaving it buffered until
            // more output is written.
            stdout.Flush();
        }
    }
}
