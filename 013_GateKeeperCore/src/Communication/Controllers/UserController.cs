/*
 * Exposes user and sign-in operations to named-pipe clients by registering command names on the
 * shared router, each bound to a handler that turns a PipeRequest into a PipeResponse. A handler
 * reads what it needs from the request's query, payload or token and calls the matching ReqHandler
 * method on UserManager. FromResult then converts the result, tagging it with the same RequestId.
 * Every body runs inside PipeUtilities.TryWrapAsync. Handlers that work on an existing session
 * pass their body as a delegate to IsUserConnected, while the connect, PIN check and email lookup
 * handlers call the manager directly.
 */
using System;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using GateKeeper.Common.NamedPipes;
using GateKeeper.Core.Util;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using System.Web.Http;

namespace GateKeeper.Core.Communication.Controllers
{
    public class UserController : CommunicationBaseController
    {
        public UserController(IAppContext context) : base(context)
        { }

        /// <summary>
        /// Both properties read from the context on each access instead of being stored by the
        /// constructor, so they follow whatever manager and router the context holds when a request
        /// runs.
        /// </summary>
        UserManager UserManager => _context.UserManager;
        CommunicationRouter router => _context.Router;

        /// <summary>
        /// Until this runs, none of these names is registered on the router.
        /// </summary>
        public void RegisterRoutes()
        {
            // "GetUser" and "GetCurrentUser" map to the same handler, so removing either name
            // stops requests sent under it from reaching GetCurrentUser.
            router.Register("GetUser", GetCurrentUser);
            router.Register("GetCurrentUser", GetCurrentUser);
            router.Register("UpdateUser", UpdateUser);
            router.Register("GetUserToken", GetUserToken);
            // These three connect handlers, like VerifyPin and FindUserByEmail, do not go through
            // IsUserConnected.
            router.Register("ConnectUser", ConnectUser);
            router.Register("ConnectUserWithOTP", ConnectUserWithOTP);
            router.Register("ConnectUserWithSmartCard", ConnectUserWithSmartCard);
            router.Register("VerifyUserToken", VerifyUserToken);
            router.Register("VerifyPin", VerifyPin);
            router.Register("GetRecoveryCode", GetRecoveryCode);
            router.Register("GetHubIdpSessionId", GetHubIdpSessionId); // IDP session details
            router.Register("SendHubIdpSessionCode", SendHubIdpSessionCode); // IDP session request
            router.Register("FindUserByEmail", FindUserByEmail);

            router.Register("GetSamlAssertion", GetSamlAssertion);
        }

        public Task<PipeResponse> GetCurrentUser(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(
                async () => await IsUserConnected(request, async () =>
                {
                    // Both arguments are null, so nothing from the request reaches the manager
                    // here; the request only supplies its RequestId.
                    var result = await UserManager.ReqHandler_GetCurrentUser(null, null);
                    return result.FromResult(request.RequestId);
                }), request.RequestId);
        }

