// Stand-in for Microsoft.Owin's IOwinContext, IOwinRequest and IOwinResponse (Microsoft.Owin is not served on NuGet),
// the project's own, written from the calls in 013_GateKeeperCore: a view over the request's environment dictionary
// (its keys are the OWIN names: "ssl.ClientCertificate", "ssl.ClientCertificateErrors", "server.RemoteIpAddress",
// "owin.ResponseStatusCode").
using System.Collections.Generic;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }

        IOwinResponse Response { get; }

        /// <summary>
        /// The environment's value under the key, or default(T) when the key is absent.
        /// </summary>
        T Get<T>(string key);
    }

    public interface IOwinRequest
    {
        string RemoteIpAddress { get; }
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }
    }

    internal sealed class OwinContext : IOwinContext, IOwinRequest, IOwinResponse
    {
        internal const string ClientCertificateKey = "ssl.ClientCertificate";
        internal const string ClientCertificateErrorsKey = "ssl.ClientCertificateErrors";
        internal const string RemoteIpAddressKey = "server.RemoteIpAddress";
        internal const string ResponseStatusCodeKey = "owin.ResponseStatusCode";

        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment;
        }

        internal IDictionary<string, object> Environment { get; }

        public IOwinRequest Request => this;

        public IOwinResponse Response => this;

        public T Get<T>(string key)
        {
            return Environment.TryGetValue(key, out object value) ? (T)value : default(T);
        }

        public string RemoteIpAddress => Get<string>(RemoteIpAddressKey);

        public int StatusCode
        {
            get { return Environment.TryGetValue(ResponseStatusCodeKey, out object value) ? (int)value : 200; }
            set { Environment[ResponseStatusCodeKey] = value; }
        }
    }
}
