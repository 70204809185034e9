using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using GateKeeper.Transport;

namespace GateKeeper.Core.NPServer
{
    /// <summary>
    /// Counts are held in process memory and start again at zero when the service restarts.
    /// </summary>
    public static class NamedPipeMetrics
    {
        private static readonly ConcurrentQueue<DateTime> _apiTimestamps = new ConcurrentQueue<DateTime>();
        private static readonly ConcurrentQueue<DateTime> _eventTimestamps = new ConcurrentQueue<DateTime>();
        private static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

        private static int _apiTotalRequests;
        /// <summary>
        /// Totals are 32-bit counters and wrap to negative after int.MaxValue messages.
        /// </summary>
        private static int _eventTotalMessages;

        public static void RecordApiRequest()
        {
            Interlocked.Increment(ref _apiTotalRequests);
            // A timestamp queue keeps one entry per message inside the window, so memory grows
            // with the rate.
            _apiTimestamps.Enqueue(DateTime.UtcNow);
        }

        public static void RecordEventMessage()
        {
            Interlocked.Increment(ref _eventTotalMessages);
            _eventTimestamps.Enqueue(DateTime.UtcNow);
        }

        private static void PurgeOld(ConcurrentQueue<DateTime> queue)
        {
            var now = DateTime.UtcNow;
            while (queue.TryPeek(out var timestamp))
            {
                // Timestamps are queued in roughly increasing order, so the scan stops at the
                // first one still inside the window.
                if (now - timestamp <= Window) break;
                queue.TryDequeue(out _);
            }
        }

        public static int GetApiTotal() => _apiTotalRequests;
        public static int GetEventTotal() => _eventTotalMessages;

        public static double GetApiRps()
        {
            PurgeOld(_apiTimestamps);
            // Average over the fixed 60 s window, e.g. 120 requests in the last minute gives 2.0
            // even if they all came in the last second.
            return _apiTimestamps.Count / Window.TotalSeconds;
        }

        public static double GetEventRps()
        {
            PurgeOld(_eventTimestamps);
            return _eventTimestamps.Count / Window.TotalSeconds;
        }

        // Cached pipe health to avoid pinging on every /health request
        private static DateTime _lastHealthCheck = DateTime.MinValue;
        private static readonly TimeSpan HealthInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// False until the first check, so IsPipeAlive reports down before any check has run.
        /// </summary>
        private static bool _isPipeAlive = false;

        /// <summary>
        /// Checks if pipe is alive if it's been more than 10 seconds since the last check
        /// Force it to check if first param is True
        /// </summary>
        public static async Task<bool> CheckPipeHealthAsync(bool force = false)
        {
            // If we are within the cache window, return cached value
            if (!force && (DateTime.UtcNow - _lastHealthCheck) < HealthInterval)
            {
                return _isPipeAlive;
            }

            // Otherwise, ping the SERVICE (NamedPipeClient targets the service pipe)
            _lastHealthCheck = DateTime.UtcNow;
            try
            {
                var resp = await NamedPipeClient.Ping();
                _isPipeAlive = resp?.Succeeded == true;
            }
            catch
            {
                _isPipeAlive = false;
            }

            return _isPipeAlive;
        }

        public static bool IsPipeAlive => _isPipeAlive;
    }
}
