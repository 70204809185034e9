using GateKeeper.Core.WebServer.Controllers;
using Owin;
using System.Web.Http;
using System.Web.Http.Dependencies;
using System;

namespace GateKeeper.Core.WebServer
{
    /// <summary>
    /// Startup - Configures WebApi OWIN app
    /// </summary>
    public class HTTPServerStartup
    {
        public static IDependencyResolver Container;

        /// <summary>
        /// Configure is called during OWIN host configuration
        /// </summary>
        public void Configuration(IAppBuilder appBuilder)
        {
            var httpConfiguration = ConfigureWebApi();
            // Reassigned on every WebApp.Start, so after a restart the static holds the newest
            // resolver. Every resolver wraps Manager.Instance.
            Container = new AppContextResolver(Manager.Instance);
            // Metrics is registered before WebApi, so every request is counted, including those
            // the certificate filter rejects.
            httpConfiguration.DependencyResolver = Container;

            // Metrics middleware — counts requests/sec
            appBuilder.Use<HttpServerMetrics>();
            // Register WebApi with OWIN pipeline            
            appBuilder.UseWebApi(httpConfiguration);
        }

        /// <summary>
        /// Configures WebApi and APIController route mappings.
        /// note: Must use an actual instance of HttpConfiguration and not the global
        /// GlobalConfiguration.Configuration
        /// </summary>
        private static HttpConfiguration ConfigureWebApi()
        {
            var config = new HttpConfiguration();
            config.Filters.Add(new RequireClientCertificateAttribute());
            config.MapHttpAttributeRoutes();
            // api/v3/About/GetClientVersion maps to AboutController.GetClientVersion. With no
            // {id}, the remaining parameters come from the query string or the body.
            config.Routes.MapHttpRoute("Api", "api/v3/{controller}/{action}");

            //Also call ensureInitialized for Owin compatibility - 
            //not needed for AttributeRouting mappings to work
            config.EnsureInitialized();
            return config;
        }
    }

    // Dependency resolver that creates controllers using the AppContext constructor
    internal class AppContextResolver : IDependencyResolver, IDependencyScope
    {
        private readonly IAppContext _context;

        public AppContextResolver(IAppContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The resolver acts as its own scope, so per-request scope disposal does nothing.
        /// </summary>
        public IDependencyScope BeginScope() => this;

        public object GetService(Type serviceType)
        {
            // Non-controller types return null, so Web API falls back to its built-in services.
            if (typeof(ApiController).IsAssignableFrom(serviceType))
            {
                var ctor = serviceType.GetConstructor(new[] { typeof(IAppContext) });
                if (ctor != null)
                    return ctor.Invoke(new object[] { _context });

                // A controller without an IAppContext constructor needs a public parameterless
                // one, or Activator throws.
                return Activator.CreateInstance(serviceType);
            }
            return null;
        }

        /// <summary>
        /// An empty list leaves Web API with only its default registrations.
        /// </summary>
        public System.Collections.Generic.IEnumerable<object> GetServices(Type serviceType) => Array.Empty<object>();

        public void Dispose() { }
    }
}
