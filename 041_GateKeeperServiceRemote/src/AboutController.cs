/*
 * Answers version and status queries on the api/v3/About/{action} convention route. Status goes
 * through ClientAPI.ExecuteAPI with the token parsed as a Guid. A missing or malformed token makes
 * Guid.Parse throw, and the catch turns that into a 500.
 */
using System;
using System.Reflection;
using System.Web.Http;
using GateKeeper.Native.Windows;

namespace GateKeeper.Service.Remote
{
    public class AboutController : ApiController
    {
        [System.Web.Http.HttpGet]
        public IHttpActionResult GetClientVersion()
        {
            return Ok();
        }

        [System.Web.Http.HttpGet]
        public IHttpActionResult GetRemoteVersion()
        {
            // Reports the version of the process's entry assembly, not of the assembly this
            // controller lives in.
            return Ok(Assembly.GetEntryAssembly().GetName().Version.ToString());
        }

        [System.Web.Http.HttpGet]
        public IHttpActionResult GetClientStatus(string token = null)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("AboutController", "GetClientStatus", Guid.Parse(token)));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }
    }
}
