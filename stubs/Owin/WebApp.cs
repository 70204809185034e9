// Stand-in for Microsoft.Owin.Hosting's WebApp (Microsoft.Owin.Hosting is not served on NuGet), the project's own,
// written from the calls in 013_GateKeeperCore and 041_GateKeeperServiceRemote: runs the startup's
// Configuration(IAppBuilder) and serves the pipeline it built on an HttpListener.
using System;
using System.Net;
using System.Reflection;
using Microsoft.Owin.Builder;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var options = new StartOptions();
            options.Urls.Add(url);
            return Start<TStartup>(options);
        }

        /// <summary>
        /// Builds the pipeline and starts listening. Disposing the result stops the listener.
        /// A fault in Configuration, or a listener that can't start (a port in use), surfaces as a
        /// TargetInvocationException around the cause, as the callers expect.
        /// </summary>
        public static IDisposable Start<TStartup>(StartOptions options)
        {
            var startup = Activator.CreateInstance(typeof(TStartup));
            var builder = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(startup, new object[] { builder });

            var server = new HttpListenerServer(options.Urls, builder.Build());
            try
            {
                server.Start();
            }
            catch (HttpListenerException e)
            {
                server.Dispose();
                throw new TargetInvocationException(e);
            }
            return server;
        }
    }
}
