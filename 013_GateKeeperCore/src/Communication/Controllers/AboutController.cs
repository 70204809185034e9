/*
 * Answers version and status queries over the pipe by registering handlers on the router taken
 * from the shared app context. RegisterRoutes must run before the router can dispatch to any of
 * them. The local version is read from the entry assembly. Update checks and client status are
 * delegated to the settings manager, and those calls are wrapped so their outcome comes back as a
 * response. The remote version and status queries reply with a fixed NotFound failure.
 */
using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using GateKeeper.Core.Util;
using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace GateKeeper.Core.Communication.Controllers
{
    public class AboutController : CommunicationBaseController
    {
        /// <summary>
        /// Router and SettingsManager are read from the context on each access, not stored in this
        /// controller.
        /// </summary>
        private CommunicationRouter router => _context.Router;
        public AboutController(IAppContext context) : base(context)
        {

        }
        private SettingsManager SettingsManager => _context.SettingsManager;
        public void RegisterRoutes()
        {
            router.Register("GetClientVersion", GetClientVersion);
            // "GetVersion" is a second name bound to the same handler as "GetClientVersion", so
            // both return the same answer.
            router.Register("GetVersion", GetClientVersion);
            router.Register("CheckForUpdates", CheckForUpdates);
            router.Register("GetRemoteVersion", GetRemoteVersion);
            router.Register("GetClientStatus", GetClientStatus);
            router.Register("GetRemoteStatus", GetRemoteStatus);
        }
        public Task<PipeResponse> GetClientVersion(PipeRequest request)
        {
            // The version reported is that of the process's entry assembly, not of the assembly
            // this controller lives in.
            return Task.FromResult(PipeUtilities.FromResult(Result<Version>.Success(Assembly.GetEntryAssembly().GetName().Version), request.RequestId));
        }


        public Task<PipeResponse> CheckForUpdates(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(
              async () =>
              {
                  // The settings manager's result is converted using this request's id so the
                  // reply can be matched to the request.
                  return PipeUtilities.FromResult(await SettingsManager.ReqHandler_CheckForUpdates(), request.RequestId);
              }, request.RequestId,false);
        }
        public Task<PipeResponse> GetRemoteVersion(PipeRequest request)
        {
            return Task.FromResult(PipeUtilities.FromResult(Result.Fail("Not implemented", HttpStatusCode.NotFound), request.RequestId));
        }

        public Task<PipeResponse> GetClientStatus(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(
              async () =>
              {
                  return PipeUtilities.FromResult((await SettingsManager.ReqHandler_GetClientStatus()), request.RequestId);
              }, request.RequestId, false);

        }

        public Task<PipeResponse> GetRemoteStatus(PipeRequest request)
        {
            return Task.FromResult(PipeUtilities.FromResult(Result.Fail("Not implemented", HttpStatusCode.NotFound), request.RequestId));
        }

    }
}
