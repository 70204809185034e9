/*
 * Exposes user, one-time-password, credential and event queries as named routes on the shared
 * communication router, so that each handler turns a PipeRequest into a PipeResponse.
 * RegisterRoutes binds route names to handler methods. Each handler reads the request's query or
 * payload, calls UserManager or ExternalApiManager, and wraps the result with the request's id
 * through PipeUtilities.FromResult. Every handler runs inside PipeUtilities.TryWrapAsync, which
 * also receives the request id. The OTP-setup, switchable-users and switch-user handlers first
 * pass their work through IsUserConnected from the base controller.
 */
using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using GateKeeper.Core.Util;
using System;
using System.Threading.Tasks;
using GateKeeper.Common.LocalServerDto;

namespace GateKeeper.Core.Communication.Controllers
{
    public class APIController : CommunicationBaseController
    {
        public APIController(IAppContext context)
            : base(context) { }

        /// <summary>
        /// These properties read _context on every access instead of caching, so each call uses
        /// whatever manager or router the context holds at that moment.
        /// </summary>
        private UserManager UserManager => _context.UserManager;
        private ExternalApiManager ExternalApiManager => _context.ExternalApiManager;
        private CommunicationRouter router => _context.Router;

        public void RegisterRoutes()
        {
            // Some handlers are registered under two names, here GetSwitchableUsers and
            // SwitchableUsers, so either name reaches the same method.
            router.Register("GetSwitchableUsers", GetSwitchableUsers);
            router.Register("SwitchableUsers", GetSwitchableUsers);

            router.Register("NearbyUsers", GetNearbyUsers);
            router.Register("GetNearbyUsers", GetNearbyUsers);

            router.Register("SwitchUser", SwitchUser);

            router.Register("DecisionChangedEvents", DecisionChangedEvents);
            router.Register("DecisionArrivedEvents", DecisionArrivedEvents);
            router.Register("GetLockEvents", GetLockEvents);
            router.Register("GetUnlockEvents", GetUnlockEvents);
            router.Register("GetSessionLockEvents", GetSessionLockEvents);
            router.Register("GetSessionUnlockEvents", GetSessionUnlockEvents);
            router.Register("GetLocalEvents", GetLocalEvents);

            router.Register("OTPSetup", OTPSetup);

            router.Register("OTPSetupVerification", OTPSetupVerification);
            // OTPVerify is an alias for OTPSetupVerification and shares its handler and its
            // IsUserConnected wrapping.
            router.Register("OTPVerify", OTPSetupVerification);

            router.Register("ConnectCredential", ConnectCredential);

            router.Register("FindCredentials", FindCredentials);
        }

        public Task<PipeResponse> OTPSetup(PipeRequest request)
        {
            // The outer lambda awaits IsUserConnected, which is given the request and the inner
            // work, and TryWrapAsync receives the request id alongside it.
            return PipeUtilities.TryWrapAsync(async () => await IsUserConnected(request, async () =>
            {
                dynamic query = PipeUtilities.ParseQuery(request.Query);

                // If ParseQuery yields null or the query has no email member, the null-conditional
                // access gives null, and that null is passed to ReqHandler_OTPSetup unchanged.
                var email = (string)query?.email;

                var result = PipeUtilities.FromResult(await UserManager.ReqHandler_OTPSetup(email), request.RequestId);

                return result;
            }), request.RequestId);
        }

        public Task<PipeResponse> OTPSetupVerification(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () => await IsUserConnected(request, async () =>
            {
                // The OTP code and related data arrive in the request payload, which is
                // deserialized into OTPSetupDto rather than read from the query string.
                OTPSetupDto body = PipeUtilities.ParsePayload<OTPSetupDto>(request.Payload);

                return PipeUtilities.FromResult(await UserManager.ReqHandler_OTPSetupVerification(body), request.RequestId);
            }), request.RequestId);
        }

        public Task<PipeResponse> ConnectCredential(PipeRequest request)
        {
            // Unlike the OTP handlers, ConnectCredential is not passed through IsUserConnected and
            // calls UserManager directly inside TryWrapAsync.
            return PipeUtilities.TryWrapAsync(async () =>
            {
                ConnectCredentialDto body = PipeUtilities.ParsePayload<ConnectCredentialDto>(request.Payload);

                return PipeUtilities.FromResult(await UserManager.ReqHandler_ConnectCredential(body), request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> FindCredentials(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                dynamic query = PipeUtilities.ParseQuery(request.Query);
                // The value handed to ReqHandler_FindCredentials is taken from the query's pin
                // member; a null query or a missing member gives null.
                string email = query?.pin;

                return PipeUtilities.FromResult(await UserManager.ReqHandler_FindCredentials(email), request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// The event handlers from here down to GetSessionUnlockEvents take no input from the
        /// request and use it only for its RequestId, so any query or payload is ignored.
        /// </summary>
        public Task<PipeResponse> DecisionChangedEvents(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                return PipeUtilities.FromResult(await ExternalApiManager.ReqHandler_GetDecisionChangedEvents(), request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> DecisionArrivedEvents(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                return PipeUtilities.FromResult(await ExternalApiManager.ReqHandler_GetDecisionArrivedEvents(), request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> GetLockEvents(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                return PipeUtilities.FromResult(await ExternalApiManager.ReqHandler_GetLockEvents(), request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> GetUnlockEvents(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                return PipeUtilities.FromResult(await ExternalApiManager.ReqHandler_GetUnlockEvents(), request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> GetSessionLockEvents(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                return PipeUtilities.FromResult(await ExternalApiManager.ReqHandler_GetSessionLockEvents(), request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> GetSessionUnlockEvents(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                return PipeUtilities.FromResult(await ExternalApiManager.ReqHandler_GetSessionUnlockEvents(), request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> GetLocalEvents(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                dynamic query = PipeUtilities.ParseQuery(request.Query);
                // Both bounds are nullable, so a missing tStart or tEnd, or a null query, reaches
                // ReqHandler_GetLocalEvents as null instead of failing here.
                DateTime? tStart = query?.tStart;
                DateTime? tEnd = query?.tEnd;

                return PipeUtilities.FromResult(await ExternalApiManager.ReqHandler_GetLocalEvents(tStart, tEnd), request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// GetSwitchableUsers runs through IsUserConnected, while GetNearbyUsers below calls
        /// UserManager without it.
        /// </summary>
        public Task<PipeResponse> GetSwitchableUsers(PipeRequest request) =>
            PipeUtilities.TryWrapAsync(async () => await IsUserConnected(request, async () =>
            {
                var result = await UserManager.ReqHandler_GetSwitchableUsers();
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);

        public Task<PipeResponse> GetNearbyUsers(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var result = await UserManager.ReqHandler_GetNearbyUsers();
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> SwitchUser(PipeRequest request) =>
            PipeUtilities.TryWrapAsync(async () => await IsUserConnected(request, async () =>
            {
                dynamic query = PipeUtilities.ParseQuery(request.Query);
                // A null query or a missing userID falls back to Guid.Empty through the
                // null-coalescing operator, and that empty id is still passed to
                // ReqHandler_SwitchUser.
                Guid targetUserId = query?.userID ?? Guid.Empty;

                var result = await UserManager.ReqHandler_SwitchUser(targetUserId);

                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);
    }
}
