// Stand-in for Owin's IAppBuilder (Owin is not served on NuGet), the project's own, written from the calls in the
// startups of 013_GateKeeperCore and 041_GateKeeperServiceRemote: middleware is added in order with Use<T>() or a lambda.
using System;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>
        /// Adds a middleware class that has a ctor(Func&lt;IDictionary&lt;string, object&gt;, Task&gt; next) and a
        /// Task Invoke(IDictionary&lt;string, object&gt; environment).
        /// </summary>
        IAppBuilder Use<T>();

        /// <summary>
        /// Adds a handler that gets the request's context and the next stage, which it may call or skip.
        /// </summary>
        IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> handler);
    }
}
