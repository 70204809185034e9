/*
 * Maps named-pipe request names to handlers that forward each request to the settings manager and
 * turn the outcome into a pipe response tagged with the request's id. RegisterRoutes must run
 * before any of these names can be dispatched through the router taken from the shared app
 * context. Each handler runs its work inside PipeUtilities.TryWrapAsync or TryWrap and passes the
 * request id to both the wrapper and FromResult. Input comes either from the payload, parsed into
 * a typed object, or from the query, parsed into a dynamic object.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.Common.NamedPipes;
using GateKeeper.Core.Util;

namespace GateKeeper.Core.Communication.Controllers
{
    public class SettingsController : CommunicationBaseController
    {
        public SettingsController(IAppContext context) : base(context)
        {
        }

        /// <summary>
        /// These three properties are read from the context on every access rather than stored, so
        /// they always reflect what the context holds at call time.
        /// </summary>
        private SettingsManager SettingsManager => _context.SettingsManager;
        private UserManager UserManager => _context.UserManager;
        private CommunicationRouter router => _context.Router;

        /// <summary>
        /// Several names are bound to the same handler (GetSettings and GetUserSettings, SetSetting
        /// and SetUserSetting, GetNotification and QueryInfo, ResetDatabase and FactoryReset,
        /// StartSecureKeyExchange and SecureKeyExchange), so a change to one handler changes every
        /// name bound to it.
        /// </summary>
        public void RegisterRoutes()
        {
            // TestSettings has the same body as GetUserSettings and returns the same settings.
            router.Register("TestSettings", TestSettings);
            router.Register("GetSettings", GetUserSettings);

            router.Register("GetUserSettings", GetUserSettings);
            router.Register("SetUserSetting", SetUserSetting);
            router.Register("SetSetting", SetUserSetting);

            router.Register("LaunchADUpdate", LaunchADUpdate);
            router.Register("LaunchRangeSetup", LaunchRangeSetup);
            router.Register("LaunchedAddOnApp", LaunchedAddOnApp);
            router.Register("QueryInfo", QueryInfo);
            router.Register("GetNotification", QueryInfo);

            router.Register("FactoryReset", FactoryReset);
            router.Register("ResetDatabase", FactoryReset);

            router.Register("SecureKeyExchange", SecureKeyExchange);
            router.Register("StartSecureKeyExchange", SecureKeyExchange);

            router.Register("PasswordManagerRules", PasswordManagerRules);

            router.Register("PauseButtonLock", PauseButtonLock);

            router.Register("SetUserActive", SetUserActive);
        }

        /// <summary>
        /// Takes no input from the request; only its id is used to tag the response.
        /// </summary>
        public Task<PipeResponse> TestSettings(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var settings = await SettingsManager.ReqHandler_GetSettings();
                return PipeUtilities.FromResult(settings, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> GetUserSettings(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var settings = await SettingsManager.ReqHandler_GetSettings();
                return PipeUtilities.FromResult(settings, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> SetUserSetting(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                // The payload is parsed inside the wrapped lambda, so parsing runs under the same
                // TryWrapAsync as the manager call.
                var setUserSettingDto = PipeUtilities.ParsePayload<SetUserSettingDto>(request.Payload);
                var result = await SettingsManager.ReqHandler_SetSetting(setUserSettingDto);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> LaunchADUpdate(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var result = await SettingsManager.ReqHandler_LaunchADUpdate();
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> LaunchRangeSetup(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var result = await SettingsManager.ReqHandler_LaunchRangeSetup();
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> LaunchedAddOnApp(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                // The inner work is handed to IsUserConnected together with the request, and
                // whatever response that returns is what this handler returns.
                return await IsUserConnected(request, async () =>
                {
                    // The null-conditional reads leave appName, userID and computerName null when
                    // the parsed query is null, and they reach the manager as they are.
                    dynamic dto = PipeUtilities.ParseQuery(request.Query);
                    string appName = dto?.appName;
                    string userID = dto?.userID;
                    string computerName = dto?.computerName;
                    var result = await SettingsManager.ReqHandler_LaunchedAddOnApp(appName, userID, computerName);
                    return PipeUtilities.FromResult(result, request.RequestId);
                });
            }, request.RequestId);
        }


        public Task<PipeResponse> QueryInfo(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var result = await SettingsManager.ReqHandler_GetNotification();
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> FactoryReset(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                // The payload is parsed as a NetworkCredential and passed unchanged to the reset
                // call.
                var networkCredential = PipeUtilities.ParsePayload<NetworkCredential>(request.Payload);
                var result = await SettingsManager.ReqHandler_ResetDatabase(networkCredential);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> SecureKeyExchange(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var result = await SettingsManager.ReqHandler_SecureKeyExchange();
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> PasswordManagerRules(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var passwordManagerRules = await SettingsManager.ReqHandler_GetPasswordManagerRules();
                return PipeUtilities.FromResult(passwordManagerRules, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> PauseButtonLock(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var result = await SettingsManager.ReqHandler_PauseButtonLock();
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> SetUserActive(PipeRequest request)
        {
            // Uses the synchronous TryWrap because nothing here is awaited, and it reaches the
            // Manager singleton directly rather than through the context.
            return PipeUtilities.TryWrap(() =>
            {
                // We want to only allow a valid boolean to pass. True/False. 
                dynamic d = PipeUtilities.ParseQuery(request.Query);
                // A null parse returns a Fail result tagged with HttpStatusCode.OK and leaves the
                // user's active state untouched.
                if (d == null)
                {
                    return PipeUtilities.FromResult(Result.Fail($"User active status is required", HttpStatusCode.OK), request.RequestId);
                }
                // The conversion from the dynamic value to bool is resolved at runtime; if it
                // throws, SetUserActive is never reached.
                bool userActive = d.userActive;

                Manager.Instance.SetUserActive(userActive);

                // The success result carries no data, only the request id.
                return PipeUtilities.FromResult(Result.Success(), request.RequestId);
            }, request.RequestId);
        }
    }
}
