/*
 * Authorization filter, added globally in the Web API configuration, with two ways through. A
 * request passes if it carries an error-free client certificate whose subject is exactly
 * "CN=GateKeeper Client", ignoring case. It also passes if it comes from a loopback address. Any
 * other request gets 403 Forbidden.
 */
using Microsoft.Owin;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;


namespace GateKeeper.Core.WebServer
{

    public class RequireClientCertificateAttribute : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            var context = actionContext.Request.GetOwinContext();
            var clientCert = context?.Get<System.Security.Cryptography.X509Certificates.X509Certificate2>("ssl.ClientCertificate");
            var clientCertErrors = context?.Get<System.Exception>("ssl.ClientCertificateErrors");
            if (clientCert != null && clientCertErrors == null && string.Equals(clientCert.Subject, "CN=GateKeeper Client", System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            var remoteIp = context.Request.RemoteIpAddress;
            if (remoteIp == "localhost" || remoteIp == "127.0.0.1" || remoteIp == "::1")
            {
                return;
            }

            actionContext.Response = actionContext.Request.CreateResponse(
                HttpStatusCode.Forbidden, "Forbidden.");
        }
    }
}
