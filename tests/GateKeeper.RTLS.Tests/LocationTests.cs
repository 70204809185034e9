using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GateKeeper.RTLS;
using GateKeeper.RTLS.Engines;
using Xunit;

namespace GateKeeper.RTLS.Tests
{
    public class LocationTests
    {
        [Fact]
        public void ProviderLocatesTagFromSensorScans()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once so the
            // provider can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var endPoint = (IPEndPoint)probe.LocalEndpoint;
            probe.Stop();

            using (var provider = new LocationProvider(new SolverLocationEngine()))
            using (var sensor = new SensorClient())
            {
                string seenId = null;
                Location? seen = null;
                var updated = new ManualResetEventSlim();
                provider.OnLocationUpdated += (id, time, location) => { seenId = id; seen = location; updated.Set(); };
                provider.Start(endPoint);

                // Retries for up to 5 seconds (50 × 100 ms) while the provider starts listening.
                for (int i = 0; i < 50 && !sensor.Connect(endPoint); i++) Thread.Sleep(100);
                Assert.True(sensor.DepositScan("tag-1", DateTime.Now, new Vector3(3, 4, 0), -50));

                Assert.True(updated.Wait(TimeSpan.FromSeconds(10)));
                Assert.Equal("tag-1", seenId);
                // With a single scan, the position is that sensor's position.
                Assert.Equal(3.0, seen.Value.Position.X, 6);
                Assert.Equal(4.0, seen.Value.Position.Y, 6);
                // -50 dBm against the -40 dBm reference power is 10 units away; the first scan
                // already counts with weight 1/10, so the variance is 10 * 0.9.
                Assert.Equal(9.0, seen.Value.Variance.X, 6);
            }
        }

        [Fact]
        public void SolverMovesTowardNearerScansAndKeepsTagsApart()
        {
            var engine = new SolverLocationEngine();
            // A tag with no scans has no location.
            Assert.Null(engine.ComputeLocation("tag-1"));

            engine.DepositScan("tag-1", new BLEScan(DateTime.Now, new Vector3(0, 0, 0), -50));
            // A scan 1 unit from its sensor (-40 dBm) has full weight: halfway to that sensor.
            engine.DepositScan("tag-1", new BLEScan(DateTime.Now, new Vector3(10, 0, 0), -40));
            engine.DepositScan("tag-2", new BLEScan(DateTime.Now, new Vector3(-5, 0, 0), -40));

            var location = engine.ComputeLocation("tag-1").Value;
            Assert.Equal(5.0, location.Position.X, 6);
            Assert.Equal(10.0, location.Variance.X, 6);
            // Scans of tag-2 do not move tag-1, and scans of tag-1 do not move tag-2.
            Assert.Equal(-5.0, engine.ComputeLocation("tag-2").Value.Position.X, 6);
        }

        [Fact]
        public void SensorReportsFailureWhenNoProviderListens()
        {
            // A port that was just freed, so nothing listens on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var endPoint = (IPEndPoint)probe.LocalEndpoint;
            probe.Stop();

            using (var sensor = new SensorClient())
            {
                Assert.False(sensor.Connect(endPoint));
                // A scan after a failed Connect returns false instead of throwing.
                Assert.False(sensor.DepositScan("tag-1", DateTime.Now, new Vector3(0, 0, 0), -50));
                Assert.Throws<ArgumentNullException>(() => sensor.Connect(null));
            }
        }
    }
}
