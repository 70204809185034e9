// Stand-in for Microsoft.AspNet.WebApi.Cors (not served): the policy attribute that 045's Web API controllers carry.
using System;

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

        internal bool AllowsOrigin(string origin) =>
            Origins == "*" || Array.Exists(Origins.Split(','), o => string.Equals(o.Trim(), origin, StringComparison.OrdinalIgnoreCase));

        internal string AllowedOrigin(string origin) => Origins == "*" ? "*" : origin;
    }
}
