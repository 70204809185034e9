using Owin;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Dependencies;

namespace GateKeeper.Core.UI
{
    /// <summary>
    /// Handles setting up the UI server environment
    /// </summary>
    public class UIServerStartup
    {
        /// <summary>
        /// Contains the IoC container to use to resolve dependencies
        /// </summary>
        public static IDependencyResolver Container;

        public void Configuration(IAppBuilder appBuilder)
        {
            appBuilder.UseWebApi(ConfigureWebApi());
        }

        /// <summary>
        /// Configures the WebAPI middleware
        /// </summary>
        /// <returns>The WebAPI middleware</returns>
        private static HttpConfiguration ConfigureWebApi()
        {
            HttpConfiguration config = new HttpConfiguration();
            // Any origin, header and method may call the API.
            config.EnableCors(new EnableCorsAttribute("*", "*", "*"));
            // The action is part of the path, for example api/v3/Registration/Register.
            config.Routes.MapHttpRoute(
                name: "Api",
                routeTemplate: "api/v3/{controller}/{action}"
            );

            return config;
        }
    }
}
