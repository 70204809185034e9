/*
 * Exposes external-API endpoints that pass requests on to two managers: the user manager handles
 * credential lookup by PIN, connecting a credential and nearby users, and the external API manager
 * handles the decision, lock, unlock and session lock/unlock event queries. Each action awaits one
 * manager call and converts the result the same way. Success becomes 200 with the result data, or
 * an empty 200 for the connect call. Failure becomes the result's own status code with a body
 * carrying an error property. The managers come from the injected application context, which the
 * Startup resolver passes to the constructor when it builds the controller.
 */
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using System;
using System.Threading.Tasks;
using System.Web.Http;

namespace GateKeeper.Core.WebServer.Controllers
{
    /// <summary>
    /// ApiController - Handles external api's requests to the Gatekeeper client.
    /// </summary>

    public class APIController : ApiController
    {
        private readonly IAppContext _context;

        public APIController(IAppContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Both manager properties are read through the context on every call rather than cached in
        /// fields.
        /// </summary>
        ExternalApiManager ExternalApiManager => _context.ExternalApiManager;

        UserManager UserManager => _context.UserManager;

        [HttpPut]
        public async Task<IHttpActionResult> FindCredentials([FromBody] LoginDto dto)
        {
            // Only the PIN from the request body is passed to the manager; no other member of the
            // body is read here.
            var result = await UserManager.ReqHandler_FindCredentials(dto.PIN);
            if (result.Succeeded)
            {
                return Ok(result.Data);
            }
            // Using the result's status code keeps the manager's choice of HTTP status. For
            // example, a failed result carrying 404 becomes a 404 response whose body has an error
            // property holding the manager's message.
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        [HttpPut]
        public async Task<IHttpActionResult> ConnectCredential([FromBody] ConnectCredentialDto dto)
        {
            var result = await UserManager.ReqHandler_ConnectCredential(dto);
            if (result.Succeeded)
            {
                // The connect operation returns no data, so success is an empty 200.
                return Ok();
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetDecisionChangedEvents()
        {
            // The six event endpoints differ only in which manager method they call. None of them
            // takes parameters, so nothing from the request shapes the query.
            var result = await ExternalApiManager.ReqHandler_GetDecisionChangedEvents();
            if (result.Succeeded)
            {
                return Ok(result.Data);
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetDecisionArrivedEvents()
        {
            var result = await ExternalApiManager.ReqHandler_GetDecisionArrivedEvents();
            if (result.Succeeded)
            {
                return Ok(result.Data);
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetLockEvents()
        {
            var result = await ExternalApiManager.ReqHandler_GetLockEvents();
            if (result.Succeeded)
            {
                return Ok(result.Data);
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetUnlockEvents()
        {
            var result = await ExternalApiManager.ReqHandler_GetUnlockEvents();
            if (result.Succeeded)
            {
                return Ok(result.Data);
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetSessionLockEvents()
        {
            var result = await ExternalApiManager.ReqHandler_GetSessionLockEvents();
            if (result.Succeeded)
            {
                return Ok(result.Data);
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetSessionUnlockEvents()
        {
            var result = await ExternalApiManager.ReqHandler_GetSessionUnlockEvents();
            if (result.Succeeded)
            {
                return Ok(result.Data);
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetNearbyUsers()
        {
            // Nearby users come from the user manager, not the external API manager, but the
            // result is mapped the same way as the event queries.
            var result = await UserManager.ReqHandler_GetNearbyUsers();
            if (result.Succeeded)
            {
                return Ok(result.Data);
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        private class ProcessInfo
        {
            public string Name;
            public string Title;
            public int PID;
            public int SessionID;
        }
    }
}
