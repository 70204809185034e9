using System;
using System.Threading.Tasks;

namespace GateKeeper.Common
{
    /// <summary>
    /// Runs an async call to its end from synchronous code. The call runs on the thread pool, so
    /// a caller holding a UI or other single-thread context does not deadlock on its own
    /// continuation; exceptions come out unwrapped.
    /// </summary>
    public static class AsyncHelper
    {
        public static void RunSync(Func<Task> func)
        {
            Task.Run(func).GetAwaiter().GetResult();
        }

        public static TResult RunSync<TResult>(Func<Task<TResult>> func)
        {
            return Task.Run(func).GetAwaiter().GetResult();
        }
    }
}
