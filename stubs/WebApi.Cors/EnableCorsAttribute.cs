// Stand-in for Microsoft.AspNet.WebApi.Cors's EnableCorsAttribute (the package is not served on NuGet), the project's own,
// written from the call in 041_GateKeeperServiceRemote: the origins, headers and methods allowed, each "*" or a
// comma-separated list.
using System;
using System.Linq;

namespace System.Web.Http.Cors
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class EnableCorsAttribute : Attribute
    {
        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            Origins = origins;
            Headers = headers;
            Methods = methods;
        }

        public string Origins { get; }
        public string Headers { get; }
        public string Methods { get; }

        internal static bool Lists(string allowed, string value)
        {
            return allowed == "*" || allowed.Split(',').Any(a => string.Equals(a.Trim(), value, StringComparison.OrdinalIgnoreCase));
        }
    }
}
