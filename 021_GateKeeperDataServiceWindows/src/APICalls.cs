/*
 * Exposes the REST API of a service on the local machine as static async methods, each sending one
 * HTTP request and folding the outcome into a Result or Result<T>; most of them catch exceptions
 * rather than throwing. On type initialization the base URL is fixed once by probing an HTTPS port
 * and falling back to plain HTTP, and every method then builds its URL from that value plus a
 * controller path and a query string. Two HttpClient instances share one handler: a 60-second
 * client for ordinary calls and a 5-second client for status, version, event and
 * credential-provider polling. Success bodies are JSON parsed with Newtonsoft.Json, and failures
 * become fixed or status-derived error strings, sometimes also logged through Serilog. The only
 * state shared between calls is the static base URL, handler and clients.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.ConstrainedExecution;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using Newtonsoft.Json;
using Serilog;

namespace GateKeeper.DataService.Windows
{
    /// <summary>
    /// Stateless apart from its static fields, so methods can be called in any order and
    /// concurrently; HttpClient instances support concurrent requests. Nearly every method follows
    /// one pattern: build the URL, send, and on a success status read the body and set Succeeded.
    /// Most failures become an ErrorMessage or a log entry rather than an exception.
    /// </summary>
    public static class APICallsHttp
    {
        /// <summary>
        /// Evaluated once, during type initialization, through the BaseUrl getter, so the first
        /// access to any member of this class waits for that probe to finish. Static initializers
        /// run in textual order, so this field is set before the handler and clients below exist,
        /// which is why BaseUrl builds its own handler and client instead of using them. The chosen
        /// address stays fixed for the life of the loaded type, even if the other port later
        /// becomes reachable.
        /// </summary>
        private static readonly string _baseURL = BaseUrl;

        /// <summary>
        /// Picks between HTTPS on port 12199 and HTTP on port 12190 by sending one GET to the HTTPS
        /// About/GetClientVersion endpoint and blocking on its result. Only a success status
        /// selects HTTPS. A non-success status, or any exception such as a refused connection, a
        /// TLS failure or a timeout, falls through to the HTTP address. No Timeout is set on this
        /// client, so HttpClient's default of 100 seconds bounds the probe.
        /// </summary>
        private static string BaseUrl
        {
            get
            {
                try
                {
                    // A dedicated handler is required here because _httpClientHandler is declared
                    // after _baseURL and is still null while this getter runs during static
                    // initialization.
                    var httpClientHandler = new HttpClientHandler();
                   // Accepts the server certificate when there are no policy errors, or otherwise
                   // when the request URI is a loopback address. Uri.IsLoopback is true for
                   // localhost, so for this probe the second test always holds and certificate
                   // errors do not make the probe fail.
                   httpClientHandler.ServerCertificateCustomValidationCallback = (message, certificate2, arg3, arg4) => arg4 == SslPolicyErrors.None || message.RequestUri?.IsLoopback == true;
                    // The using declaration disposes this client, and with it the handler it owns,
                    // when the getter returns, so the probe leaves no open connection behind.
                    using var httpClient = new HttpClient(httpClientHandler);
                    
                    // Blocking with .Result wraps any failure in an AggregateException, which the
                    // empty catch below absorbs just like a direct exception would be.
                    var request = httpClient.GetAsync("https://localhost:12199/api/v3/About/GetClientVersion").Result;

                    if (request.IsSuccessStatusCode)
                    {
                        // The returned base already ends in /api/v3, so every path built below
                        // begins at the controller segment, e.g. _baseURL +
                        // "/Devices/GetAllDevices".
                        return "https://localhost:12199/api/v3";
                    }
                }
                catch (Exception e)
                { }

                // Plain HTTP on a different port, so the certificate callback never runs for
                // requests built on this address.
                return "http://localhost:12190/api/v3";
            }
        }

        /// <summary>
        /// Shared by both clients below, and never disposed because the static clients live as long
        /// as the type. It applies the same certificate rule as the probe: no policy errors, or any
        /// loopback request URI. Both possible base URLs point at localhost, so certificate errors
        /// do not reject calls made through this handler.
        /// </summary>
        private static readonly HttpClientHandler _httpClientHandler = new HttpClientHandler()
        {
            ServerCertificateCustomValidationCallback = (message, certificate2, arg3, arg4) => arg4 == SslPolicyErrors.None || message.RequestUri?.IsLoopback == true
        };
        /// <summary>
        /// Default client for calls that may wait on user action or remote work. A request that
        /// runs past 60 seconds is cancelled with a TaskCanceledException, which each method's
        /// catch turns into a failed Result; ShareCredential has no catch, so there the exception
        /// reaches the caller.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient(_httpClientHandler) { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>
        /// Use only for ultrafast calls (ex: called once per process starting)
        /// </summary>
        private static readonly HttpClient _httpFastClient = new HttpClient(_httpClientHandler) { Timeout = TimeSpan.FromSeconds(5) };

        #region user

        /// <summary>
        /// Fetches the current user. The token goes into the query as-is, and a null token produces
        /// an empty token= parameter because string interpolation renders null as an empty string.
        /// On a success status the body is parsed into ConnectedUser; transport or parse exceptions
        /// are logged, and the Result comes back with whatever was set before the throw.
        /// </summary>
        public static async Task<Result<ConnectedUser>> GetUser(string token = null)
        {
            var result = new Result<ConnectedUser>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/UserSettings/GetCurrentUser?token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<ConnectedUser>(result_str);
                    result.Succeeded = true;
                }

                // This runs on success and on failure alike, so callers should branch on Succeeded
                // rather than on whether ErrorMessage is empty.
                result.ErrorMessage = request.ReasonPhrase;
            }
            catch (Exception e)
            {
                Log.Error("Error while getting user info. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Signs the user in with a PIN passed in the query string. Every outcome other than a
        /// success status, including exceptions, produces the same message, so the caller cannot
        /// tell a wrong PIN from an unreachable service.
        /// </summary>
        public static async Task<Result> ConnectUser(string pin)
        {
            var result = new Result();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/UserSettings/ConnectUser?pin={pin}");

                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    result.ErrorMessage = "";
                }
                else
                {
                    result.Succeeded = false;
                    result.ErrorMessage = "Incorrect PIN or token not in range";
                }
            }
            catch (Exception e)
            {
                result.Succeeded = false;
                result.ErrorMessage = "Incorrect PIN or token not in range";
            }

            return result;
        }

        /// <summary>
        /// Sends UserID, Name and Email as a JSON body in a PUT. Non-success statuses map to the
        /// status name as text (NotFound, Unauthorized, InternalServerError, Conflict, BadRequest),
        /// and any other code maps to Unknown; an exception is logged and leaves ErrorMessage
        /// unset.
        /// </summary>
        public static async Task<Result> UpdateUser(Guid userID, string name, string email)
        {
            var result = new Result();
            try
            {
                // The property names of this anonymous type become the JSON keys exactly as
                // spelled, so renaming one changes what the server receives.
                var dto = new
                {
                    UserID = userID,
                    Name = name,
                    Email = email
                };

                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/UserSettings/UpdateUser", content);

                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                }
                else if (request.StatusCode == HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (request.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else if (request.StatusCode == HttpStatusCode.InternalServerError)
                {
                    result.ErrorMessage = "InternalServerError";
                }
                else if (request.StatusCode == HttpStatusCode.Conflict)
                {
                    result.ErrorMessage = "Conflict";
                }
                else if (request.StatusCode == HttpStatusCode.BadRequest)
                {
                    result.ErrorMessage = "BadRequest";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while updating user. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Reads the recovery code for a PIN. The success body is expected to be a JSON object, and
        /// only its RecoveryCode property is kept. 401, 404 and 503 map to their status names;
        /// other statuses and every exception, including a malformed body, map to Unknown without
        /// logging.
        /// </summary>
        public static async Task<Result<string>> GetRecoveryCode(string pin)
        {
            var result = new Result<string>();

            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/UserSettings/RecoveryCode?pin={pin}");

                if (request.IsSuccessStatusCode)
                {
                    var response = await request.Content.ReadAsStringAsync();
                    // Template for DeserializeAnonymousType. Its shape tells Newtonsoft which
                    // property to read and as what type; its own value is never used.
                    var json = new
                    {
                        RecoveryCode = ""
                    };
                    result.Data = JsonConvert.DeserializeAnonymousType(response, json).RecoveryCode;
                    result.Succeeded = true;
                }
                else if (request.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else if (request.StatusCode == HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (request.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    result.ErrorMessage = "ServiceUnavailable";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception e)
            {
                result.ErrorMessage = "Unknown";
            }

            return result;
        }

        /// <summary>
        /// PUTs the PIN with AdminOnly fixed to false and, on success, parses the body into
        /// FindCredentialsInfo. A 404 yields NotFound, and every other failure, including an
        /// exception, yields Unknown.
        /// </summary>
        public static async Task<Result<FindCredentialsInfo>> FindCredentials(string pin)
        {
            var result = new Result<FindCredentialsInfo>();

            try
            {
                // AdminOnly is hard-coded here, so callers cannot widen or narrow the search
                // through this method.
                var dto = new
                {
                    PIN = pin,
                    AdminOnly = false
                };

                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/API/FindCredentials", content);

                if (request.IsSuccessStatusCode)
                {
                    var response = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<FindCredentialsInfo>(response);
                    result.Succeeded = true;
                }
                else if (request.StatusCode == HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception e)
            {
                result.ErrorMessage = "Unknown";
            }

            return result;
        }

        /// <summary>
        /// Looks up a user by email address inserted directly into the query. The body is parsed
        /// into GateKeeperUser. Any failure, whether a non-success status or an exception, produces
        /// the same message, so a missing user and a network error look alike to the caller.
        /// </summary>
        public static async Task<Result<GateKeeperUser>> FindUserByEmail(String email)
        {
            var result = new Result<GateKeeperUser>();

            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/UserSettings/FindUserByEmail?email={email}");

                if (request.IsSuccessStatusCode)
                {
                    var response = await request.Content.ReadAsStringAsync();

                    result.Data = JsonConvert.DeserializeObject<GateKeeperUser>(response);
                    result.Succeeded = true;
                    result.ErrorMessage = "";
                }
                else
                {
                    result.Succeeded = false;
                    result.ErrorMessage = "Incorrect Email address";
                }
            }
            catch (Exception e)
            {
                result.Succeeded = false;
                result.ErrorMessage = "Incorrect Email address";
            }

            return result;
        }

        /// <summary>
        /// Signs in with a user id and a one-time code, both in the query. The Guid is written in
        /// its default hyphenated form. A non-success status reports an incorrect code, while an
        /// exception reports a message that mentions the email as well.
        /// </summary>
        public static async Task<Result> ConnectUserWithOTP(Guid id, string code)
        {
            var result = new Result();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/UserSettings/ConnectUserWithOTP?id={id}&code={code}");

                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    result.ErrorMessage = "";
                }
                else
                {
                    result.Succeeded = false;
                    result.ErrorMessage = "Incorrect OTP Code";
                }
            }
            catch (Exception e)
            {
                result.Succeeded = false;
                result.ErrorMessage = "Incorrect Email or OTP Code";
            }

            return result;
        }

        /// <summary>
        /// Smart-card sign-in takes only the PIN here. As with ConnectUser, every failure path
        /// collapses to one message.
        /// </summary>
        public static async Task<Result> ConnectUserWithSmartCard(string pin)
        {
            var result = new Result();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/UserSettings/ConnectUserSmartCard?pin={pin}");

                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    result.ErrorMessage = "";
                }
                else
                {
                    result.Succeeded = false;
                    result.ErrorMessage = "Invalid card or PIN";
                }
            }
            catch (Exception e)
            {
                result.Succeeded = false;
                result.ErrorMessage = "Invalid card or PIN";
            }

            return result;
        }

        /// <summary>
        /// PUT with null content, so no request body is sent. Success depends on the status alone,
        /// and any failure collapses to the message Error.
        /// </summary>
        public static async Task<Result> LockViaInactivity()
        {
            var result = new Result();
            try
            {
                var request = await _httpClient.PutAsync($"{_baseURL}/UserSettings/InactivityLock", null);

                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    result.ErrorMessage = "";
                }
                else
                {
                    result.Succeeded = false;
                    result.ErrorMessage = "Error";
                }
            }
            catch (Exception e)
            {
                result.Succeeded = false;
                result.ErrorMessage = "Error";
            }

            return result;
        }

        /// <summary>
        /// The bool is rendered by interpolation as True or False, so the query reads
        /// userActive=True or userActive=False. Any failure yields Error.
        /// </summary>
        public static async Task<Result> SetUserActive(bool userActive)
        {
            var result = new Result();
            try
            {
                var request = await _httpClient.PutAsync($"{_baseURL}/UserSettings/SetUserActive?userActive={userActive}", null);

                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    result.ErrorMessage = "";
                }
                else
                {
                    result.Succeeded = false;
                    result.ErrorMessage = "Error";
                }
            }
            catch (Exception e)
            {
                result.Succeeded = false;
                result.ErrorMessage = "Error";
            }

            return result;
        }
        #endregion

        #region credentials

        /// <summary>
        /// On success it returns early, leaving ErrorMessage unset. A non-success status sets the
        /// placeholder "?", and an exception is logged and leaves the message unset.
        /// </summary>
        public static async Task<Result<List<Credential>>> GetCredentials(string token = null)
        {
            var result = new Result<List<Credential>>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/Credentials/GetAllCredentials?token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<List<Credential>>(result_str);
                    result.Succeeded = true;
                    return result;
                }

                result.ErrorMessage = "?";
            }
            catch (Exception e)
            {
                Log.Error("Error while getting credentials. Reason: " + e.Message);
            }

            return result;
        }


        /// <summary>
        /// The Guid is interpolated in its default D format: 32 hex digits in hyphenated groups. A
        /// non-success status returns the HTTP reason phrase, and an exception is logged and
        /// replaced by a fixed message the caller can show.
        /// </summary>
        public static async Task<Result> DeleteCredential(Guid id, string token = null)
        {
            var result = new Result();
            try
            {
                var request = await _httpClient.DeleteAsync($"{_baseURL}/Credentials/DeleteCredential?id={id}&token={token}");
                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    return result;
                }
                result.ErrorMessage = request.ReasonPhrase;
            }
            catch (Exception e)
            {
                Log.Error($"Error while deleting credential with id ({id}). Reason: {e.Message}");
                result.ErrorMessage = "Failed to delete password";
            }
            return result;
        }

        /// <summary>
        /// POSTs the dto as JSON, with the token in the query. 404 and 401 map to fixed texts
        /// shared with UpdateCredential, and other statuses map to Unknown error; an exception is
        /// logged and reported with its own add-specific text.
        /// </summary>
        public static async Task<Result> CreateCredential(UpdateCredentialDto dto, string token = null)
        {
            var result = new Result();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PostAsync($"{_baseURL}/Credentials/CreateCredential?token={token}", content);

                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                }
                else if (request.StatusCode == HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "Password not found";
                }
                else if (request.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Access denied";
                }
                else
                {
                    result.ErrorMessage = "Unknown error";
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while adding credential. Reason: " + e.Message);
                result.ErrorMessage = "Failed to add new password";
            }

            return result;
        }

        /// <summary>
        /// Same status mapping as CreateCredential but with PUT. The catch reads dto.ID, so the
        /// identifier of the credential being updated appears in the error log.
        /// </summary>
        public static async Task<Result> UpdateCredential(UpdateCredentialDto dto, string token = null)
        {
            var result = new Result();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/Credentials/UpdateCredential?token={token}", content);

                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                }
                else if (request.StatusCode == HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "Password not found";
                }
                else if (request.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Access denied";
                }
                else
                {
                    result.ErrorMessage = "Unknown error";
                }
            }
            catch (Exception e)
            {
                Log.Error($"Error while updating credential with id ({dto.ID}). Reason: {e.Message}");
                result.ErrorMessage = "Failed to update password";
            }

            return result;
        }

        /// <summary>
        /// Fetches one credential by id and parses the success body into Credential. After the
        /// early return, 404 and 401 map to fixed texts and anything else to Unknown error;
        /// exceptions are logged with the id.
        /// </summary>
        public static async Task<Result<Credential>> DecryptCredential(Guid id, string token = null)
        {
            var result = new Result<Credential>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/Credentials/DecryptCredential?id={id}&token={token}");

                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<Credential>(result_str);
                    result.Succeeded = true;
                    return result;
                }

                if (request.StatusCode == HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "Password not found";
                }
                else if (request.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Access denied";
                }
                else
                {
                    result.ErrorMessage = "Unknown error";
                }
            }
            catch (Exception e)
            {
                Log.Error($"Error while decrypting credential with id ({id}). Reason: {e.Message}");
                result.ErrorMessage = "Failed to decrypt password";
            }

            return result;
        }

        /// <summary>
        /// Both parameters are optional, and nulls become empty values: calling with no arguments
        /// sends ?email=&amp;token=. A non-success status sets a fixed message, and an exception is
        /// logged and leaves the message unset.
        /// </summary>
        public static async Task<Result<List<ShareUser>>> GetAllUsers(string email = null, string token = null)
        {
            var result = new Result<List<ShareUser>>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/Credentials/GetAllUsers?email={email}&token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<List<ShareUser>>(result_str);
                    result.Succeeded = true;
                    return result;
                }

                result.ErrorMessage = "Error while getting GateKeeper users";
            }
            catch (Exception e)
            {
                Log.Error("Error while getting GateKeeper users. Reason: " + e.Message);
            }

            return result;
        }
        
        /// <summary>
        /// Shares one credential with the user ids sent in the body as {"UserIDs": [...]}. There is
        /// no try/catch in this method, so connection failures, the 60-second timeout and an
        /// unparsable 400 body all reach the caller as exceptions instead of a failed Result.
        /// </summary>
        public static async Task<Result> ShareCredential(Guid id, List<Guid> userIds, string token = null)
        {
            var result = new Result();

            var dto = new
            {
                UserIDs = userIds
            };

            var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
            var request = await _httpClient.PostAsync($"{_baseURL}/Credentials/ShareCredential?id={id}&token={token}", content);
            if (request.IsSuccessStatusCode)
            {
                result.Succeeded = true;
            }
            else if (request.StatusCode == HttpStatusCode.NotFound)
            {
                result.ErrorMessage = "User or Password not found";
            }
            else if (request.StatusCode == HttpStatusCode.Unauthorized)
            {
                result.ErrorMessage = "Access denied";
            }
            else if (request.StatusCode == HttpStatusCode.BadRequest)
            {
                // On 400 the text passed to the caller is the server's own explanation, read from
                // a Message property in the JSON body, rather than a fixed string.
                var str = await request.Content.ReadAsStringAsync();
                var jsonResult = new
                {
                    Message = ""
                };
                result.ErrorMessage = JsonConvert.DeserializeAnonymousType(str, jsonResult).Message;
            }
            else if (request.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                // A 503 is reported as the hub being unavailable, which keeps it distinct from a
                // 404 for a missing user or credential.
                result.ErrorMessage = "Hub server is currently unavailable";
            }
            else
            {
                result.ErrorMessage = "Unknown error";
            }

            return result;
        }

        /// <summary>
        /// Same shape as GetCredentials but for the application-credentials endpoint. A non-success
        /// status returns the HTTP reason phrase.
        /// </summary>
        public static async Task<Result<List<Credential>>> GetApplicationCredentials(string token = null)
        {
            var result = new Result<List<Credential>>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/Credentials/GetApplicationCredentials?token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<List<Credential>>(result_str);
                    result.Succeeded = true;
                    return result;
                }
                else
                {
                    result.ErrorMessage = request.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while getting credentials. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// The id is sent twice: in the query and as the JSON body, where a Guid serializes as a
        /// quoted string. A non-success status returns the reason phrase; an exception is logged
        /// and leaves ErrorMessage unset.
        /// </summary>
        public static async Task<Result> UseAppCredential(Guid id, string token = null)
        {
            var result = new Result();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(id), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/UserSettings/UseAppCredential?id={id}&token={token}", content);
                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    return result;
                }
                result.ErrorMessage = request.ReasonPhrase;
            }
            catch (Exception e)
            {
                Log.Error($"Error while using app credential with id ({id}). Reason: {e.Message}");
            }
            return result;
        }

        /// <summary>
        /// Copies only CredentialID, UserID and DeviceID from the FindCredentialInfo into the body.
        /// Unlike most methods, it rethrows: any exception, including the NullReferenceException
        /// from a null credential, escapes wrapped in an Exception whose InnerException is the
        /// original.
        /// </summary>
        public static async Task<Result> ConnectCredential(FindCredentialInfo credential)
        {
            var result = new Result();
            try
            {
                var obj = new
                {
                    CredentialID = credential.CredentialID,
                    UserID = credential.UserID,
                    DeviceID = credential.DeviceID
                };

                // The serialized object carries only the three copied ids, so other fields of the
                // FindCredentialInfo never reach the server.
                var str = JsonConvert.SerializeObject(obj);
                var request = await _httpClient.PutAsync($"{_baseURL}/API/ConnectCredential", new StringContent(str, Encoding.UTF8, "application/json"));

                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    return result;
                }

                result.ErrorMessage = request.ReasonPhrase;
            }
            catch (Exception ex)
            {
                throw new Exception("ConnectCredential failed", ex);
            }

            return result;
        }

        /// <summary>
        /// The PIN and the token both go into the query. A non-success status returns the reason
        /// phrase. An exception's own message is passed back in ErrorMessage rather than logged.
        /// </summary>
        public static async Task<Result<List<Credential>>> ExportCredentialsInBulk(string pin, string token = null)
        {
            var result = new Result<List<Credential>>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/Credentials/ExportCredentialsInBulk?pin={pin}&token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<List<Credential>>(result_str);
                    result.Succeeded = true;
                    return result;
                }
                else
                {
                    result.ErrorMessage = request.ReasonPhrase;
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Sends the whole list as one JSON array in a single POST, so the server accepts or
        /// rejects the batch with a single status. The status mapping and the failure texts match
        /// CreateCredential.
        /// </summary>
        public static async Task<Result> CreateCredentialsInBulk(List<UpdateCredentialDto> dto, string token = null)
        {
            var result = new Result();
            try
            {
                // JsonConvert.SerializeObject turns a null list into the literal null, so a null
                // argument still produces a request rather than an exception here.
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PostAsync($"{_baseURL}/Credentials/CreateCredentialsInBulk?token={token}", content);

                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                }
                else if (request.StatusCode == HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "Password not found";
                }
                else if (request.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Access denied";
                }
                else
                {
                    result.ErrorMessage = "Unknown error";
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while adding credential. Reason: " + e.Message);
                result.ErrorMessage = "Failed to add new password";
            }

            return result;
        }

        /// <summary>
        /// The ids go in a PUT body under the property name UserIDs, the same key ShareCredential
        /// uses. A non-success status returns the reason phrase, and an exception returns its own
        /// message.
        /// </summary>
        public static async Task<Result> DeleteCredentialsInBulk(List<Guid> ids, string token = null)
        {
            var result = new Result();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(new { UserIDs = ids }), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/Credentials/DeleteCredentialsInBulk?token={token}", content);
                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    return result;
                }
                result.ErrorMessage = request.ReasonPhrase;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        #endregion

        #region features

        /// <summary>
        /// Uses the 5-second client, so a slow service produces a failed Result carrying the
        /// cancellation message in ErrorMessage after about five seconds.
        /// </summary>
        public static async Task<Result<List<CredentialFeature>>> GetFeatures(string token = null)
        {
            var result = new Result<List<CredentialFeature>>();
            try
            {
                var request = await _httpFastClient.GetAsync($"{_baseURL}/Credentials/Features?token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<List<CredentialFeature>>(result_str);
                    result.Succeeded = true;
                    return result;
                }
                else
                {
                    result.ErrorMessage = request.ReasonPhrase;
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// All four values travel in the query, and optional ones left null become empty
        /// parameters, e.g. userID=&amp;computerName=. The PUT carries no body.
        /// </summary>
        public static async Task<Result> UseCredential(Guid id, string userId = null, string computerName = null, string token = null)
        {
            var result = new Result();
            try
            {
                var request = await _httpClient.PutAsync($"{_baseURL}/UserSettings/UseCredential?id={id}&userID={userId}&computerName={computerName}&token={token}",null);
                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    return result;
                }

                result.ErrorMessage = request.ReasonPhrase;
            }
            catch (Exception e)
            {
                result.ErrorMessage = e.Message;
            }
            return result;
        }
        #endregion

        #region devices

        /// <summary>
        /// Parses the device list on success. A non-success status sets "?", and an exception is
        /// logged and leaves the message unset.
        /// </summary>
        public static async Task<Result<List<Device>>> GetDevices(string token = null)
        {
            var result = new Result<List<Device>>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/Devices/GetAllDevices?token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<List<Device>>(result_str);
                    result.Succeeded = true;
                    return result;
                }

                result.ErrorMessage = "?";
            }
            catch (Exception e)
            {
                Log.Error("Error while getting devices. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// The success body is read and discarded; only the status decides the result. The log text
        /// on failure matches GetDevices.
        /// </summary>
        public static async Task<Result> PingDevice(Guid deviceID, string token = null)
        {
            var result = new Result();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/Registration/Ping?deviceID={deviceID}&token={token}");
                if (request.IsSuccessStatusCode)
                {
                    await request.Content.ReadAsStringAsync();
                    result.Succeeded = true;
                    return result;
                }

                result.ErrorMessage = "?";
            }
            catch (Exception e)
            {
                Log.Error("Error while getting devices. Reason: " + e.Message);
            }

            return result;
        }
        
        /// <summary>
        /// A 404 maps to a fixed text, while any other failure status sets an empty string. An
        /// exception is logged and leaves the message unset.
        /// </summary>
        public static async Task<Result> DeleteDevice(Guid id, string token = null)
        {
            var result = new Result();
            try
            {
                var request = await _httpClient.DeleteAsync($"{_baseURL}/Devices/DeleteDevice?id={id}&token={token}");
                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    return result;
                }
                result.ErrorMessage = (request.StatusCode == HttpStatusCode.NotFound) ? "Device not found" : string.Empty;
            }
            catch (Exception e)
            {
                Log.Error($"Error while deleting device with id ({id}). Reason: {e.Message}");
            }

            return result;
        }

        /// <summary>
        /// Sends DeviceID and PIN as JSON. Here an HTTP success only means the server answered: the
        /// body carries its own Status field, which decides the result.
        /// </summary>
        public static async Task<Result> UpdateDevice(Guid id, string pin, string token = null)
        {
            var result = new Result();
            try
            {
                var dto = new
                {
                    DeviceID = id,
                    PIN = pin
                };

                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/Devices/UpdateDevice?token={token}", content);

                if (request.IsSuccessStatusCode)
                {
                    var json = new
                    {
                        Status = 0,
                        Message =string.Empty
                    };
                    var data = JsonConvert.DeserializeAnonymousType(await request.Content.ReadAsStringAsync(), json);
                    // Status 200 sets Succeeded, and 490 passes the server's Message through. Any
                    // other value, e.g. a body {"Status":500}, leaves the Result as constructed,
                    // with no message.
                    if (data.Status == 200)
                    {
                        result.Succeeded = true;
                    }
                    else if (data.Status == 490)
                    {
                        result.Succeeded = false;
                        result.ErrorMessage = data.Message;
                    }
                }
                else if (request.StatusCode == HttpStatusCode.NotFound)
                {
                    // Failure statuses map to fixed texts, and a 503 is described as the server
                    // not being connected.
                    result.ErrorMessage = "Token not found";
                }
                else if (request.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Access denied";
                }
                else if (request.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    result.ErrorMessage = "Server is not connected";
                }
                else
                {
                    result.ErrorMessage = "Unknown error";
                }

            }
            catch (Exception e)
            {
                Log.Error($"Error while updating device with id({id}). Reason: {e.Message}");
            }

            return result;
        }

        /// <summary>
        /// Posts the dto as JSON and reads the body Status exactly as UpdateDevice does: 200
        /// succeeds, 490 returns the server message, and other values return no message. Only the
        /// 404 text differs from UpdateDevice.
        /// </summary>
        public static async Task<Result> CreateDevice(CreateDeviceDto dto, string token = null)
        {
            var result = new Result();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PostAsync($"{_baseURL}/Devices/CreateDevice?token={token}", content);

                if (request.IsSuccessStatusCode)
                {
                    var json = new
                    {
                        Status = 0,
                        Message = string.Empty
                    };
                    var data = JsonConvert.DeserializeAnonymousType(await request.Content.ReadAsStringAsync(), json);
                    if (data.Status == 200)
                    {
                        result.Succeeded = true;
                    }
                    else if (data.Status == 490)
                    {
                        result.Succeeded = false;
                        result.ErrorMessage = data.Message;
                    }
                }
                else if (request.StatusCode == HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "User not found or token registration is not enabled";
                }
                else if (request.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Access denied";
                }
                else if (request.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    result.ErrorMessage = "Server is not connected";
                }
                else
                {
                    result.ErrorMessage = "Unknown error";
                }

            }
            catch (Exception e)
            {
                Log.Error("Error while creating device. Reason: " + e.Message);
            }

            return result;
        }

        #endregion

        #region registration
        /// <summary>
        /// The query fixes maxDevices at 5, so the list returned holds no more entries than the
        /// server allows for that parameter.
        /// </summary>
        public static async Task<Result<List<NearbyDeviceInfoDto>>> NearbyDevices(string token = null)
        {
            var result = new Result<List<NearbyDeviceInfoDto>>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/Registration/NearbyDevices?maxDevices=5&token={token}");

                if (request.IsSuccessStatusCode)
                {
                    var str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<List<NearbyDeviceInfoDto>>(str);
                    result.Succeeded = true;
                    return result;
                }

                result.ErrorMessage = "Error while getting nearby devices.";
            }
            catch (Exception e)
            {
                Log.Error("Error while getting nearby devices. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Returns at most one NFC device, parsed as NFCDeviceInfoDto. A non-success status sets a
        /// fixed message, and an exception is only logged.
        /// </summary>
        public static async Task<Result<NFCDeviceInfoDto>> NearbyNFCDevice(string token = null)
        {
            var result = new Result<NFCDeviceInfoDto>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/Registration/NearbyNFCDevice?token={token}");

                if (request.IsSuccessStatusCode)
                {
                    var str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<NFCDeviceInfoDto>(str);
                    result.Succeeded = true;
                    return result;
                }

                result.ErrorMessage = "Error while getting nearby nfc device.";
            }
            catch (Exception e)
            {
                Log.Error("Error while getting nearby nfc device. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Posts the enrollment dto as JSON. As with UpdateDevice, a success status only means the
        /// server answered, and the Status field in the JSON body picks the outcome and message.
        /// </summary>
        public static async Task<Result> Register(RegisterDto dto)
        {
            var result = new Result();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PostAsync($"{_baseURL}/Registration/Register", content);

                if (request.IsSuccessStatusCode)
                {
                    var json = new
                    {
                        Status = 0,
                        Message = string.Empty
                    };
                    var data = JsonConvert.DeserializeAnonymousType(await request.Content.ReadAsStringAsync(), json);
                    // Status 200 is the only case that sets Succeeded; every other code leaves it
                    // as constructed. For example, a body with Status 701 yields the license-limit
                    // message, and an unlisted code such as 500 falls to default, which uses the
                    // server's Message unless that is null or empty, in which case it uses Unknown
                    // error.
                    switch (data.Status)
                    {
                        case 200:
                            result.Succeeded = true;
                            // On success ErrorMessage holds a confirmation text rather than
                            // staying empty, so callers can show it directly.
                            result.ErrorMessage = "Successully enrolled new user";
                            break;

                        case 700:
                            result.ErrorMessage = "No active licenses for Hub";
                            break;

                        case 701:
                            result.ErrorMessage = "License limit reached. Cannot add more users.";
                            break;

                        case 409:
                            result.ErrorMessage = "User already registered";
                            break;

                        case 490:
                            result.ErrorMessage = "PIN does not meet complexity requirements";
                            break;

                        case 412:
                            result.ErrorMessage = "The email address is already assigned to a GateKeeper user";
                            break;

                        case 400:
                            result.ErrorMessage = "GateKeeper Hub server rejected new enrollment request.";
                            break;

                        default:
                            result.ErrorMessage = String.IsNullOrEmpty(data.Message) ? "Unknown error" : data.Message;
                            break;
                    }
                }
                else if (request.StatusCode == HttpStatusCode.NotFound)
                {
                    // An HTTP 404, as opposed to a body Status, is read as enrollment being turned
                    // off on the server.
                    result.ErrorMessage = "User enrollment is not enabled";
                }
                else if (request.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Access denied";
                }
                else
                {
                    result.ErrorMessage = "Unknown error";
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while enrolling new user. Reason: " + e.Message);
                // Unlike most methods here, an exception both logs the reason and sets a message
                // the caller can show.
                result.ErrorMessage = "Failed to enroll new user";
            }


            return result;
        }
        #endregion

        #region settings

        /// <summary>
        /// Parses the user settings on success. A non-success status sets "?", and an exception is
        /// logged without a message.
        /// </summary>
        public static async Task<Result<Settings>> GetSettings(string token = null)
        {
            var result = new Result<Settings>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/UserSettings/GetUserSettings?token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<Settings>(result_str);
                    result.Succeeded = true;
                    return result;
                }

                result.ErrorMessage = "?";
            }
            catch (Exception e)
            {
                Log.Error("Error while getting settings. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Succeeded mirrors IsSuccessStatusCode directly, and ErrorMessage is never set, so a
        /// rejected setting gives the caller no reason. Name and value are both sent as strings, so
        /// typed values must be formatted by the caller.
        /// </summary>
        public static async Task<Result> SetSetting(string name, string value)
        {
            var result = new Result();
            try
            {
                var dto = new
                {
                    Name = name,
                    Value = value
                };
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/UserSettings/SetUserSetting", content);
                result.Succeeded = request.IsSuccessStatusCode;
            }
            catch (Exception e)
            {
                result.Succeeded = false;
                Log.Error("Error while updating setting. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// A bare GET triggers the action and the body is ignored. A non-success status sets a
        /// fixed message; an exception is logged and leaves the message unset.
        /// </summary>
        public static async Task<Result> LaunchRangeSetup()
        {
            var result = new Result();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/UserSettings/LaunchRangeSetup");

                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    return result;
                }

                result.ErrorMessage = "Unable to launch range setup";
            }
            catch (Exception e)
            {
                Log.Error("Error while launching range setup. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Same trigger pattern as LaunchRangeSetup, but the fixed message is set on both the
        /// status and the exception path.
        /// </summary>
        public static async Task<Result> PauseButtonLock()
        {
            var result = new Result();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/UserSettings/PauseButtonLock");
                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    return result;
                }

                result.ErrorMessage = "Failed to pause button locking";
            }
            catch (Exception e)
            {
                result.ErrorMessage = "Failed to pause button locking";
                Log.Error("Error while pausing button lock. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Starts the key exchange with a GET that carries only the token. Both failure paths set
        /// the same message, and exceptions are also logged.
        /// </summary>
        public static async Task<Result> StartSecureKeyExchange(string token = null)
        {
            var result = new Result();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/UserSettings/SecureKeyExchange?token={token}");
                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    return result;
                }

                result.ErrorMessage = "Failed to exchange cryptographic key";
            }
            catch (Exception e)
            {
                result.ErrorMessage = "Failed to exchange cryptographic key";
                Log.Error("Error while exchanging cyrptographic key. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Sends the username, domain and password in a JSON POST body, so the password does not
        /// appear in the URL. Every failure, whether by status or by exception, yields the same
        /// admin-credentials message.
        /// </summary>
        public static async Task<Result> ResetDatabase(string username, string domain, string password)
        {
            var result = new Result();

            try
            {
                var dto = new
                {
                    Username = username,
                    Domain = domain,
                    Password = password
                };

                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PostAsync($"{_baseURL}/UserSettings/FactoryReset", content);

                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    return result;
                }

                result.ErrorMessage = "Failed to reset the database. Please check your admin credentials.";
            }
            catch (Exception e)
            {
                Log.Error("Failed to reset the database. Reason: " + e.Message);
                result.ErrorMessage = "Failed to reset the database. Please check your admin credentials.";
            }

            return result;
        }

        #endregion settings

        #region apps

        /// <summary>
        /// A non-success status returns without any ErrorMessage; only exceptions are logged.
        /// </summary>
        public static async Task<Result<List<Applications>>> GetApps(string token = null)
        {
            var result = new Result<List<Applications>>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/Applications/AppFilter?token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<List<Applications>>(result_str);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while getting applications. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// The body carries the process name in lower case, while the name query parameter keeps
        /// the original case, escaped with Uri.EscapeDataString. For example, Notepad.EXE is sent
        /// as notepad.exe in the body and as Notepad.EXE in the query. The enum value is written
        /// into the query by its name.
        /// </summary>
        public static async Task<Result> AddApp(string processName, AppFilterType type, string token = null)
        {
            var result = new Result();
            try
            {
                // A null processName throws here in ToLower; the catch logs it and builds the
                // message from the same null, which concatenates as an empty string.
                var dto = new Applications() { Value = processName.ToLower(), Type = type };
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/Applications/AppFilter?token={token}&name={Uri.EscapeDataString(processName)}&type={type}", content);
                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                }
                result.ErrorMessage = request.ReasonPhrase;
            }
            catch (Exception e)
            {
                Log.Error("Error while blacklisting app (" + processName + "). Reason: " + e.Message);
                result.ErrorMessage = "Failed to blacklist app " + processName;
            }
            return result;
        }

        /// <summary>
        /// A 404 maps to a fixed text, and any other failure status sets an empty string. An
        /// exception is logged with the id.
        /// </summary>
        public static async Task<Result> DeleteApp(Guid id, string token = null)
        {
            var result = new Result();
            try
            {
                var request = await _httpClient.DeleteAsync($"{_baseURL}/Applications/AppFilter?id={id}&token={token}");
                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    return result;
                }
                result.ErrorMessage = (request.StatusCode == HttpStatusCode.NotFound) ? "Application not found" : string.Empty;
            }
            catch (Exception e)
            {
                Log.Error($"Error while deleting application with id ({id}). Reason: {e.Message}");
            }

            return result;
        }

        /// <summary>
        /// The answer is the status code itself: a success status means the window should be shown.
        /// Both names are escaped, and a null for either makes Uri.EscapeDataString throw, which is
        /// logged and returns an unsucceeded Result.
        /// </summary>
        public static async Task<Result> ShouldShowWindow(string processName, string processPath, string token = null)
        {
            var result = new Result();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/Applications/ShouldShowWindow?token={token}&processName={Uri.EscapeDataString(processName)}&processPath={Uri.EscapeDataString(processPath)}");
                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    return result;
                }
                result.ErrorMessage = request.ReasonPhrase;
            }
            catch (Exception e)
            {
                Log.Error($"Error while checking ShouldShowWindow for " + processName + ". Reason: " + e.Message);
            }

            return result;
        }

        #endregion

        #region local events

        /// <summary>
        /// Queries local events in a time window. Each bound is written with DateTime's default
        /// ToString under the current culture and inserted into the query as-is. A non-success
        /// status returns without a message.
        /// </summary>
        public static async Task<Result<List<LocalEvent>>> GetLocalEvents(DateTime? tStart = null, DateTime? tEnd = null, string token = null)
        {
            // If either bound is missing, both are replaced, so a single supplied bound is
            // discarded. Called at any time on day D, the window runs from midnight of D-7 to
            // midnight of D+1, eight whole days.
            if (tStart is null || tEnd is null)
            {
                tStart = DateTime.Today.AddDays(-7);
                tEnd = DateTime.Today.AddDays(1);
            }
            
            var result = new Result<List<LocalEvent>>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/API/LocalEvents?start={tStart.Value}&end={tEnd.Value}&token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<List<LocalEvent>>(result_str);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while getting applications. Reason: " + e.Message);
            }
            return result;
        }
        #endregion

        #region OTP

        /// <summary>
        /// The email and token travel in the query. A success parses the body into OTPSetup. 404,
        /// 500 and 401 return fresh Results named after the status; other failure statuses and
        /// every exception return the initial Result untouched, with no message.
        /// </summary>
        public static async Task<Result<OTPSetup>> OTPSetup(string email, string token =null)
        {
            var result = new Result<OTPSetup>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/API/OTPSetup?email={email}&token={token}");

                if (request.IsSuccessStatusCode)
                {
                    var str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<OTPSetup>(str);
                    result.Succeeded = true;
                }
                else if (request.StatusCode == HttpStatusCode.NotFound)
                {
                    return new Result<OTPSetup>()
                    {
                        Succeeded = false,
                        ErrorMessage = "NotFound"
                    };
                }
                else if(request.StatusCode == HttpStatusCode.InternalServerError)
                {
                    return new Result<OTPSetup>()
                    {
                        Succeeded = false,
                        ErrorMessage = "InternalServerError"
                    };
                }
                else if (request.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return new Result<OTPSetup>()
                    {
                        Succeeded = false,
                        ErrorMessage = "Unauthorized"
                    };
                }
            }
            catch (Exception)
            {

            }

            return result;
        }

        /// <summary>
        /// Reuses the OTPSetup type as the request body, carrying user id, email, secret and code.
        /// Every path returns a new Result: listed statuses map to their names, while unlisted
        /// statuses and exceptions both reach the Unknown return at the end.
        /// </summary>
        public static async Task<Result> OTPVerify(Guid userId, string email, string secret, string code, string token= null)
        {
            try
            {
                var req = new OTPSetup
                {
                    UserId = userId,
                    Email = email,
                    Secret = secret,
                    Code = code
                };
                
                var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
                var request = await _httpClient.PostAsync($"{_baseURL}/API/OTPSetupVerification?token={token}", content);

                if (request.IsSuccessStatusCode)
                {
                    return new Result() { Succeeded = true, ErrorMessage = "" };
                }
                else if (request.StatusCode == HttpStatusCode.NotFound)
                {
                    return new Result() { Succeeded = false, ErrorMessage = "NotFound" };
                }
                else if (request.StatusCode == HttpStatusCode.InternalServerError)
                {
                    return new Result() { Succeeded = false, ErrorMessage = "InternalServerError" };
                }
                else if (request.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return new Result() { Succeeded = false, ErrorMessage = "Unauthorized" };
                }
                else if (request.StatusCode == HttpStatusCode.Conflict)
                {
                    return new Result() { Succeeded = false, ErrorMessage = "Conflict" };
                }
            }
            catch (Exception)
            {

            }
            return new Result() { Succeeded = false, ErrorMessage = "Unknown" };
        }
   
        #endregion
        
        #region notifications

        /// <summary>
        /// Polls UserSettings/QueryInfo and parses the body into Notification. A non-success status
        /// returns without a message; an exception is logged.
        /// </summary>
        public static async Task<Result<Notification>> GetNotification()
        {
            var result = new Result<Notification>();

            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/UserSettings/QueryInfo");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<Notification>(result_str);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while getting notification. Reason: " + e.Message);
            }

            return result;
        }

        #endregion

        #region updates

        /// <summary>
        /// Uses the 5-second client. The body is a JSON string literal, so its quotes are stripped
        /// before System.Version.Parse. A value that Version cannot parse throws; it is logged and
        /// Data stays unset.
        /// </summary>
        public static async Task<Result<System.Version>> GetVersion()
        {
            var result = new Result<System.Version>();

            try
            {
                var request = await _httpFastClient.GetAsync($"{_baseURL}/About/GetClientVersion");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = System.Version.Parse(result_str.Replace("\"", ""));
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while getting version. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Deserializes the body as a JSON string, so quotes and escapes are handled by Newtonsoft
        /// rather than stripped by hand as in GetVersion. An exception's message is returned in
        /// ErrorMessage with a fixed prefix.
        /// </summary>
        public static async Task<Result<string>> GetRemoteVersion()
        {
            var result = new Result<string>();

            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/About/GetRemoteVersion");

                if (request.IsSuccessStatusCode)
                {
                    var str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<string>(str);
                    result.Succeeded = true;
                }

                result.ErrorMessage = request.ReasonPhrase;
            }
            catch (Exception e)
            {
                result.ErrorMessage = "Error while getting remote client version. Reason: " + e.Message;
            }

            return result;
        }
        
        /// <summary>
        /// The status object is parsed first, and then Version is derived from VersionAsString with
        /// its quotes removed. If that parse throws, the exception is logged and the Result comes
        /// back with Data already filled in but Succeeded not set.
        /// </summary>
        public static async Task<Result<ClientStatus>> GetClientStatus(string token = null)
        {
            var result = new Result<ClientStatus>();

            try
            {
                var request = await _httpFastClient.GetAsync($"{_baseURL}/About/GetClientStatus?token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<ClientStatus>(result_str);
                    result.Data.Version = System.Version.Parse(result.Data.VersionAsString.Replace("\"",""));
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while getting client status. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Uses the 5-second client, so only the server's acknowledgement is awaited here. A
        /// success status is the only signal, and a non-success status returns no message.
        /// </summary>
        public static async Task<Result> CheckForUpdates()
        {
            var result = new Result();

            try
            {
                var request = await _httpFastClient.GetAsync($"{_baseURL}/About/CheckForUpdates");
                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error checking for updates. Reason: " + e.Message);
            }

            return result;
        }

        #endregion

        #region feedback

        /// <summary>
        /// Accepts any object and posts its JSON form, so the caller decides the shape of the
        /// feedback. A non-success status sets a fixed message, and an exception is only logged.
        /// </summary>
        public static async Task<Result> SendFeedback(object feedback)
        {
            var result = new Result();

            try
            {

                var content = new StringContent(JsonConvert.SerializeObject(feedback), Encoding.UTF8, "application/json");
                var request = await _httpClient.PostAsync($"{_baseURL}/Feedback/SubmitFeedback", content);

                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    return result;
                }
                result.ErrorMessage = "Failed to sent";

            }
            catch (Exception e)
            {
                Log.Error("Error while getting devices. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Calls the same endpoint as GetRemoteVersion but wraps the answer. RemoteVersion is the
        /// deserialized string, while IsRemote tests whether the raw body text, not that string, is
        /// non-empty.
        /// </summary>
        public static async Task<Result<RemoteStatus>> GetRemoteStatus()
        {
            var result = new Result<RemoteStatus>();

            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/About/GetRemoteVersion");

                if (request.IsSuccessStatusCode)
                {
                    var str = await request.Content.ReadAsStringAsync();
                    result.Data = new RemoteStatus() { RemoteVersion = JsonConvert.DeserializeObject<string>(str), IsRemote = !String.IsNullOrEmpty(str) };
                    result.Succeeded = true;
                    return result;
                }
                result.ErrorMessage = request.ReasonPhrase;
            }
            catch (Exception e)
            {
                result.ErrorMessage = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Parses the password-manager rules on success. A non-success status sets "?", and an
        /// exception is logged with the settings text.
        /// </summary>
        public static async Task<Result<PwdMgrRules>> PasswordManagerRules()
        {
            var result = new Result<PwdMgrRules>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/UserSettings/PasswordManagerRules");

                if (request.IsSuccessStatusCode)
                {
                    var str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<PwdMgrRules>(str);
                    result.Succeeded = true;
                    return result;
                }

                result.ErrorMessage = "?";
            }
            catch (Exception e)
            {
                Log.Error("Error while getting settings. Reason: " + e.Message);
            }
            return result;
        }

        #endregion

        #region credential provider

        /// <summary>
        /// Requests a token for a session id and user name, both placed in the query. The success
        /// body is parsed as a JSON string. 404 and 401 map to their names; an exception's message
        /// is returned with a prefix rather than logged.
        /// </summary>
        public static async Task<Result<string>> GetSessionToken(int sessionId, string username)
        {
            var result = new Result<string>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/UserSettings/GetSessionToken?sessionID={sessionId}&username={username}");
                if (request.IsSuccessStatusCode)
                {
                    var responseContent = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<string>(responseContent);
                    result.Succeeded = true;
                }
                else if (request.StatusCode == HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (request.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception e)
            {
                result.ErrorMessage = "Error while getting session token. Reason: " + e.Message;
            }

            return result;
        }

        /// <summary>
        /// Adds the PIN to the session id and user name in the query. The mapping matches
        /// GetSessionToken, and the token is the body parsed as a JSON string.
        /// </summary>
        public static async Task<Result<string>> GetUserToken(string pin, int sessionId, string username)
        {
            var result = new Result<string>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/UserSettings/GetUserToken?pin={pin}&sessionID={sessionId}&username={username}");
                if (request.IsSuccessStatusCode)
                {
                    var responseContent = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<string>(responseContent);
                    result.Succeeded = true;
                }
                else if (request.StatusCode == HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (request.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception e)
            {
                result.ErrorMessage = "Error while getting user token. Reason: " + e.Message;
            }

            return result;
        }

        /// <summary>
        /// Sends the PIN and the token in the query. On success, Data holds the body parsed as a
        /// JSON string; failures map exactly as in GetUserToken, including the exception text.
        /// </summary>
        public static async Task<Result<string>> VerifyPin(string pin, string token = null)
        {
            var result = new Result<string>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/UserSettings/VerifyPin?pin={pin}&token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var responseContent = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<string>(responseContent);
                    result.Succeeded = true;
                }
                else if (request.StatusCode == HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (request.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception e)
            {
                result.ErrorMessage = "Error while getting user token. Reason: " + e.Message;
            }

            return result;
        }
        
        /// <summary>
        /// The body is the target Guid serialized as a JSON string literal, with the token in the
        /// query. The status mapping matches UpdateUser, and an exception is logged and leaves
        /// ErrorMessage unset.
        /// </summary>
        public static async Task<Result> SwitchUser(Guid userID, string token = null)
        {
            var result = new Result();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(userID), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/API/SwitchUser?token={token}", content);
                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                }
                else if (request.StatusCode == HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (request.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else if (request.StatusCode == HttpStatusCode.InternalServerError)
                {
                    result.ErrorMessage = "InternalServerError";
                }
                else if (request.StatusCode == HttpStatusCode.Conflict)
                {
                    result.ErrorMessage = "Conflict";
                }
                else if (request.StatusCode == HttpStatusCode.BadRequest)
                {
                    result.ErrorMessage = "BadRequest";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while updating user. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// This method and the four after it use the 5-second client and the same pattern: on
        /// success the body is parsed into a list, while a non-success status returns without a
        /// message and an exception is only logged.
        /// </summary>
        public static async Task<Result<List<DecisionArrivedEvents>>> DecisionArrivedEvents(string token = null)
        {
            var result = new Result<List<DecisionArrivedEvents>>();
            try
            {
                var request = await _httpFastClient.GetAsync($"{_baseURL}/API/GetDecisionArrivedEvents?token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<List<DecisionArrivedEvents>>(result_str);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error DecisionArrivedEvents. Reason: " + e.Message);
            }

            return result;
        }
        
        /// <summary>
        /// Parses the users the current session can switch to into a list of NearbyUser, the same
        /// element type NearbyUsers returns.
        /// </summary>
        public static async Task<Result<List<NearbyUser>>> SwitchableUsers(string token =null)
        {
            var result = new Result<List<NearbyUser>>();
            try
            {
                var request = await _httpFastClient.GetAsync($"{_baseURL}/API/GetSwitchableUsers?token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<List<NearbyUser>>(result_str);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error SwitchableUsers. Reason: " + e.Message);
            }

            return result;
        }

        public static async Task<Result<List<NearbyUser>>> NearbyUsers(string token = null)
        {
            var result = new Result<List<NearbyUser>>();
            try
            {
                var request = await _httpFastClient.GetAsync($"{_baseURL}/API/GetNearbyUsers?token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<List<NearbyUser>>(result_str);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error NearbyUsers. Reason: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Lock and unlock events come from separate endpoints but share the LockUnlockEvents
        /// element type and the same log text.
        /// </summary>
        public static async Task<Result<List<LockUnlockEvents>>> GetLockEvents(string token = null)
        {
            var result = new Result<List<LockUnlockEvents>>();
            try
            {
                var request = await _httpFastClient.GetAsync($"{_baseURL}/API/GetLockEvents?token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<List<LockUnlockEvents>>(result_str);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Error("LockEvents failed. Reason: " + e.Message);
            }
            return result;
        }

        public static async Task<Result<List<LockUnlockEvents>>> GetUnlockEvents(string token = null)
        {
            var result = new Result<List<LockUnlockEvents>>();
            try
            {
                var request = await _httpFastClient.GetAsync($"{_baseURL}/API/GetUnlockEvents?token={token}");
                if (request.IsSuccessStatusCode)
                {
                    var result_str = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<List<LockUnlockEvents>>(result_str);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Error("LockEvents failed. Reason: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// The credential-provider calls share one pattern: sessionId defaults to -1 and rides in
        /// the query, and the CancellationToken cancels only the send, not the body read. Every
        /// failure, including cancellation, is swallowed without logging, so Succeeded is the only
        /// signal the caller gets.
        /// </summary>
        public static async Task<Result<CPFindCredentialsResponse>> CPFindCredentialsBluetooth(CPBluetoothLoginDto dto, int sessionId = -1, CancellationToken ct = default)
        {
            var result = new Result<CPFindCredentialsResponse>();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/CredentialProvider/FindCredentialsBluetooth?sessionId={sessionId}", content, ct);
                if (request.IsSuccessStatusCode)
                {
                    var responseContent = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<CPFindCredentialsResponse>(responseContent);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Looks up a user by email for the credential provider; the email goes into the query as
        /// given. Only a success status fills Data.
        /// </summary>
        public static async Task<Result<CPFindUserByEmailResponse>> CPFindUserByEmail(string email, int sessionId = -1, CancellationToken ct = default)
        {
            var result = new Result<CPFindUserByEmailResponse>();
            try
            {
                var request = await _httpClient.GetAsync($"{_baseURL}/CredentialProvider/FindUserByEmail?email={email}&sessionId={sessionId}", ct);
                if (request.IsSuccessStatusCode)
                {
                    var responseContent = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<CPFindUserByEmailResponse>(responseContent);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Same flow as CPFindCredentialsBluetooth, but the dto carries a one-time-code login to
        /// the OTP endpoint.
        /// </summary>
        public static async Task<Result<CPFindCredentialsResponse>> CPFindCredentialsWithOTP(CPValidateOTPDto dto, int sessionId = -1, CancellationToken ct = default)
        {
            var result = new Result<CPFindCredentialsResponse>();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/CredentialProvider/FindCredentialsWithOTP?sessionId={sessionId}", content, ct);
                if (request.IsSuccessStatusCode)
                {
                    var responseContent = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<CPFindCredentialsResponse>(responseContent);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Posts the connect dto. A success status is the only output; the body is not read.
        /// </summary>
        public static async Task<Result> CPConnectUser(CPConnectCredentialDto dto, int sessionId = -1, CancellationToken ct = default)
        {
            var result = new Result();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/CredentialProvider/ConnectUser?sessionId={sessionId}", content, ct);
                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Uses the 5-second client and a GET with no body, so a disconnect attempt gives up after
        /// about five seconds or when ct is cancelled.
        /// </summary>
        public static async Task<Result> CPDisconnectUser(int sessionId = -1, CancellationToken ct = default)
        {
            var result = new Result();
            try
            {
                var request = await _httpFastClient.GetAsync($"{_baseURL}/CredentialProvider/DisconnectUser?sessionId={sessionId}", ct);
                if (request.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Posts the admin-access dto and parses the reply into CPUpdateResponse.
        /// CPValidateRecoveryCode takes the same dto type to a different endpoint.
        /// </summary>
        public static async Task<Result<CPUpdateResponse>> CPValidateAdminAccess(CPAdminOrRecoveryCodeAccessDto dto, int sessionId = -1, CancellationToken ct = default)
        {
            var result = new Result<CPUpdateResponse>();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/CredentialProvider/ValidateAdminAccess?sessionId={sessionId}", content, ct);
                if (request.IsSuccessStatusCode)
                {
                    var responseContent = await request.Content.ReadAsStringAsync();

                    result.Data = JsonConvert.DeserializeObject<CPUpdateResponse>(responseContent);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Shares the dto type with CPValidateAdminAccess; only the endpoint differs, so the server
        /// decides which kind of code the dto holds.
        /// </summary>
        public static async Task<Result<CPUpdateResponse>> CPValidateRecoveryCode(CPAdminOrRecoveryCodeAccessDto dto, int sessionId = -1, CancellationToken ct = default)
        {
            var result = new Result<CPUpdateResponse>();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/CredentialProvider/ValidateRecoveryCode?sessionId={sessionId}", content, ct);
                if (request.IsSuccessStatusCode)
                {
                    var responseContent = await request.Content.ReadAsStringAsync();

                    result.Data = JsonConvert.DeserializeObject<CPUpdateResponse>(responseContent);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Posts the credential update and returns the server's CPUpdateResponse on success; any
        /// failure gives an unsucceeded Result with no data.
        /// </summary>
        public static async Task<Result<CPUpdateResponse>> CPUpdateCredential(CPUpdateCredentialDto dto, int sessionId = -1, CancellationToken ct = default)
        {
            var result = new Result<CPUpdateResponse>();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/CredentialProvider/UpdateCredential?sessionId={sessionId}", content, ct);
                if (request.IsSuccessStatusCode)
                {
                    var responseContent = await request.Content.ReadAsStringAsync();

                    result.Data = JsonConvert.DeserializeObject<CPUpdateResponse>(responseContent);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Same flow as CPUpdateCredential for a PIN change, with a CPUpdatePinDto body.
        /// </summary>
        public static async Task<Result<CPUpdateResponse>> CPUpdatePin(CPUpdatePinDto dto, int sessionId = -1, CancellationToken ct = default)
        {
            var result = new Result<CPUpdateResponse>();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/CredentialProvider/UpdatePin?sessionId={sessionId}", content, ct);
                if (request.IsSuccessStatusCode)
                {
                    var responseContent = await request.Content.ReadAsStringAsync();

                    result.Data = JsonConvert.DeserializeObject<CPUpdateResponse>(responseContent);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Posts the smart-card login dto and parses the matching credentials. CPFindSmartCard
        /// sends the same dto type to a separate endpoint.
        /// </summary>
        public static async Task<Result<CPFindCredentialsResponse>> CPFindCredentialsSmartCard(CPSmartCardLoginDto dto, int sessionId = -1, CancellationToken ct = default)
        {
            var result = new Result<CPFindCredentialsResponse>();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/CredentialProvider/FindCredentialsSmartCard?sessionId={sessionId}", content, ct);
                if (request.IsSuccessStatusCode)
                {
                    var responseContent = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<CPFindCredentialsResponse>(responseContent);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Same dto and response types as CPFindCredentialsSmartCard, but the FindSmartCard
        /// endpoint.
        /// </summary>
        public static async Task<Result<CPFindCredentialsResponse>> CPFindSmartCard(CPSmartCardLoginDto dto, int sessionId = -1, CancellationToken ct = default)
        {
            var result = new Result<CPFindCredentialsResponse>();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                var request = await _httpClient.PutAsync($"{_baseURL}/CredentialProvider/FindSmartCard?sessionId={sessionId}", content, ct);
                if (request.IsSuccessStatusCode)
                {
                    var responseContent = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<CPFindCredentialsResponse>(responseContent);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Uses the 5-second client and takes no CancellationToken, so the timeout is the only
        /// bound on the wait.
        /// </summary>
        public static async Task<Result<CPClientStatus>> CPGetStatus(int sessionId = -1)
        {
            var result = new Result<CPClientStatus>();
            try
            {
                var request = await _httpFastClient.GetAsync($"{_baseURL}/CredentialProvider/GetStatus?sessionId={sessionId}");
                if (request.IsSuccessStatusCode)
                {
                    var responseContent = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<CPClientStatus>(responseContent);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// credUI is written as True or False in the query. Like CPGetStatus, it uses the 5-second
        /// client with no cancellation token, and every failure is swallowed.
        /// </summary>
        public static async Task<Result<CPUpdateResponse>> CPPing(bool credUI, int sessionId = -1)
        {
            var result = new Result<CPUpdateResponse>();
            try
            {
                var request = await _httpFastClient.GetAsync($"{_baseURL}/CredentialProvider/Ping?credUI={credUI}&sessionId={sessionId}");
                if (request.IsSuccessStatusCode)
                {
                    var responseContent = await request.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<CPUpdateResponse>(responseContent);
                    result.Succeeded = true;
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        #endregion
    }
}
