/*
 * Static HTTP layer that sends every request through one shared HttpClient with a five-second
 * timeout. Each request goes to a base URL that is read once from application settings, with a
 * localhost fallback. Methods that take a token add it as a query parameter only when it is
 * non-empty. Each method maps the response status onto a Result or Result<T> and deserializes any
 * JSON body into the models with Newtonsoft.Json. A 2xx status sets Succeeded, 404 and 401 set
 * fixed error strings, and any other status sets a generic one. Exceptions thrown inside a request
 * are caught and either logged through Serilog or copied into ErrorMessage.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Credential = GateKeeper.AppDock.Windows.Models.Credential;

namespace GateKeeper.AppDock.Windows.Services
{
    // Inside the namespace, so that the models are found before the older types of the same names (Settings,
    // AppFilterType, AppLaunchMethod) in GateKeeper.AppDock.Windows.
    using GateKeeper.AppDock.Windows.Models;

    public static class DataService
    {
        /// <summary>
        /// Computed once, when the class is first used, so a later change to the BaseURL setting
        /// does not reach requests while the process keeps running.
        /// </summary>
        private static readonly string _baseURL = GetBaseUrl();
        /// <summary>
        /// Shared by every request; when the five-second timeout expires the request throws, and
        /// each method's catch block turns that into a failed result.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient()
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Fetches the current user's record from GetCurrentUser. With no token the query holds
        /// only source=password-manager; with token "abc" it becomes
        /// ?source=password-manager&amp;token=abc.
        /// </summary>
        public static async Task<Result<User>> GetUser(string token = null)
        {
            var result = new Result<User>();
            try
            {

                HttpResponseMessage response;

                if (string.IsNullOrEmpty(token))
                {
                    // Both null and "" take this branch, so an empty token is never sent as
                    // token=.
                    response = await _httpClient.GetAsync($"{_baseURL}/UserSettings/GetCurrentUser?source=password-manager");
                }
                else
                {
                    response = await _httpClient.GetAsync($"{_baseURL}/UserSettings/GetCurrentUser?source=password-manager&token={token}");
                }

                // Only a 2xx response has its body read. 404 and 401 get their own fixed strings,
                // and every other status, such as 500, falls through to Unknown. All other methods
                // repeat this ladder with the same three strings except DecryptCredential.
                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    // Deserialization runs before Succeeded is set, so a malformed body throws
                    // here and the result keeps Succeeded false.
                    result.Data = JsonConvert.DeserializeObject<User>(content);
                    result.Succeeded = true;

                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception ex)
            {
                // Logged only: ErrorMessage stays unset here, unlike the 404, 401 and other-status
                // branches, so a caller sees a failure with no message text.
                Log.Error("Error while getting user info. Reason: " + ex.Message);
            }

            return result;
        }

        #region Actions

        /// <summary>
        /// Returns the application credential list, with the same token and status handling as
        /// GetUser. A connection or parse failure is logged and returns no ErrorMessage.
        /// </summary>
        public static async Task<Result<List<Credential>>> GetApplicationCredentials(string token = null)
        {
            var result = new Result<List<Credential>>();
            try
            {

                HttpResponseMessage response;

                if (string.IsNullOrEmpty(token))
                {
                    response = await _httpClient.GetAsync($"{_baseURL}/Credentials/GetApplicationCredentials?");
                }
                else
                {
                    response = await _httpClient.GetAsync($"{_baseURL}/Credentials/GetApplicationCredentials?token={token}");
                }

                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    // A body of JSON null deserializes to a null list while Succeeded is still set
                    // true, so Data can be null on a successful result.
                    result.Data = JsonConvert.DeserializeObject<List<Credential>>(content);
                    result.Succeeded = true;

                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while getting credentials. Reason: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Sends an HTTP DELETE with the id in the query. The reply body is never read, so only the
        /// status decides the outcome.
        /// </summary>
        public static async Task<Result> DeleteCredential(string id, string token = null)
        {
            var result = new Result();
            try
            {

                HttpResponseMessage response;

                if (string.IsNullOrEmpty(token))
                {
                    response = await _httpClient.DeleteAsync($"{_baseURL}/Credentials/DeleteCredential?id={id}");
                }
                else
                {
                    response = await _httpClient.DeleteAsync($"{_baseURL}/Credentials/DeleteCredential?id={id}&token={token}");
                }

                if (response.IsSuccessStatusCode)
                {
                    result.Succeeded = true;

                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error while deleting credential with id ({id}). Reason: " + ex.Message);
                // Unlike the getters, an exception here also fills ErrorMessage with a user-facing
                // sentence, not just the log.
                result.ErrorMessage = "Failed to delete password";
            }

            return result;
        }

        /// <summary>
        /// Serializes the whole dto into a UTF-8 application/json body and POSTs it. The reply body
        /// is ignored, and an exception yields "Failed to add new password".
        /// </summary>
        public static async Task<Result> CreateCredential(Credential dto, string token = null)
        {
            var result = new Result();
            try
            {
                // Built before the token branch so that both URLs send the same body.
                StringContent content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");

                HttpResponseMessage response;

                if (string.IsNullOrEmpty(token))
                {

                    response = await _httpClient.PostAsync($"{_baseURL}/Credentials/CreateCredential", content);
                }
                else
                {
                    response = await _httpClient.PostAsync($"{_baseURL}/Credentials/CreateCredential?token={token}", content);
                }

                if (response.IsSuccessStatusCode)
                {
                    result.Succeeded = true;

                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error while adding credential. Reason: " + ex.Message);
                result.ErrorMessage = "Failed to add new password";
            }

            return result;
        }

        /// <summary>
        /// Same flow as CreateCredential but with PUT to UpdateCredential. An exception yields
        /// "Failed to update password".
        /// </summary>
        public static async Task<Result> UpdateCredential(Credential dto, string token = null)
        {
            var result = new Result();
            try
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");

                HttpResponseMessage response;

                if (string.IsNullOrEmpty(token))
                {
                    response = await _httpClient.PutAsync($"{_baseURL}/Credentials/UpdateCredential", content);
                }
                else
                {
                    response = await _httpClient.PutAsync($"{_baseURL}/Credentials/UpdateCredential?token={token}", content);
                }
                if (response.IsSuccessStatusCode)
                {
                    result.Succeeded = true;

                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception ex)
            {
                // The log line includes dto.ID, which identifies the credential that failed to
                // update.
                Log.Error($"Error while updating credential with id ({dto.ID}). Reason: " + ex.Message);
                result.ErrorMessage = "Failed to update password";
            }

            return result;
        }

        /// <summary>
        /// Fetches one credential by id, deserialized with its fields as the server returns them.
        /// </summary>
        public static async Task<Result<Credential>> DecryptCredential(string id, string token = null)
        {
            var result = new Result<Credential>();
            try
            {
                HttpResponseMessage response;

                if (string.IsNullOrEmpty(token))
                {
                    response = await _httpClient.GetAsync($"{_baseURL}/Credentials/DecryptCredential?id={id}");
                }
                else
                {
                    response = await _httpClient.GetAsync($"{_baseURL}/Credentials/DecryptCredential?id={id}&token={token}");
                }
                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<Credential>(content);
                    result.Succeeded = true;

                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // The error strings here are display sentences ("Password not found", "Access
                    // denied", "Unknown error"), not the NotFound/Unauthorized/Unknown codes the
                    // other methods return. Code that compares those codes must treat this method
                    // on its own.
                    result.ErrorMessage = "Password not found";
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Access denied";
                }
                else
                {
                    result.ErrorMessage = "Unknown error";
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error while decrypting credential with id ({id}). Reason: " + ex.Message);
                result.ErrorMessage = "Failed to decrypt password";
            }

            return result;
        }

        /// <summary>
        /// Records use of an app credential by sending a PUT to UseAppCredential; only the status
        /// is checked.
        /// </summary>
        public static async Task<Result> UseAppCredential(string id, string token = null)
        {
            var result = new Result();
            try
            {
                // The id travels twice, in the query and as the body. Serializing a string adds
                // JSON quotes, so id abc is sent as a body of "abc" with the quotes.
                StringContent content = new StringContent(JsonConvert.SerializeObject(id), Encoding.UTF8, "application/json");

                HttpResponseMessage response;

                if (string.IsNullOrEmpty(token))
                {
                    response = await _httpClient.PutAsync($"{_baseURL}/UserSettings/UseAppCredential?id={id}", content);
                }
                else
                {
                    response = await _httpClient.PutAsync($"{_baseURL}/UserSettings/UseAppCredential?id={id}&token={token}", content);
                }

                if (response.IsSuccessStatusCode)
                {
                    result.Succeeded = true;

                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error while using app credential with id ({id}). Reason: " + ex.Message);
                result.ErrorMessage = "Failed to post log";
            }

            return result;
        }

        /// <summary>
        /// Downloads the filter list from /API/AppFilter, a different route prefix from the
        /// Credentials and UserSettings calls. Failures are only logged and leave ErrorMessage
        /// unset.
        /// </summary>
        public static async Task<Result<List<Applications>>> GetAppFilters(string token = null)
        {
            var result = new Result<List<Applications>>();
            try
            {
                HttpResponseMessage response;

                if (string.IsNullOrEmpty(token))
                {
                    response = await _httpClient.GetAsync($"{_baseURL}/API/AppFilter");
                }
                else
                {

                    response = await _httpClient.GetAsync($"{_baseURL}/API/AppFilter?token={token}");
                }
                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<List<Applications>>(content);
                    result.Succeeded = true;

                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while getting applications. Reason: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Stores a filter for a process name. The name is sent both in a JSON body and in the
        /// query, but in different forms.
        /// </summary>
        public static async Task<Result> AddAppFilter(string processName, AppFilterType type, string token = null)
        {
            var result = new Result();
            try
            {
                // The body's Value is lower-cased, while the query below keeps the caller's
                // casing. A null processName throws on ToLower before any request and ends in the
                // catch block with a failure message.
                StringContent content = new StringContent(JsonConvert.SerializeObject(new Applications()
                {
                    Value = processName.ToLower(),
                    Type = type
                }), Encoding.UTF8, "application/json");

                HttpResponseMessage response;

                if (string.IsNullOrEmpty(token))
                {
                    // The name is URL-escaped, and type is written as its enum name. For "My
                    // App.EXE" and Whitelist the query reads name=My%20App.EXE&type=Whitelist,
                    // while the body holds "my app.exe".
                    response = await _httpClient.PutAsync($"{_baseURL}/API/AppFilter?name={Uri.EscapeDataString(processName)}&type={type}", content);
                }
                else
                {
                    response = await _httpClient.PutAsync($"{_baseURL}/API/AppFilter?token={token}&name={Uri.EscapeDataString(processName)}&type={type}", content);
                }

                if (response.IsSuccessStatusCode)
                {
                    result.Succeeded = true;

                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error while blacklisting app ({processName}). Reason: " + ex.Message);
                result.ErrorMessage = $"Failed to blacklist app {processName}";
            }

            return result;
        }

        /// <summary>
        /// The answer comes only from the status code. Any 2xx sets Succeeded and the body is never
        /// read, so 404 and 401 come back as failed results carrying their error strings.
        /// </summary>
        public static async Task<Result> ShouldShowWindow(string processName, string processPath, string token = null)
        {
            var result = new Result();
            try
            {
                HttpResponseMessage response;

                if (string.IsNullOrEmpty(token))
                {
                    // A null processName or processPath makes Uri.EscapeDataString throw. That is
                    // logged and returns Succeeded false with no ErrorMessage.
                    response = await _httpClient.GetAsync($"{_baseURL}/API/ShouldShowWindow?processName={Uri.EscapeDataString(processName)}&processPath={Uri.EscapeDataString(processPath)}");
                }
                else
                {
                    response = await _httpClient.GetAsync($"{_baseURL}/API/ShouldShowWindow?token={token}&processName={Uri.EscapeDataString(processName)}&processPath={Uri.EscapeDataString(processPath)}");
                }

                if (response.IsSuccessStatusCode)
                {
                    result.Succeeded = true;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error while checking ShouldShowWindow for {processName}. Reason: " + ex.Message);
            }

            return result;
        }
        #endregion

        #region About
        /// <summary>
        /// Reads the user settings into the Models.Settings type. Connection or parse failures are
        /// logged with no ErrorMessage.
        /// </summary>
        public static async Task<Result<Settings>> GetSettings(string token = null)
        {

            var result = new Result<Settings>();
            try
            {
                HttpResponseMessage response;

                if (string.IsNullOrEmpty(token))
                {
                    response = await _httpClient.GetAsync($"{_baseURL}/UserSettings/GetUserSettings");
                }
                else
                {
                    response = await _httpClient.GetAsync($"{_baseURL}/UserSettings/GetUserSettings?token={token}");
                }

                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<Settings>(content);
                    result.Succeeded = true;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while getting settings. Reason: " + ex.Message);
            }

            return result;
        }
        /// <summary>
        /// Reads the client status and then derives its Version from the text field, because the
        /// JSON supplies only VersionAsString.
        /// </summary>
        public static async Task<Result<ClientStatus>> GetClientStatus(string token = null)
        {
            var result = new Result<ClientStatus>();
            try
            {
                HttpResponseMessage response;

                if (string.IsNullOrEmpty(token))
                {
                    response = await _httpClient.GetAsync($"{_baseURL}/About/GetClientStatus");
                }
                else
                {
                    response = await _httpClient.GetAsync($"{_baseURL}/About/GetClientStatus?token={token}");
                }

                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<ClientStatus>(content);
                    // Literal double quotes are stripped before parsing, so a value like 2.1.0
                    // wrapped in quotes becomes 2.1.0 and parses to Major 2, Minor 1, Build 0. A
                    // null VersionAsString, or text Version.Parse rejects, throws after Data is
                    // assigned, so on that path Data is set while Succeeded stays false.
                    result.Data.Version = Version.Parse(result.Data.VersionAsString.Replace("\"", ""));
                    result.Succeeded = true;

                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while getting client status. Reason: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Takes no token and always queries the same endpoint.
        /// </summary>
        public static async Task<Result<string>> GetRemoteVersion()
        {

            var result = new Result<string>();
            try
            {
                var response = await _httpClient.GetAsync($"{_baseURL}/About/GetRemoteVersion");

                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    // The body must be a JSON string literal (quoted), because it is deserialized
                    // to string rather than read raw.
                    result.Data = JsonConvert.DeserializeObject<string>(content);
                    result.Succeeded = true;

                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception ex)
            {
                // Unlike the logging methods, the exception message is returned to the caller in
                // ErrorMessage and nothing is logged.
                result.ErrorMessage = "Error while getting remote client version. Reason: " + ex.Message;
            }

            return result;
        }
        #endregion

        #region Main Window

        /// <summary>
        /// Asks the server for a session token for a session number and user name.
        /// </summary>
        public static async Task<Result<string>> GetSessionToken(int sessionId, string username)
        {

            var result = new Result<string>();
            try
            {
                // The query is built by concatenation, with sessionId written in decimal. Session
                // 3 and user bob give ?sessionID=3&username=bob.
                var response = await _httpClient.GetAsync($"{_baseURL}/UserSettings/GetSessionToken?sessionID=" + sessionId + "&username=" + username);

                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    // The token comes back as a JSON string, so its surrounding quotes are removed
                    // by deserializing.
                    result.Data = JsonConvert.DeserializeObject<string>(content);
                    result.Succeeded = true;

                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "Error while getting session token. Reason: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Same shape as GetSessionToken with a pin placed first in the query.
        /// </summary>
        public static async Task<Result<string>> GetUserToken(string pin, int sessionId, string username)
        {

            var result = new Result<string>();
            try
            {
                // Pin 1234, session 3 and user bob give ?pin=1234&sessionID=3&username=bob.
                var response = await _httpClient.GetAsync($"{_baseURL}/UserSettings/GetUserToken?pin=" + pin + "&sessionID=" + sessionId + "&username=" + username);

                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    result.Data = JsonConvert.DeserializeObject<string>(content);
                    result.Succeeded = true;

                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    result.ErrorMessage = "NotFound";
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Unauthorized";
                }
                else
                {
                    result.ErrorMessage = "Unknown";
                }
            }
            catch (Exception ex)
            {
                // Exception text is returned in ErrorMessage instead of being logged, the same as
                // GetSessionToken.
                result.ErrorMessage = "Error while getting user token. Reason: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Runs inside the static field initializer. An exception escaping here would make the
        /// whole class fail to initialize, so any error reading Properties.Settings is swallowed.
        /// </summary>
        private static string GetBaseUrl()
        {
            try
            {
                var url = Properties.Settings.Default.BaseURL;
                // A null or empty setting falls through to the default below, the same as a read
                // failure.
                if (!string.IsNullOrEmpty(url)) return url;
            }
            catch (Exception)
            {
            }
            // Used only when no usable BaseURL is configured; every route above is appended to
            // this prefix.
            return "http://localhost:12190/api/v3";
        }
        #endregion

    }
}
