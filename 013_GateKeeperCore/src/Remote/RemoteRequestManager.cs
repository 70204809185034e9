/*
 * Routes remote API calls to the managers on a shared application context and turns their results
 * into HttpResponseMessage objects. Each call arrives as an ExecuteAPIDto that names a controller
 * and a function. HandleRequest picks a per-controller handler by ControllerName. Each handler
 * switches on FunctionName, checks the request, deserializes Arg0 from JSON, calls one manager
 * method and passes the result to ToHttpResponse. ValidateRequest is the shared gate for calls
 * that need a token and, optionally, Arg0. The injected context is the only state, and request
 * data is never kept between calls.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using GateKeeper.Common;
using GateKeeper.Common.RemoteDto;
using Newtonsoft.Json.Linq;
using System.Text;
using GateKeeper.Common.LocalServerDto;
using System.Collections.Generic;

namespace GateKeeper.Core.Remote
{
    public class RemoteRequestManager
    {
        /// <summary>
        /// The context is the only field. Every handler reaches the settings, user, credential,
        /// application, event and external API managers through it, so nothing from one request is
        /// stored for the next.
        /// </summary>
        private readonly IAppContext _context;
        public RemoteRequestManager(IAppContext context)
        {
            _context = context;
        }
        /// <summary>
        /// Dispatch has two levels: ControllerName chooses a handler, and FunctionName chooses the
        /// call inside it. A null dto throws "Invalid method", and so does an AboutController call
        /// with any function other than GetClientStatus. A controller name outside the five listed
        /// throws "Invalid controller". Callers must therefore handle exceptions as well as error
        /// responses.
        /// </summary>
        public async Task<HttpResponseMessage> HandleRequest(ExecuteAPIDto dto)
        {
            if (dto == null)
            {
                throw new Exception("Invalid method");
            }

            switch (dto.ControllerName)
            {
                case "UserSettingsController":
                    return await HandleUserSettingsController(dto);
                case "AboutController":
                    // AboutController has one function and no token check. Any other function name
                    // leaves the switch through break and reaches the throw after it.
                    if (dto.FunctionName == "GetClientStatus")
                    {
                        var clientStatush = await _context.SettingsManager.ReqHandler_GetClientStatus();
                        return ToHttpResponse(clientStatush);
                    }
                    break;
                case "APIController":
                    return await HandleAPIController(dto);
                case "CredentialsController":
                    return await HandleCredentialsController(dto);

                case "CredentialProviderController":
                    return await HandleCredentialProviderController(dto);
                default:
                    throw new Exception("Invalid controller");
            }

            // Only the AboutController break reaches this line, because every other case returns
            // or throws.
            throw new Exception("Invalid method");
        }

        /// <summary>
        /// Maps a result without payload to a response. A null result becomes a 500 with
        /// {"message":"Null result"}. Success becomes a 200 whose body is an empty string with the
        /// default StringContent media type, not JSON. Failure keeps the result's own status code
        /// and puts ErrorMessage into a JSON object. For example, Fail("Bad request", BadRequest,
        /// …) yields 400 with {"message":"Bad request"}.
        /// </summary>
        private static HttpResponseMessage ToHttpResponse(Result result)
        {
            if (result == null)
            {
                return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new { message = "Null result" }), Encoding.UTF8, "application/json")
                };
            }

            if (result.Succeeded)
            {
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(string.Empty)
                };
            }

            return new HttpResponseMessage(result.StatusCode)
            {
                Content = new StringContent(JsonConvert.SerializeObject(new { message = result.ErrorMessage }), Encoding.UTF8, "application/json")
            };
        }

        /// <summary>
        /// Same mapping for results that carry data. On success the body is the JSON of the
        /// payload: Data itself when no selector is given, otherwise whatever the selector returns.
        /// A selector of data =&gt; data therefore gives the same output as passing none. A null
        /// payload yields an empty body, although the content type still says application/json.
        /// </summary>
        private static HttpResponseMessage ToHttpResponse<T>(Result<T> result, Func<T, object> successPayloadSelector = null)
        {
            if (result == null)
            {
                return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new { message = "Null result" }), Encoding.UTF8, "application/json")
                };
            }

            if (result.Succeeded)
            {
                // The selector runs only on success, so it never sees the Data of a failed result.
                var payload = successPayloadSelector != null
                    ? successPayloadSelector(result.Data)
                    : result.Data;

                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(payload == null ? string.Empty : JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json")
                };
            }

            // On failure Data and the selector are not used; only ErrorMessage and StatusCode
            // shape the response.
            return new HttpResponseMessage(result.StatusCode)
            {
                Content = new StringContent(JsonConvert.SerializeObject(new { message = result.ErrorMessage }), Encoding.UTF8, "application/json")
            };
        }

        /// <summary>
        /// Returns a triple: ok, the token as text, and a ready 400 response to return when ok is
        /// false. When requested, the Arg0 check runs before the token check. Both failures produce
        /// identical "Bad request" bodies, so the client cannot tell which part was missing. Only a
        /// null Arg0 fails here; the text "null" passes and later deserializes to a null value.
        /// </summary>
        private static (bool ok, string token, HttpResponseMessage response) ValidateRequest(ExecuteAPIDto dto, bool requireArg0 = false)
        {
            if (requireArg0 && dto.Arg0 == null)
            {
                var badRequest = ToHttpResponse(Result.Fail("Bad request", HttpStatusCode.BadRequest, default));
                return (false, null, badRequest);
            }

            // The token is taken through ToString, so any non-null token whose text is non-empty
            // passes. No format is checked here.
            var tokenString = dto.Token?.ToString();
            if (string.IsNullOrEmpty(tokenString))
            {
                var badReq = ToHttpResponse(Result.Fail("Bad request", HttpStatusCode.BadRequest, default));
                return (false, null, badReq);
            }

            return (true, tokenString, null);
        }

        /// <summary>
        /// Every branch here goes through ValidateRequest, so each needs a token. All branches
        /// except GetAllCredentials, Features and GetApplicationCredentials also need Arg0.
        /// </summary>
        private async Task<HttpResponseMessage> HandleCredentialsController(ExecuteAPIDto dto)
        {
            switch (dto.FunctionName)
            {
                case "GetAllCredentials":
                    {
                        var (ok, token, response) = ValidateRequest(dto);
                        if (!ok)
                        {
                            return response;
                        }
                        var result = await _context.UserCredentialsManager.ReqHandler_GetCredentials(token);
                        return ToHttpResponse(result);
                    }
                case "DecryptCredential":
                    {
                        var (ok, token, response) = ValidateRequest(dto, requireArg0: true);
                        if (!ok)
                        {
                            return response;
                        }

                        // Arg0 holds a JSON-encoded string, not bare text. The Arg0 value
                        // "\"abc\"" becomes abc, while Arg0 "null" passes the check above and
                        // becomes a null id. The id goes on as a string and is not parsed as a
                        // Guid, unlike in ShareCredential.
                        var guidString = JsonConvert.DeserializeObject<string>(dto.Arg0);
                        var result = await _context.UserCredentialsManager.ReqHandler_DecryptCredential(guidString, token);
                        // The identity selector serializes Data as is, exactly as the plain
                        // overload would.
                        return ToHttpResponse(result, data => data);
                    }
                case "DeleteCredential":
                    {
                        var (ok, token, response) = ValidateRequest(dto, requireArg0: true);
                        if (!ok)
                        {
                            return response;
                        }
                        var guidString = JsonConvert.DeserializeObject<string>(dto.Arg0);
                        // On this path the third argument is passed as null, here and in the
                        // create, update and bulk calls below.
                        var result = await _context.UserCredentialsManager.ReqHandler_DeleteCredential(guidString, token, null);
                        return ToHttpResponse(result);
                    }
                case "CreateCredential":
                    {
                        var (ok, token, response) = ValidateRequest(dto, requireArg0: true);
                        if (!ok)
                        {
                            return response;
                        }
                        // Create and update read the same UpdateCredentialDto shape from Arg0;
                        // only the manager method differs.
                        var credential = JsonConvert.DeserializeObject<UpdateCredentialDto>(dto.Arg0);
                        var result = await _context.UserCredentialsManager.ReqHandler_CreateCredential(credential, token, null);
                        return ToHttpResponse(result);
                    }
                case "UpdateCredential":
                    {

                        var (ok, token, response) = ValidateRequest(dto, requireArg0: true);
                        if (!ok)
                        {
                            return response;
                        }
                        var credential = JsonConvert.DeserializeObject<UpdateCredentialDto>(dto.Arg0);
                        var result = await _context.UserCredentialsManager.ReqHandler_UpdateCredential(credential, token, null);
                        return ToHttpResponse(result);
                    }
                case "CreateCredentialsInBulk":
                    {
                        var (ok, token, response) = ValidateRequest(dto, requireArg0: true);
                        if (!ok)
                        {
                            return response;
                        }
                        // Arg0 must be a JSON array of UpdateCredentialDto objects, which reaches
                        // the manager as one list.
                        var credentialsList = JsonConvert.DeserializeObject<List<UpdateCredentialDto>>(dto.Arg0);
                        var result = await _context.UserCredentialsManager.ReqHandler_CreateCredentialsInBulk(credentialsList, token, null);
                        return ToHttpResponse(result);
                    }
                case "DeleteCredentialsInBulk":
                    {
                        var (ok, token, response) = ValidateRequest(dto, requireArg0: true);
                        if (!ok)
                        {
                            return response;
                        }
                        // The ids come wrapped in a GuidList object, and only its Ids member
                        // reaches the manager. A bare JSON array in Arg0 does not match this
                        // shape.
                        var credentialsIdList = JsonConvert.DeserializeObject<GuidList>(dto.Arg0);
                        var result = await _context.UserCredentialsManager.ReqHandler_DeleteCredentialsInBulk(credentialsIdList.Ids, token, null);
                        return ToHttpResponse(result);
                    }
                case "ExportAllCredentials":
                    {
                        var (ok, token, response) = ValidateRequest(dto, requireArg0: true);
                        if (!ok)
                        {
                            return response;
                        }
                        // Here Arg0 is just the PIN as a JSON string. The same manager method as
                        // in ExportCredentialsInBulk is called, but without an id list.
                        var pin = JsonConvert.DeserializeObject<string>(dto.Arg0);
                        var result = await _context.UserCredentialsManager.ReqHandler_ExportCredentialsInBulk(pin, token);
                        return ToHttpResponse(result);
                    }
                case "ExportCredentialsInBulk":
                    {
                        var (ok, token, response) = ValidateRequest(dto, requireArg0: true);
                        if (!ok)
                        {
                            return response;
                        }
                        // Arg0 is a JSON object here, its keys in either case, the ids wrapped as
                        // a GuidList. A missing "Pin" or "Ids" key gives null through the
                        // null-conditional, not an exception; no ids exports every credential.
                        JObject jObject = JsonConvert.DeserializeObject<JObject>(dto.Arg0);
                        // The PIN is read as text. A PIN sent as a JSON number is converted to its
                        // string form by Value<string>.
                        var pin = jObject.GetValue("Pin", StringComparison.OrdinalIgnoreCase)?.Value<string>();
                        var credentialsIds = jObject.GetValue("Ids", StringComparison.OrdinalIgnoreCase)?.ToObject<GuidList>()?.Ids;
                        var result = await _context.UserCredentialsManager.ReqHandler_ExportCredentialsInBulk(pin, token, credentialsIds);
                        return ToHttpResponse(result);
                    }
                case "ShareCredential":
                    {
                        var (ok, token, response) = ValidateRequest(dto, requireArg0: true);
                        if (!ok)
                        {
                            return response;
                        }
                        // Expects an object with "Id" and "UserIdList", its keys in either case.
                        // The credential id is checked as a Guid here, so a malformed or absent
                        // id gets a 400 before the manager is called.
                        JObject jObject = JsonConvert.DeserializeObject<JObject>(dto.Arg0);
                        var credentialId = jObject.GetValue("Id", StringComparison.OrdinalIgnoreCase)?.Value<string>();
                        // If the "UserIdList" key is missing, idList stays null and is passed on
                        // as null. Only the credential id is checked here.
                        var idList = jObject.GetValue("UserIdList", StringComparison.OrdinalIgnoreCase)?.ToObject<GuidListDto>();

                        // For example, "Id":"not-a-guid" or a missing Id key makes TryParse fail,
                        // and the response is 400 "Invalid credential ID".
                        if (!Guid.TryParse(credentialId, out Guid guidCredentialId))
                        {
                            return ToHttpResponse(Result.Fail("Invalid credential ID", HttpStatusCode.BadRequest, default));
                        }

                        var result = await _context.UserCredentialsManager.ReqHandler_ShareCredential(idList, guidCredentialId, token);
                        return ToHttpResponse(result);
                    }
                case "GetAllUsers":
                    {
                        var (ok, token, response) = ValidateRequest(dto, requireArg0: true);
                        if (!ok)
                        {
                            return response;
                        }
                        // The user name is a JSON-encoded string and goes to
                        // ReqHandler_GetAllUsersFromHub together with the token.
                        var userName = JsonConvert.DeserializeObject<string>(dto.Arg0);
                        var result = await _context.UserCredentialsManager.ReqHandler_GetAllUsersFromHub(userName, token);
                        return ToHttpResponse(result);
                    }
                case "Features":
                    {
                        var (ok, token, response) = ValidateRequest(dto);
                        if (!ok)
                        {
                            return response;
                        }
                        // Features and GetApplicationCredentials take only the token; Arg0 is
                        // ignored even if present.
                        var result = await _context.UserCredentialsManager.ReqHandler_GetFeatures(token);
                        return ToHttpResponse(result);
                    }
                case "GetApplicationCredentials":
                    {
                        var (ok, token, response) = ValidateRequest(dto);
                        if (!ok)
                        {
                            return response;
                        }
                        var result = await _context.UserCredentialsManager.ReqHandler_GetApplicationCredentials(token);
                        return ToHttpResponse(result);
                    }
            }

            // An unknown function name gets a 400 response here instead of an exception, unlike
            // the unknown-controller path in HandleRequest.
            return ToHttpResponse(Result.Fail("Bad request", HttpStatusCode.BadRequest, default));
        }

        /// <summary>
        /// This handler mixes open and token-gated functions. LogEvent, GetUserSettings,
        /// GetServerStatus and VerifyPin take no token. GetCurrentUser, UseCredential and
        /// UseAppCredential go through ValidateRequest.
        /// </summary>
        private async Task<HttpResponseMessage> HandleUserSettingsController(ExecuteAPIDto dto)
        {
            switch (dto.FunctionName)
            {
                case "LogEvent":
                    {
                        // Arg0 is not checked before deserializing. The event type arrives as JSON
                        // and is deposited with null and the sender's ComputerName.
                        EventType eventType = JsonConvert.DeserializeObject<EventType>(dto.Arg0);
                        _context.DepositEventManager.DepositRemoteEvent(eventType, null, dto.ComputerName);
                        // The 200 text response is built directly rather than through
                        // ToHttpResponse. Its body is plain text, not JSON, and it is returned
                        // whenever the deposit call does not throw.
                        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("Event logged") };
                    }
                case "GetUserSettings":
                    {
                        // Settings and hub status are read without a token or any argument.
                        var result = await _context.SettingsManager.ReqHandler_GetSettings();
                        return ToHttpResponse(result);
                    }
                case "GetServerStatus":
                    {
                        var serverStatus = await _context.SettingsManager.ReqHandler_GetHubInfo();
                        return ToHttpResponse(serverStatus);
                    }
                case "GetCurrentUser":
                    {
                        var (ok, token, response) = ValidateRequest(dto);
                        if (!ok)
                        {
                            return response;
                        }
                        // Null is passed as the first argument and the validated token as the
                        // second.
                        var currentuser = await _context.UserManager.ReqHandler_GetCurrentUser(null, token);
                        return ToHttpResponse(currentuser);
                    }
                case "VerifyPin":
                    {
                        // VerifyPin returns a token rather than requiring one, so it bypasses
                        // ValidateRequest and checks only that Arg0 is present.
                        if (dto.Arg0 == null)
                        {
                            return ToHttpResponse(Result.Fail("Bad request", HttpStatusCode.BadRequest, default));
                        }
                        var pin = JsonConvert.DeserializeObject<string>(dto.Arg0);
                        var usertoken = await _context.UserManager.ReqHandler_VerifyPin(pin);
                        // Only the Token member of the success data is sent, serialized as a JSON
                        // string. For example, a token abc produces the body "abc" with quotes,
                        // and no other member of the data appears in the response.
                        return ToHttpResponse(usertoken, data => data.Token);
                    }
                case "UseCredential":
                    {
                        var (ok, token, response) = ValidateRequest(dto, requireArg0: true);
                        if (!ok)
                        {
                            return response;
                        }
                        // Arg0 carries a URL as a JSON string. It goes to the manager together
                        // with null, the caller's ComputerName and the token.
                        var url = JsonConvert.DeserializeObject<string>(dto.Arg0);
                        var result = await _context.UserCredentialsManager.ReqHandler_UseCredential(url, null, dto.ComputerName, token);
                        return ToHttpResponse(result);
                    }
                case "UseAppCredential":
                    {
                        var (ok, token, response) = ValidateRequest(dto, requireArg0: true);

                        if (!ok)
                        {
                            return response;
                        }
                        // The app credential id stays a string; unlike in ShareCredential, it is
                        // not parsed as a Guid before the call.
                        var credentialId = JsonConvert.DeserializeObject<string>(dto.Arg0);
                        var result = await _context.UserCredentialsManager.ReqHandler_UseAppCredential(credentialId, null, dto.ComputerName, token);
                        return ToHttpResponse(result);
                    }
            }

            return ToHttpResponse(Result.Fail("Bad request", HttpStatusCode.BadRequest, default));
        }

        /// <summary>
        /// No call here checks a token. Apart from GetStatus, each call requires Arg0, invokes a
        /// CredentialProviderManager method without await, and maps its result directly.
        /// </summary>
        private async Task<HttpResponseMessage> HandleCredentialProviderController(ExecuteAPIDto dto)
        {
            switch (dto.FunctionName)
            {
                case "GetStatus":
                    var status = await _context.SettingsManager.ReqHandler_GetCPStatus();
                    return ToHttpResponse(status);
                case "ValidateAdminAccess":
                    {
                        if (dto.Arg0 == null)
                        {
                            return ToHttpResponse(Result.Fail("Bad request", HttpStatusCode.BadRequest, default));
                        }
                        // Admin access and recovery code share one DTO type; in both cases the
                        // secret is read from its Password member.
                        var adminValidation = JsonConvert.DeserializeObject<CPAdminOrRecoveryCodeAccessDto>(dto.Arg0);
                        var result = _context.CredentialProviderManager.ReqHandler_ValidateAdminAccess(adminValidation.Password);
                        return ToHttpResponse(result);
                    }
                case "ValidateRecoveryCode":
                    {
                        if (dto.Arg0 == null)
                        {
                            return ToHttpResponse(Result.Fail("Bad request", HttpStatusCode.BadRequest, default));
                        }
                        var recoveryCode = JsonConvert.DeserializeObject<CPAdminOrRecoveryCodeAccessDto>(dto.Arg0);
                        var result = _context.CredentialProviderManager.ReqHandler_ValidateRecoveryCode(recoveryCode.Password);
                        return ToHttpResponse(result);
                    }
                case "UpdateCredential":
                    {
                        if (dto.Arg0 == null)
                        {
                            return ToHttpResponse(Result.Fail("Bad request", HttpStatusCode.BadRequest, default));
                        }
                        // The credential id and the credential itself are read from one
                        // CPUpdateCredentialDto and passed as two separate arguments.
                        var updateCreds = JsonConvert.DeserializeObject<CPUpdateCredentialDto>(dto.Arg0);
                        var result = _context.CredentialProviderManager.ReqHandler_UpdateCredential(updateCreds.CredentialID, updateCreds.Credential);
                        return ToHttpResponse(result);
                    }
                case "UpdatePin":
                    {
                        if (dto.Arg0 == null)
                        {
                            return ToHttpResponse(Result.Fail("Bad request", HttpStatusCode.BadRequest, default));
                        }
                        var updatePin = JsonConvert.DeserializeObject<CPUpdatePinDto>(dto.Arg0);
                        // The device id, old PIN and new PIN are passed in that order; their order
                        // matches the manager call, not the JSON key order.
                        var result = _context.CredentialProviderManager.ReqHandler_UpdatePIN(updatePin.DeviceID, updatePin.OldPin, updatePin.NewPin);
                        return ToHttpResponse(result);
                    }
                case "FindCredentialsBluetooth":
                    {
                        if (dto.Arg0 == null)
                        {
                            return ToHttpResponse(Result.Fail("Bad request", HttpStatusCode.BadRequest, default));
                        }
                        var data = JsonConvert.DeserializeObject<CPBluetoothLoginDto>(dto.Arg0);
                        var result = _context.CredentialProviderManager.ReqHandler_FindCredentialsBluetooth(data.Pin, data.Background, data.CredUI);
                        // The Find calls return their data through the identity selector, so the
                        // body is the JSON of Data as the manager returned it.
                        return ToHttpResponse(result, found => found);
                    }

                case "FindCredentialsWithOTP":
                    {
                        if (dto.Arg0 == null)
                        {
                            return ToHttpResponse(Result.Fail("Bad request", HttpStatusCode.BadRequest, default));
                        }
                        var data = JsonConvert.DeserializeObject<CPValidateOTPDto>(dto.Arg0);
                        // The OTP lookup passes CredUI, UserID and the code from the request, in
                        // that order.
                        var result = _context.CredentialProviderManager.ReqHandler_FindCredentialsByOTPCode(data.CredUI
                            , data.UserID, data.Code);
                        return ToHttpResponse(result, found => found);
                    }
                case "FindCredentialsSmartCard":
                    {
                        if (dto.Arg0 == null)
                        {
                            return ToHttpResponse(Result.Fail("Bad request", HttpStatusCode.BadRequest, default));
                        }
                        var data = JsonConvert.DeserializeObject<CPSmartCardLoginDto>(dto.Arg0);
                        // The smart-card lookup passes a fixed true as its third argument, whereas
                        // the Bluetooth lookup passes Background taken from the request.
                        var result = _context.CredentialProviderManager.ReqHandler_FindCredentialsSmartCard(data.Pin, data.CredUI, true);
                        return ToHttpResponse(result, found => found);
                    }
            }

            return ToHttpResponse(Result.Fail("Bad request", HttpStatusCode.BadRequest, default));
        }

        /// <summary>
        /// Nearby users and the four event lists are read with no token or arguments. The
        /// app-filter calls need a token, and adding a filter or checking a window also needs Arg0.
        /// </summary>
        private async Task<HttpResponseMessage> HandleAPIController(ExecuteAPIDto dto)
        {
            switch (dto.FunctionName)
            {
                case "GetNearbyUsers":
                    // GetNearbyUsers goes to UserManager, while the four event calls go to
                    // ExternalApiManager.
                    var nearByUsers = await _context.UserManager.ReqHandler_GetNearbyUsers();
                    return ToHttpResponse(nearByUsers);
                case "GetDecisionArrivedEvents":
                    var events = await _context.ExternalApiManager.ReqHandler_GetDecisionArrivedEvents();
                    return ToHttpResponse(events);
                case "GetDecisionChangedEvents":
                    var decisionChangedEvents = await _context.ExternalApiManager.ReqHandler_GetDecisionChangedEvents();
                    return ToHttpResponse(decisionChangedEvents);
                case "GetLockEvents":
                    var lockEvents = await _context.ExternalApiManager.ReqHandler_GetLockEvents();
                    return ToHttpResponse(lockEvents);
                case "GetUnlockEvents":
                    var unlockEvents = await _context.ExternalApiManager.ReqHandler_GetUnlockEvents();
                    return ToHttpResponse(unlockEvents);
                case "GetAppFilter":
                    {
                        var (ok, token, response) = ValidateRequest(dto);
                        if (!ok)
                        {
                            return response;
                        }
                        // Only the token is passed; the filter list returned for it is serialized
                        // as Data.
                        var appFilters = await _context.ApplicationsManager.ReqHandler_GetAppFilters(token);
                        return ToHttpResponse(appFilters);
                    }
                case "AddAppFilter":
                    {
                        var (ok, token, response) = ValidateRequest(dto, requireArg0: true);
                        if (!ok)
                        {
                            return response;
                        }
                        AppFilterDto app = JsonConvert.DeserializeObject<AppFilterDto>(dto.Arg0);
                        // Arg0 "null" passes ValidateRequest but deserializes to null, and this
                        // second check turns that case into a 400.
                        if (app == null)
                        {
                            return ToHttpResponse(Result.Fail("Bad request", HttpStatusCode.BadRequest, default));
                        }
                        // The Applications entity is built from the DTO's Type and Value alone
                        // before being handed to the manager.
                        Applications application = new Applications { Type = app.Type, Value = app.Value };
                        var addAppResult = await _context.ApplicationsManager.ReqHandler_AddAppFilter(application, token);
                        return ToHttpResponse(addAppResult);

                    }
                case "ShouldShowWindow":
                    {
                        var (ok, token, response) = ValidateRequest(dto, requireArg0: true);
                        if (!ok)
                        {
                            return response;
                        }
                        ShouldShowWindowDto shouldShowWindowDto = JsonConvert.DeserializeObject<ShouldShowWindowDto>(dto.Arg0);
                        // As in AddAppFilter, this check catches an Arg0 whose JSON is null after
                        // it has passed ValidateRequest.
                        if (shouldShowWindowDto == null)
                        {
                            return ToHttpResponse(Result.Fail("Bad request", HttpStatusCode.BadRequest, default));
                        }
                        // Process name and process path both come from the request and are passed
                        // with the token.
                        var shouldShowWindow = await _context.ApplicationsManager.ReqHandler_ShouldShowWindow(shouldShowWindowDto.ProcessName,
                            shouldShowWindowDto.ProcessPath, token);
                        return ToHttpResponse(shouldShowWindow);
                    }
            }
            // Unknown function names get the same 400 fallback as in the other handlers.
            return ToHttpResponse(Result.Fail("Bad request", HttpStatusCode.BadRequest, default));
        }
    }
}
