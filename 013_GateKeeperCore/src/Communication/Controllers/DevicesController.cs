/*
 * Handles device list, delete, update and create requests that arrive as pipe requests, by
 * forwarding their parameters to the context's user devices manager. RegisterRoutes binds each
 * handler to a route name on the router. Every handler runs its work inside
 * PipeUtilities.TryWrapAsync, passes it through IsUserConnected, and turns the manager's result
 * into a response with FromResult, tagged with the request's id.
 */
using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using GateKeeper.Core.Util;
using System.Threading.Tasks;

namespace GateKeeper.Core.Communication.Controllers
{
    public class DevicesController : CommunicationBaseController
    {
        public DevicesController(IAppContext context) : base(context)
        {
        }

        /// <summary>
        /// Read from the context on every access rather than stored, so a replaced manager or
        /// router on the context is picked up.
        /// </summary>
        UserDevicesManager UserDevicesManager { get => _context.UserDevicesManager; }
        CommunicationRouter router { get => _context.Router; }
        public void RegisterRoutes()
        {
            router.Register("GetAllDevices", GetAllDevices);
            // "GetDevices" is an alias: both names reach the same handler.
            router.Register("GetDevices", GetAllDevices);
            router.Register("DeleteDevice", DeleteDevice);
            router.Register("UpdateDevice", UpdateDevice);
            router.Register("CreateDevice", CreateDevice);
        }

        public Task<PipeResponse> GetAllDevices(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var result = await IsUserConnected(request, async () => {
                    return PipeUtilities.FromResult(await UserDevicesManager.ReqHandler_GetAllDevices(), request.RequestId);
                });
                return result;
            }, request.RequestId);
        }

        public Task<PipeResponse> DeleteDevice(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () => {
                var result = await IsUserConnected(request, async () => {
                    // The null-conditional access below leaves id null when ParseQuery returns
                    // null, and that null is passed on to the manager unchanged.
                    var queryParams = PipeUtilities.ParseQuery(request.Query);
                    string id = queryParams?.id;
                    return PipeUtilities.FromResult(await UserDevicesManager.ReqHandler_DeleteDevice(id), request.RequestId);
                });
                return result;
            }, request.RequestId);
        }

        public Task<PipeResponse> UpdateDevice(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () => {
                var result = await IsUserConnected(request, async () =>{
                    var queryParams = PipeUtilities.ParseQuery(request.Query);
                    string id = queryParams?.id;
                    // Taken from the same query as id, and null in the same case.
                    string pin = queryParams?.pin;
                    return PipeUtilities.FromResult(await UserDevicesManager.ReqHandler_UpdateDevice(id, pin), request.RequestId);
                });
                return result;
            }, request.RequestId);
        }

        public Task<PipeResponse> CreateDevice(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var result = await IsUserConnected(request, async () => {
                    // Parsing happens inside the delegate, so it runs within the TryWrapAsync call
                    // and after IsUserConnected receives the delegate.
                    var data = PipeUtilities.ParsePayload<CreateDeviceDto>(request.Payload);
                    return PipeUtilities.FromResult(await UserDevicesManager.ReqHandler_CreateDevice(data), request.RequestId);
                });
                return result;
            }, request.RequestId);
        }

    }
}
