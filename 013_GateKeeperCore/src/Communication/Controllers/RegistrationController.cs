/*
 * Maps device-discovery and registration requests from the shared router onto the user-devices and
 * settings managers. RegisterRoutes adds all five handlers to the router held in the app context,
 * and a request name reaches its handler only once that has run. Each handler takes its input from
 * the request query or payload, awaits one manager call, and wraps the result with the request id.
 * All of this work runs inside PipeUtilities.TryWrapAsync, which is also given that id.
 */
using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using GateKeeper.Core.Util;
using System;
using System.Threading.Tasks;

namespace GateKeeper.Core.Communication.Controllers
{
    public class RegistrationController : CommunicationBaseController
    {
        public RegistrationController(IAppContext context) : base(context) { }

        private UserDevicesManager UserDevicesManager => _context.UserDevicesManager;
        private SettingsManager SettingsManager => _context.SettingsManager;
        private CommunicationRouter router => _context.Router;

        public void RegisterRoutes()
        {
            router.Register("NearbyDevices", NearbyDevices);               // handle NearbyDevices
            router.Register("NearbyNFCDevice", NearbyNFCDevice);               // handle NearbyNFCDevice
            router.Register("PingDevice", PingDevice);
            router.Register("Register", Register);                       // handle Register
            router.Register("RegisterToken", RegisterToken);             // handle RegisterToken
        }

        public Task<PipeResponse> NearbyDevices(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                dynamic d = PipeUtilities.ParseQuery(request.Query);
                // A null parse result or a null maxDevices falls back to 5. For example, a query
                // with maxDevices 3 passes 3.
                int max = d?.maxDevices ?? 5;
                return PipeUtilities.FromResult(await UserDevicesManager.ReqHandler_NearbyDevices(max), request.RequestId);
            }, request.RequestId);
        }
        public Task<PipeResponse> NearbyNFCDevice(PipeRequest request)
        {
            // Takes no input: the query and payload are not read, and only the request id is used.
            return PipeUtilities.TryWrapAsync(async () => PipeUtilities.FromResult(await UserDevicesManager.ReqHandler_NearbyNFCDevice(), request.RequestId), request.RequestId);
        }
        public Task<PipeResponse> PingDevice(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                dynamic d = PipeUtilities.ParseQuery(request.Query);
                // When the query parses to null, id is null and is still handed to the manager.
                string id = d?.deviceID;
                return PipeUtilities.FromResult(await UserDevicesManager.ReqHandler_PingDevice(id), request.RequestId);
            }, request.RequestId);
        }
        public Task<PipeResponse> Register(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                RegisterDto d = PipeUtilities.ParsePayload<RegisterDto>(request.Payload);
                // Registration goes through SettingsManager, unlike the device routes here, which
                // use UserDevicesManager.
                return PipeUtilities.FromResult(await SettingsManager.ReqHandler_Register( d), request.RequestId);
            }, request.RequestId);
        }
        public Task<PipeResponse> RegisterToken(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                RegisterTokenDto d = PipeUtilities.ParsePayload<RegisterTokenDto>(request.Payload);
                // Token registration uses the user-devices manager's ReqHandler_RegisterTokenViaCP
                // method rather than the settings manager.
                return PipeUtilities.FromResult(await UserDevicesManager.ReqHandler_RegisterTokenViaCP(d), request.RequestId);
            }, request.RequestId);
        }
    }
}
