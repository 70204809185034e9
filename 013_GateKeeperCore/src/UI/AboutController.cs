/*
 * Web API endpoints that report the running program's version and its update state;
 * CheckForUpdates answers 200 when the native update check returns true and 404 otherwise, and the
 * update state is read from the shared Manager singleton.
 */
using System;
using System.Reflection;
using System.Web.Http;
using Serilog;
using GateKeeper.Common;
using GateKeeper.Common.UI;

namespace GateKeeper.Core.UI
{
    public class AboutController : ApiController
    {
        [HttpGet]
        public IHttpActionResult GetClientVersion(string token = null)
        {
            return Ok(Assembly.GetEntryAssembly().GetName().Version.ToString());
        }

        [HttpGet]
        public IHttpActionResult CheckForUpdates()
        {
            if (Manager.Instance.Native.CheckForUpdates())
                return Ok();

            return NotFound();
        }

        [HttpGet]
        public IHttpActionResult IsUpdateAvailable()
        {
            if (Manager.Instance.UpdateAvailable != null)
                return Ok(new ValueTuple<string>(Manager.Instance.UpdateAvailable));

            return NotFound();
        }

        [HttpGet]
        public IHttpActionResult GetRemoteVersion()
        {
            return NotFound();
        }
    }
}
