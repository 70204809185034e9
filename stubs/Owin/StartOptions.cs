// Stand-in for Microsoft.Owin.Hosting's StartOptions (Microsoft.Owin.Hosting is not served on NuGet), the project's own,
// written from the calls in 013_GateKeeperCore and 041_GateKeeperServiceRemote: the URLs to listen on.
using System.Collections.Generic;

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        /// <summary>
        /// HttpListener prefixes such as "http://+:12190" or "https://+:12199"; a missing trailing slash is added.
        /// </summary>
        public IList<string> Urls { get; } = new List<string>();
    }
}
