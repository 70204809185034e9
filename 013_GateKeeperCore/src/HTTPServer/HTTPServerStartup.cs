/*
 * Builds the OWIN pipeline: a filter that answers 403 unless the caller is on loopback and any
 * Origin header names a loopback host, then Web API with attribute routes and the
 * api/v3/{controller}/{action} convention.
 */
using GateKeeper.Common;
using GateKeeper.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Owin;
using System;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Dependencies;

namespace GateKeeper.Core.HTTPServer
{
  public class HTTPServerStartup
  {
    public static IDependencyResolver Container = null;

    public void Configuration(IAppBuilder appBuilder)
    {
      appBuilder.Use((context, next) =>
      {
        var origin = context.Request.Headers.Get("Origin");
        // A request without an Origin header passes on its address alone.
        if (!IsLoopbackAddress(context.Request.RemoteIpAddress) || (origin != null && !IsLoopbackOrigin(origin)))
        {
          context.Response.StatusCode = 403;
          return Task.FromResult(0);
        }
        return next();
      });
      appBuilder.UseWebApi(ConfigureWebApi());
    }

    private static bool IsLoopbackAddress(string remoteIpAddress)
    {
      IPAddress address;
      if (!IPAddress.TryParse(remoteIpAddress, out address))
        return false;
      if (address.IsIPv4MappedToIPv6)
        address = address.MapToIPv4();
      return IPAddress.IsLoopback(address);
    }

    private static bool IsLoopbackOrigin(string origin)
    {
      Uri uri;
      if (!Uri.TryCreate(origin, UriKind.Absolute, out uri))
        return false;
      return uri.IsLoopback;
    }

    private static HttpConfiguration ConfigureWebApi()
    {
      var config = new HttpConfiguration();
      
      // CORS allows every origin because the filter has already rejected any non-loopback Origin
      // before Web API runs.
      config.EnableCors(new EnableCorsAttribute("*", "*", "*"));

      config.MapHttpAttributeRoutes();

      config.Routes.MapHttpRoute(
        "Api",
        "api/v3/{controller}/{action}");

      config.EnsureInitialized();

      return config;
    }
  }
}
