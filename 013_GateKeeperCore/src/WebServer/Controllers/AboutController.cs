/*
 * Serves version and status information over Web API. The client version is read from the entry
 * assembly, the remote version request always answers 404, and client status is fetched
 * asynchronously from the settings manager, with any failed result turned into a 400.
 */
using GateKeeper.Common;
using System.Reflection;
using System.Web.Http;

namespace GateKeeper.Core.WebServer.Controllers
{
    public class AboutController : ApiController
    {
        private readonly IAppContext _context;
        /// <summary>
        /// Read through the shared context on each access, so whatever instance the context holds
        /// at request time is used.
        /// </summary>
        private SettingsManager SettingsManager => _context.SettingsManager;

        public AboutController(IAppContext context)
        {
            _context = context;
        }

        /// <summary>
        /// GetClientVersion
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetClientVersion()
        {
            // The entry assembly is the startup executable, so this reports the hosting
            // application's four-part version string.
            return Ok(Assembly.GetEntryAssembly().GetName().Version.ToString());
        }

        /// <summary>
        /// GetRemoteVersion
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetRemoteVersion()
        {
            return NotFound();
        }

        /// <summary>
        /// GetClientStatus
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetClientStatus()
        {
            var result = await SettingsManager.ReqHandler_GetClientStatus();
            if (result.Succeeded)
            {
                return Ok(result.Data);
            }
            // The result's status code and error message are dropped here, so callers get a bare
            // 400.
            return BadRequest();
        }
    }
}