        public Task<PipeResponse> ConnectUser(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync( async () => {
                // The parsed query is read by member name, and the null-conditional access makes
                // pin null when the query parses to null; that null is passed on without a check
                // here.
                var query = PipeUtilities.ParseQuery(request.Query);
                string pin = query?.pin;
                var result = await UserManager.ReqHandler_ConnectUser(pin);
                return result.FromResult(request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> UpdateUser(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(
                async () => await IsUserConnected(request, async () =>
                {
                    // The payload is deserialized into UpdateUserDto and handed straight to the
                    // manager, with no checks in this method.
                    var updateUserDto = PipeUtilities.ParsePayload<Common.LocalServerDto.UpdateUserDto>(request.Payload);
                    var result = await UserManager.ReqHandler_UpdateUser(updateUserDto);
                    return result.FromResult(request.RequestId);
                }), request.RequestId);
        }

        public Task<PipeResponse> GetRecoveryCode(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(
                async () => await IsUserConnected(request, async () =>
                {
                    var query = PipeUtilities.ParseQuery(request.Query);
                    string pin = query?.pin;
                    var result = await UserManager.ReqHandler_GetRecoveryCode(pin);
                    return result.FromResult(request.RequestId);
                }), request.RequestId);
        }

        public Task<PipeResponse> FindUserByEmail(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () => {
                var query = PipeUtilities.ParseQuery(request.Query);
                // The email comes from the query key "email" and is null when the query parses to
                // null.
                string email = query?.email;
                var result = await UserManager.ReqHandler_FindUserByEmail(email);
                return result.FromResult(request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> ConnectUserWithOTP(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () => {
                var query = PipeUtilities.ParseQuery(request.Query);
                // The query keys differ from the variable names: key "id" gives the flow id and
                // key "code" gives the one-time code. For example, a query with id abc and code
                // 123456 calls ReqHandler_ConnectUserWithOTP("abc", "123456").
                string flowId = query?.id;
                string pin = query?.code;
                var result = await UserManager.ReqHandler_ConnectUserWithOTP(flowId, pin);
                return result.FromResult(request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> ConnectUserWithSmartCard(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () => {
                var query = PipeUtilities.ParseQuery(request.Query);
                string pin = query?.pin;
                // The manager method is ReqHandler_ConnectUserSmartCard, whose name differs from
                // the route name ConnectUserWithSmartCard.
                var result = await UserManager.ReqHandler_ConnectUserSmartCard(pin);
                return result.FromResult(request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> GetHubIdpSessionId(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(
                async () => await IsUserConnected(request, async () =>
                {
                    var result = await UserManager.ReqHandler_GetHubIdpSessionId();
                    return result.FromResult(request.RequestId);
                }), request.RequestId);
        }

        public Task<PipeResponse> SendHubIdpSessionCode(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(
                async () => await IsUserConnected(request, async () =>
                {
                    var query = PipeUtilities.ParseQuery(request.Query);
                    string flowId = query?.flowId;
                    // A null query and a null approved value both fall back to false, so the code
                    // is passed on as not approved unless the query sets it.
                    bool approved = query?.approved ?? false;
                    var result = await UserManager.ReqHandler_SendIdpSessionCode(flowId, approved);
                    return result.FromResult(request.RequestId);
                }), request.RequestId);
        }

        public Task<PipeResponse> GetUserToken(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(
                async () => await IsUserConnected(request, async () =>
                {
                    var query = PipeUtilities.ParseQuery(request.Query);
                    // Even behind IsUserConnected, the PIN is still taken from the query and
                    // passed on.
                    string pin = query?.pin;
                    var result = await UserManager.ReqHandler_GetUserToken(pin);
                    return result.FromResult(request.RequestId);
                }), request.RequestId);
        }

        public Task<PipeResponse> VerifyUserToken(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(
                async () => await IsUserConnected(request, async () =>
                {
                    // Unlike the other handlers, the value comes from the request's Token field,
                    // not the parsed query.
                    string token = request.Token;
                    var result = await UserManager.ReqHandler_VerifyUserToken(token);
                    return result.FromResult(request.RequestId);
                }), request.RequestId);
        }

        public Task<PipeResponse> VerifyPin(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () => {
                var query = PipeUtilities.ParseQuery(request.Query);
                string pin = query?.pin;
                var result = await UserManager.ReqHandler_VerifyPin(pin);
                return result.FromResult(request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> GetSamlAssertion(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(
                async () => await IsUserConnected(request, async () =>
                {
                    var query = PipeUtilities.ParseQuery(request.Query);
                    // The audience comes from the query key "audience" and is null when the query
                    // parses to null.
                    string audience = query?.audience;
                    var result = await UserManager.ReqHandler_GetSamlAssertion(audience);
                    return result.FromResult(request.RequestId);
                }), request.RequestId);
        }
    }
}
