/*
 * Web API endpoints for version and status. GetRemoteVersion returns the entry assembly's version,
 * GetClientVersion answers 200 with no body, and GetClientStatus forwards its token to
 * ClientAPI.ExecuteAPI and wraps the reply.
 */
using Serilog;
using System;
using System.Net.Http.Headers;
using System.Reflection;
using System.Web.Http;

namespace GateKeeper.Service.Remote.API
{
    public class AboutController : ApiController
    {
        [HttpGet]
        public IHttpActionResult GetClientVersion(string token = null)
        {
            return Ok();
        }

        [HttpGet]
        public IHttpActionResult GetRemoteVersion()
        {
            var version = Assembly.GetEntryAssembly().GetName().Version.ToString();

            return Ok(version);
        }

        [HttpGet]
        public IHttpActionResult GetClientStatus(string token = null)
        {
            try
            {
                // Guid.Parse throws on a null or malformed token. That error, like any failure
                // inside ExecuteAPI, turns into a 500 response.
                return new WrappedActionResult(ClientAPI.ExecuteAPI(nameof(AboutController), nameof(GetClientStatus), Guid.Parse(token), null));
            }
            catch (Exception)
            {

                return InternalServerError();
            }
        }
    }
}
