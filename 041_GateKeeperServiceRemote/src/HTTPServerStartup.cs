/*
 * Builds the Web API configuration that WebApp.Start applies through Configuration. CORS is open
 * to any origin, header and method, attribute routes are mapped, and api/v3/{controller}/{action}
 * serves as the fallback route. That route has no defaults, so both segments must appear in the
 * URL.
 */
using System.Web.Http;
using System.Web.Http.Cors;
using Owin;

namespace GateKeeper.Service.Remote
{
    internal class HTTPServerStartup
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            appBuilder.UseWebApi(ConfigureWebApi());
        }

        private static HttpConfiguration ConfigureWebApi()
        {
            var config = new HttpConfiguration();

            // Allow CORS access
            config.EnableCors(new EnableCorsAttribute("*", "*", "*"));

            // Enable Web API attribute routing (http://www.asp.net/web-api/overview/web-api-routing-and-actions/attribute-routing-in-web-api-2)
            config.MapHttpAttributeRoutes();

            // Enable Web API routing (http://www.asp.net/web-api/overview/web-api-routing-and-actions/attribute-routing-in-web-api-2)
            config.Routes.MapHttpRoute("Api", "api/v3/{controller}/{action}");
            // Runs the configuration's initialization now; this is the point at which the
            // attribute routes are actually added.
            config.EnsureInitialized();
            return config;
        }

    }
}
