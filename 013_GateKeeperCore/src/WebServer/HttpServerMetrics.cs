/*
 * OWIN middleware that counts every request passing through it. It also keeps a sliding one-minute
 * window of request timestamps, then hands the environment to the next component. The counters and
 * the queue are static, so every instance shares them and the static getters can read them without
 * an instance. Counts are kept with Interlocked and a concurrent queue so parallel requests can
 * update them together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GateKeeper.Core.WebServer
{
    public class HttpServerMetrics
    {
        private readonly Func<IDictionary<string, object>, Task> _next;

        private static ConcurrentQueue<DateTime> _timestamps = new ConcurrentQueue<DateTime>();
        private static int _totalRequests = 0;
        private static int _certRequests = 0;
        private static int _noCertRequests = 0;

        public HttpServerMetrics(Func<IDictionary<string, object>, Task> next)
        {
            _next = next;
        }

        public async Task Invoke(IDictionary<string, object> environment)
        {
            System.Threading.Interlocked.Increment(ref _totalRequests);
            // The new timestamp is queued before eviction runs. The window is trimmed only when a
            // request arrives, oldest entries first.
            _timestamps.Enqueue(DateTime.UtcNow);

            // Evict entries older than 60 seconds
            while (_timestamps.TryPeek(out DateTime oldest) &&
                   (DateTime.UtcNow - oldest).TotalSeconds > 60)
            {
                _timestamps.TryDequeue(out _);
            }

            await _next(environment);
        }

        public static int GetTotalRequests() => _totalRequests;
        public static int GetCertRequests() => _certRequests;
        public static int GetNoCertRequests() => _noCertRequests;
        /// <summary>
        /// Averages the requests in the window over a minute. For example, 90 timestamps give 90 /
        /// 60.0 = 1.5 requests per second.
        /// </summary>
        public static double GetRequestsPerSecond() => _timestamps.Count / 60.0;
    }
}
