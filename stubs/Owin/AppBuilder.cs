// Stand-in for Microsoft.Owin.Builder's app builder (Microsoft.Owin is not served on NuGet), the project's own, written
// from the calls in 013_GateKeeperCore and 041_GateKeeperServiceRemote: keeps the stages in the order they were added
// and chains them into one function over the request's environment.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Builder
{
    internal sealed class AppBuilder : IAppBuilder
    {
        private readonly List<Func<Func<IDictionary<string, object>, Task>, Func<IDictionary<string, object>, Task>>> _stages =
            new List<Func<Func<IDictionary<string, object>, Task>, Func<IDictionary<string, object>, Task>>>();

        public IAppBuilder Use<T>()
        {
            _stages.Add(next =>
            {
                var middleware = Activator.CreateInstance(typeof(T), next);
                return (Func<IDictionary<string, object>, Task>)Delegate.CreateDelegate(
                    typeof(Func<IDictionary<string, object>, Task>), middleware, "Invoke");
            });
            return this;
        }

        public IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> handler)
        {
            _stages.Add(next => environment => handler(new OwinContext(environment), () => next(environment)));
            return this;
        }

        /// <summary>
        /// Chains the stages, first added first run. The end of the chain does nothing: the response then carries the
        /// status code that a stage set (200 if none).
        /// </summary>
        internal Func<IDictionary<string, object>, Task> Build()
        {
            Func<IDictionary<string, object>, Task> app = environment => Task.CompletedTask;
            for (int i = _stages.Count - 1; i >= 0; i--)
            {
                app = _stages[i](app);
            }
            return app;
        }
    }
}
