/*
 * Handles per-user requests: reading the current user, reading settings, marking a credential as
 * used, and recording that an add-on app was launched. Each request is handed to the user,
 * settings or credentials manager taken from the shared context. Results map to 200 or to the
 * manager's status code with an error body.
 */
using GateKeeper.Common;
using System.Threading.Tasks;
using System.Web.Http;

namespace GateKeeper.Core.WebServer.Controllers
{
    public class UserSettingsController : ApiController
    {
        private readonly IAppContext _context;

        UserManager UserManager => _context.UserManager;
        SettingsManager SettingsManager => _context.SettingsManager;
        UserCredentialsManager UserCredentialsManager => _context.UserCredentialsManager;

        public UserSettingsController(IAppContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetCurrentUser(string source = null, string token = null)
        {
            // source and token are optional query values passed on unchanged; both are null when
            // absent.
            var result = await UserManager.ReqHandler_GetCurrentUser(source, token);
            if (result.Succeeded)
            {
                return Ok(result.Data);
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetUserSettings(string token = null)
        {
            var result = await SettingsManager.ReqHandler_GetSettings();
            if (result.Succeeded)
            {
                return Ok(result.Data);
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        [HttpPut]
        public async Task<IHttpActionResult> UseCredential(
            string id,
            string userID = null,
            string computerName = null,
            string token = null)
        {
            // All four values go to the credentials manager. Only id is required, and the other
            // three default to null.
            var result = await UserCredentialsManager.ReqHandler_UseCredential(id, userID, computerName, token);
            if (result.Succeeded)
            {
                return Ok();
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        [HttpPut]
        public async Task<IHttpActionResult> LaunchedAddOnApp(
            string appName,
            string userID = null,
            string computerName = null,
            string token = null)
        {
            // Passes appName, userID and computerName to the settings manager; success returns an
            // empty 200.
            var result = await SettingsManager.ReqHandler_LaunchedAddOnApp(appName, userID, computerName);
            if (result.Succeeded)
            {
                return Ok();
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }
    }
}
