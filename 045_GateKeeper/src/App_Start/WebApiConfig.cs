using System.Web.Http;
using System.Web.Http.Cors;

namespace GateKeeper
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // The controllers' [EnableCors] lets the lounges' scanners call from another origin.
            config.EnableCors();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
