/*
 * Builds the OWIN Web API pipeline: Configuration installs an HttpConfiguration that accepts
 * cross-origin calls and maps every request under api/v3/{controller}/{action}.
 */
using Microsoft.Owin.Hosting;
using Owin;
using Serilog;
using System.Web.Http;
using System.Net.Sockets;
using Newtonsoft.Json;
using GateKeeper.Service.Remote.API.DTO;
using Serilog.Events;

namespace GateKeeper.Service.Remote.API
{
    class APIServerStartup
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            appBuilder.UseWebApi(ConfigureWebApi());
        }

        private static HttpConfiguration ConfigureWebApi()
        {
            var config = new HttpConfiguration();
            config.EnableCors(new System.Web.Http.Cors.EnableCorsAttribute("*", "*", "*"));
            // The route has no {id} slot, so action parameters not read from the body come from
            // the query string.
            config.Routes.MapHttpRoute(
                name: "Api",
                routeTemplate: "api/v3/{controller}/{action}"
            );

            return config;
        }
    }
}
