// Stand-in for Web API's OWIN host extension GetOwinContext (Microsoft.AspNet.WebApi.Owin is not served on NuGet), the
// project's own, written from the call in 013_GateKeeperCore's RequireClientCertificateAttribute.
using Microsoft.Owin;

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        internal const string OwinEnvironmentKey = "owin.Environment";

        /// <summary>
        /// The context of the OWIN request that this message was made from, or null for a message that no host made.
        /// </summary>
        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            return request.Properties.TryGetValue(OwinEnvironmentKey, out object environment)
                ? new OwinContext((Collections.Generic.IDictionary<string, object>)environment)
                : null;
        }
    }
}
