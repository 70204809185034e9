/*
 * Routes credential operations to the user credentials manager: decrypting one credential by id,
 * listing all credentials, and creating, updating, bulk-creating and bulk-deleting. The optional
 * query values computerName and token are passed through untouched and arrive as null when
 * omitted. Results map to 200, with data for the two reads and an empty body for the writes, or
 * else to the result's status code with an error body.
 */
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;

namespace GateKeeper.Core.WebServer.Controllers
{
    public class CredentialsController : ApiController
    {
        private readonly IAppContext _context;

        public CredentialsController(IAppContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Resolved through the context on every request.
        /// </summary>
        UserCredentialsManager UserCredentialsManager => _context.UserCredentialsManager;

        [HttpGet]
        public async Task<IHttpActionResult> DecryptCredential(string id, string token = null)
        {
            // No checks happen in the controller, so an empty or malformed id reaches the manager
            // exactly as received.
            var result = await UserCredentialsManager.ReqHandler_DecryptCredential(id, token);
            if (result.Succeeded)
            {
                return Ok(result.Data);
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetAllCredentials(string token = null)
        {
            var result = await UserCredentialsManager.ReqHandler_GetCredentials(token);
            if (result.Succeeded)
            {
                return Ok(result.Data);
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        [HttpPut]
        public async Task<IHttpActionResult> UpdateCredential(
            [FromBody] UpdateCredentialDto dto,
            string computerName = null,
            string token = null)
        {
            var result = await UserCredentialsManager.ReqHandler_UpdateCredential(dto, computerName, token);
            if (result.Succeeded)
            {
                return Ok();
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        /// <summary>
        /// Create takes the same body type as update. The HTTP verb, POST instead of PUT, and the
        /// manager method called are what set the two apart.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> CreateCredential(
            [FromBody] UpdateCredentialDto dto,
            string computerName = null,
            string token = null)
        {
            var result = await UserCredentialsManager.ReqHandler_CreateCredential(dto, computerName, token);
            if (result.Succeeded)
            {
                return Ok();
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        [HttpPost]
        public async Task<IHttpActionResult> CreateCredentialsInBulk(
            [FromBody] List<UpdateCredentialDto> credentialsListDtos,
            string computerName = null,
            string token = null)
        {
            // The whole list goes to the manager in one call, so success or failure is reported
            // once for the batch rather than per item.
            var result = await UserCredentialsManager.ReqHandler_CreateCredentialsInBulk(credentialsListDtos, computerName, token);
            if (result.Succeeded)
            {
                return Ok();
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

        /// <summary>
        /// Bulk delete is bound to PUT, so the id list arrives in the request body.
        /// </summary>
        [HttpPut]
        public async Task<IHttpActionResult> DeleteCredentialsInBulk(
            [FromBody] GuidListDto credentialIdList,
            string computerName = null,
            string token = null
            )
        {
            // Null-conditional access turns a missing body into a null id list instead of an
            // exception, and the manager then receives null.
            var idList = credentialIdList?.Ids;
            var result = await UserCredentialsManager.ReqHandler_DeleteCredentialsInBulk(idList, computerName, token);
            if (result.Succeeded)
            {
                return Ok();
            }
            return Content(result.StatusCode, new { error = result.ErrorMessage });
        }

    }
}
