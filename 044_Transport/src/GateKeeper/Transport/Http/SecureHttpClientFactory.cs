/*
 * Builds HttpClient instances that all share one lazily created handler. The handler presents a
 * client certificate from the local machine's personal store when one is found, and accepts a
 * server certificate only when the platform reports no SSL policy errors. The two cached clients
 * differ only in timeout, and Create makes further clients on the same handler.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace GateKeeper.Transport.Http
{
    public static class SecureHttpClientFactory
    {
        /// <summary>
        /// Searches by exact subject distinguished name with validOnly false, so matches are
        /// returned whether or not they are currently valid, and takes the first one. Returns null
        /// when nothing matches, and requests then go out without a client certificate.
        /// </summary>
        private static X509Certificate2 LoadClientCertificate()
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);

                var certs = store.Certificates.Find(
                    X509FindType.FindBySubjectDistinguishedName,
                    "CN=GateKeeper Client",
                    false);

                if (certs.Count == 0)
                    return null;

                return certs[0];
            }
        }


        private static readonly Lazy<HttpClientHandler> _handler =
       new Lazy<HttpClientHandler>(() =>
       {
           var handler = new HttpClientHandler();

           var cert = LoadClientCertificate();
           if (cert != null)
               handler.ClientCertificates.Add(cert);

           handler.ServerCertificateCustomValidationCallback =
               (msg, cert2, chain, errors) => errors == SslPolicyErrors.None;

           return handler;
       });

        private static readonly Lazy<HttpClient> _defaultClient =
            new Lazy<HttpClient>(() =>
                new HttpClient(_handler.Value, disposeHandler: false)
                {
                    Timeout = TimeSpan.FromSeconds(60)
                });

        private static readonly Lazy<HttpClient> _fastClient =
            new Lazy<HttpClient>(() =>
                new HttpClient(_handler.Value, disposeHandler: false)
                {
                    Timeout = TimeSpan.FromSeconds(5)
                });

        public static HttpClient Instance => _defaultClient.Value;
        public static HttpClient FastInstance => _fastClient.Value;

        public static HttpClient Create(TimeSpan timeout)
        {
            // disposeHandler false lets callers dispose the returned client without disposing the
            // shared handler that Instance and FastInstance also use.
            return new HttpClient(_handler.Value, disposeHandler: false)
            {
                Timeout = timeout
            };
        }
    }
}
