/*
 * Serves app-filter reads and additions and window queries on both api/v3/API/... and
 * api/v3/Applications/... attribute routes. Each route comes in a bare form and a Get- or
 * Add-prefixed form, so one action answers up to four paths. Every action parses the token query
 * value as a Guid. It hands that Guid, plus any DTO, to ClientAPI.ExecuteAPI under the target name
 * APIController, whichever path was used. A bad token or any throw becomes a 500.
 */
using System;
using System.Web;
using System.Web.Http;
using GateKeeper.API;
using GateKeeper.DataService.Windows;
using GateKeeper.Common;
using GateKeeper.Native.Windows;
using Newtonsoft.Json;

namespace GateKeeper.Service.Remote
{
    public class ApplicationsController : ApiController
    {
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("api/v3/API/AppFilter")]
        [System.Web.Http.Route("api/v3/API/GetAppFilter")]
        [System.Web.Http.Route("api/v3/Applications/AppFilter")]
        [System.Web.Http.Route("api/v3/Applications/GetAppFilter")]
        public IHttpActionResult AppFilter(string token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("APIController", "GetAppFilter", Guid.Parse(token)));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        /// <summary>
        /// Shares the .../AppFilter paths with the GET overload above. The PUT verb alone selects
        /// this one, and the filter is read from the JSON body.
        /// </summary>
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/v3/API/AppFilter")]
        [System.Web.Http.Route("api/v3/API/AddAppFilter")]
        [System.Web.Http.Route("api/v3/Applications/AppFilter")]
        [System.Web.Http.Route("api/v3/Applications/AddAppFilter")]
        public IHttpActionResult AppFilter([FromBody]AppFilterDto dto, string token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("APIController", "AddAppFilter", Guid.Parse(token), dto));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("api/v3/API/ShouldShowWindow")]
        [System.Web.Http.Route("api/v3/Applications/ShouldShowWindow")]
        public IHttpActionResult ShouldShowWindow([FromUri]ShouldShowWindowDto dto, string token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("APIController", "ShouldShowWindow", Guid.Parse(token), dto));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }
    }
}
