// Stand-in for Web API's OWIN host extension UseWebApi (Microsoft.AspNet.WebApi.Owin is not served on NuGet), the
// project's own, written from the calls in 013_GateKeeperCore and 041_GateKeeperServiceRemote: the request that the
// HttpListener took is made into an HttpRequestMessage, run through Web API's own HttpServer, and its answer written back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Hosting;
using Microsoft.Owin;
using Microsoft.Owin.Hosting;

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        /// <summary>
        /// Adds Web API as the last stage: it answers every request that reaches it (404 from Web API when no route
        /// matches).
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            var invoker = new HttpMessageInvoker(new HttpServer(configuration));
            return app.Use((context, next) => SendAsync(invoker, ((OwinContext)context).Environment));
        }

        private static async Task SendAsync(HttpMessageInvoker invoker, IDictionary<string, object> environment)
        {
            var listenerContext = (HttpListenerContext)environment[HttpListenerServer.ListenerContextKey];
            var listenerRequest = listenerContext.Request;

            using (var request = new HttpRequestMessage(new HttpMethod(listenerRequest.HttpMethod), listenerRequest.Url))
            {
                request.Content = new StreamContent(listenerRequest.InputStream);
                foreach (string name in listenerRequest.Headers.AllKeys)
                {
                    var value = listenerRequest.Headers[name];
                    if (!request.Headers.TryAddWithoutValidation(name, value))
                    {
                        request.Content.Headers.TryAddWithoutValidation(name, value);
                    }
                }

                environment.TryGetValue(OwinContext.ClientCertificateKey, out object certificate);
                request.Properties[HttpPropertyKeys.ClientCertificateKey] = certificate as X509Certificate2;
                request.Properties[HttpPropertyKeys.IsLocalKey] = new Lazy<bool>(() => listenerRequest.IsLocal);
                request.Properties[OwinHttpRequestMessageExtensions.OwinEnvironmentKey] = environment;

                try
                {
                    using (var response = await invoker.SendAsync(request, CancellationToken.None))
                    {
                        await WriteAsync(response, listenerContext.Response);
                    }
                }
                finally
                {
                    request.DisposeRequestResources();
                }
            }
            environment[HttpListenerServer.ResponseWrittenKey] = true;
        }

        private static async Task WriteAsync(HttpResponseMessage response, HttpListenerResponse listenerResponse)
        {
            var body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();

            listenerResponse.StatusCode = (int)response.StatusCode;
            listenerResponse.StatusDescription = response.ReasonPhrase;

            var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
            foreach (var header in headers)
            {
                // The body goes whole, with its length set below.
                if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) ||
                    header.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                foreach (var value in header.Value)
                {
                    listenerResponse.AppendHeader(header.Key, value);
                }
            }

            listenerResponse.ContentLength64 = body.Length;
            await listenerResponse.OutputStream.WriteAsync(body, 0, body.Length);
        }
    }
}
