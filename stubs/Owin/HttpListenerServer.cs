// Stand-in for the HttpListener server of Microsoft.Owin.Hosting (Microsoft.Owin is not served on NuGet), the project's
// own, written from the calls in 013_GateKeeperCore and 041_GateKeeperServiceRemote: takes each request from an
// HttpListener, fills the OWIN environment the callers read, runs the pipeline and closes the response.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;

namespace Microsoft.Owin.Hosting
{
    internal sealed class HttpListenerServer : IDisposable
    {
        internal const string ListenerContextKey = "System.Net.HttpListenerContext";
        internal const string ResponseWrittenKey = "server.ResponseWritten";

        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<IDictionary<string, object>, Task> _app;
        private volatile bool _stopped;

        public HttpListenerServer(IEnumerable<string> urls, Func<IDictionary<string, object>, Task> app)
        {
            _app = app;
            foreach (var url in urls)
            {
                _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptAsync);
        }

        private async Task AcceptAsync()
        {
            while (!_stopped)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Dispose ends the wait (Mono's closed listener still says IsListening); any other failure is
                    // that one connection's
                    if (_stopped)
                    {
                        return;
                    }
                    continue;
                }
                Task.Run(() => ProcessAsync(context));
            }
        }

        private async Task ProcessAsync(HttpListenerContext context)
        {
            var environment = CreateEnvironment(context);
            try
            {
                await _app(environment);
                if (!environment.ContainsKey(ResponseWrittenKey))
                {
                    context.Response.StatusCode = new OwinContext(environment).StatusCode;
                }
            }
            catch (Exception)
            {
                try
                {
                    context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                }
                catch (Exception)
                {
                    // the answer had started already
                }
            }
            finally
            {
                try
                {
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // the client went away
                }
            }
        }

        private static IDictionary<string, object> CreateEnvironment(HttpListenerContext context)
        {
            var request = context.Request;
            var environment = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                [ListenerContextKey] = context,
                [OwinContext.RemoteIpAddressKey] = request.RemoteEndPoint?.Address.ToString(),
            };

            var certificate = request.GetClientCertificate();
            // Mono's HttpListener hands back an empty certificate object (no handle) for a client that sent one: it
            // can be read no further, so it counts as none.
            if (certificate != null && certificate.Handle != IntPtr.Zero)
            {
                environment[OwinContext.ClientCertificateKey] = certificate;
                if (request.ClientCertificateError != 0)
                {
                    environment[OwinContext.ClientCertificateErrorsKey] = new Win32Exception(request.ClientCertificateError);
                }
            }
            return environment;
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Close();
        }
    }
}
