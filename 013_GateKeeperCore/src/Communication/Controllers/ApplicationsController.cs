/*
 * Exposes application-filter operations over a named-pipe channel by registering handlers with the
 * context's router. Each handler parses its request, calls the matching ApplicationsManager
 * handler and turns the result into a response tagged with the request's id. RegisterRoutes must
 * run before any of these routes can be dispatched. Every handler runs inside
 * PipeUtilities.TryWrapAsync with the same request id and a false flag.
 */
using System;
using System.Security.Principal;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using GateKeeper.Core.Util;

namespace GateKeeper.Core.Communication.Controllers
{
    public class ApplicationsController : CommunicationBaseController
    {
        public ApplicationsController(IAppContext context) : base(context) { }
        /// <summary>
        /// Both properties read from the shared context on each access instead of caching, so they
        /// always use what the context holds at call time.
        /// </summary>
        private ApplicationsManager ApplicationsManager => _context.ApplicationsManager;
        private CommunicationRouter router => _context.Router;

        public void RegisterRoutes()
        {
            // Each filter operation is registered under two names, such as "GetAppFilters" and
            // "GetApps", that lead to the same handler; ShouldShowWindow has only one name.
            router.Register("GetAppFilters", GetAppFilters);
            router.Register("GetApps", GetAppFilters);
            router.Register("AddAppFilter", AddAppFilter);
            router.Register("AddApp", AddAppFilter);
            router.Register("DeleteAppFilter", DeleteAppFilter);
            router.Register("DeleteApp", DeleteAppFilter);
            router.Register("ShouldShowWindow", ShouldShowWindow);
        }

        internal Task<PipeResponse> GetAppFilters(PipeRequest request) =>
            PipeUtilities.TryWrapAsync(async () =>
                PipeUtilities.FromResult(await ApplicationsManager.ReqHandler_GetAppFilters(null), request.RequestId),
                request.RequestId,
                false);

        internal Task<PipeResponse> AddAppFilter(PipeRequest request) =>
            PipeUtilities.TryWrapAsync(async () =>
            {
                var payload = PipeUtilities.ParsePayload<Applications>(request.Payload);
                return PipeUtilities.FromResult(await ApplicationsManager.ReqHandler_AddAppFilter(payload, null), request.RequestId);
            },
                request.RequestId,
                false);

        internal Task<PipeResponse> DeleteAppFilter(PipeRequest request) =>
            PipeUtilities.TryWrapAsync(async () =>
            {
                dynamic query = PipeUtilities.ParseQuery(request.Query);
                // A null query ends with a BadRequest failure, and the manager is never called.
                if (query == null)
                    return PipeUtilities.FromResult(Result.Fail("Query is null", System.Net.HttpStatusCode.BadRequest), request.RequestId);

                // The id value is cast to Guid? and handed to the manager with no further check
                // here.
                var filterId = (Guid?)query?.id;
                return PipeUtilities.FromResult(await ApplicationsManager.ReqHandler_DeleteAppFilter(filterId, null), request.RequestId);
            },
                request.RequestId,
                false);

        internal Task<PipeResponse> ShouldShowWindow(PipeRequest request) =>
            PipeUtilities.TryWrapAsync(async () =>
            {
                dynamic query = PipeUtilities.ParseQuery(request.Query);
                if (query == null)
                    return PipeUtilities.FromResult(Result.Fail("Invalid query for Show Window", System.Net.HttpStatusCode.BadRequest), request.RequestId);

                // Both process fields are read as strings and passed on together without
                // validation in this controller.
                var processName = (string)query?.processName;
                var processPath = (string)query?.processPath;
                return PipeUtilities.FromResult(await ApplicationsManager.ReqHandler_ShouldShowWindow(processName, processPath, null), request.RequestId);
            },
                request.RequestId,
                false);
    }
}
