/*
 * Tests the AI clients through IAIClient by feeding them scans from Scan and labels from
 * TrainNearAndFar, then checking the unlock probabilities, key lists and button states they
 * report. AISoloClient tests run entirely in-process. The AINetworkedClient tests start an
 * AIServer on a loopback port from FreePort and retry Connect for up to ten seconds before they
 * assert. AICombinedClient is checked with no server listening, so it must answer on its own.
 * Bounded puts a 60-second limit on calls that could otherwise block the test run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GateKeeper.AI.Tests
{
    public class AIClientTests
    {
        /// <summary>
        /// Sensor name passed to AddSensor and to every DepositSample call, so all training scans
        /// come from this one sensor.
        /// </summary>
        private const string Sensor = "self";
        private const string Near = "near-key";
        private const string Far = "far-key";

        /// <summary>
        /// Fills the key's 16-sample buffer (17 deposits, so the first one, whose motion change is random, drops out):
        /// 100 ms apart, the last at <paramref name="end"/>, motion rising by one each time.
        /// </summary>
        private static void Scan(IAIClient client, string key, double rssi, DateTime end, Random jitter, int button = 0)
        {
            // For i = 0 the sample is 1600 ms before end and for i = 16 it is at end; motion runs
            // from 1 to 17. jitter.Next(-3, 4) gives -3 to +3 inclusive, so an rssi of -40 is
            // deposited as somewhere between -43 and -37.
            for (int i = 0; i < 17; i++)
            {
                DateTime time = end - TimeSpan.FromMilliseconds(100 * (16 - i));
                client.DepositSample(Sensor, key, time, rssi + jitter.Next(-3, 4), i + 1, button);
            }
        }

        /// <summary>
        /// Rounds of scans where the near key (about -40 dBm) is labelled Unlock and the far key (about -90 dBm)
        /// gets <paramref name="farDecision"/>, then trains; ends with a fresh scan of both keys.
        /// </summary>
        private static void TrainNearAndFar(IAIClient client, DecisionType farDecision = DecisionType.Lock)
        {
            client.AddSensor(Sensor);
            // A fixed seed gives the same jitter on every run, so training sees the same samples
            // each time and the thresholds below do not depend on chance.
            var jitter = new Random(7);
            // Each round scans both keys and then labels them, so training gets six Unlock labels
            // for the near key and six farDecision labels for the far key.
            for (int round = 0; round < 6; round++)
            {
                Scan(client, Near, -40, DateTime.Now, jitter);
                Scan(client, Far, -90, DateTime.Now, jitter);
                client.DepositTraining(Near, DecisionType.Unlock);
                client.DepositTraining(Far, farDecision);
            }
            client.Train();
            // These scans come after Train and use -41 and -89, a little off the training values,
            // so the predictions in the tests are made from samples the model was not trained on.
            Scan(client, Near, -41, DateTime.Now, jitter);
            Scan(client, Far, -89, DateTime.Now, jitter);
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick a free loopback port; the listener is stopped before
            // returning so the server or client under test can use that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static T Bounded<T>(Func<T> work)
        {
            // If work throws, Wait rethrows it wrapped in an AggregateException, so the test fails
            // with that error rather than the timeout message.
            Task<T> task = Task.Run(work);
            Assert.True(task.Wait(TimeSpan.FromSeconds(60)), "timed out");
            return task.Result;
        }

        [Fact]
        public void SoloClient_GivesTheNearKeyTheHigherUnlockProbability()
        {
            using (var client = new AISoloClient())
            {
                TrainNearAndFar(client);

                // GetUnlockProbability returns a nullable double; .Value makes the test throw if
                // no probability is given.
                double near = client.GetUnlockProbability(Near).Value;
                double far = client.GetUnlockProbability(Far).Value;
                Assert.True(near > 0.8, $"near {near}");
                Assert.True(far < 0.2, $"far {far}");
            }
        }

        [Fact]
        public void SoloClient_ListsHighestProbabilityAndTouchingKeys()
        {
            using (var client = new AISoloClient())
            {
                TrainNearAndFar(client);
                // Five seconds back covers the final scans of TrainNearAndFar, which end at the
                // moment they are made.
                DateTime since = DateTime.Now - TimeSpan.FromSeconds(5);

                var best = client.GetHighestProbabilityKeys(since, 0.5);
                Assert.Equal(Near, Assert.Single(best).Item1);
                // With -50 as the bound, the near key (about -41 ± 3) is listed and the far key
                // (about -89 ± 3) is not.
                Assert.Equal(new[] { Near }, client.GetTouchingKeys(since, -50));
                // Both keys are over -100; touching keys come weakest signal first.
                Assert.Equal(new[] { Far, Near }, client.GetTouchingKeys(since, -100));
            }
        }

        [Fact]
        public void SoloClient_IgnoresKeysNotSeenSinceTheGivenTime()
        {
            using (var client = new AISoloClient())
            {
                TrainNearAndFar(client);
                // No sample is a minute in the future, so every query filtered by this time should
                // find nothing, while the last call shows that a time five seconds back still
                // finds the near key.
                DateTime future = DateTime.Now + TimeSpan.FromMinutes(1);

                Assert.Empty(client.GetHighestProbabilityKeys(future, 0.0));
                Assert.Empty(client.GetTouchingKeys(future, -100));
                Assert.Null(client.GetUnlockProbability(Near, future));
                Assert.NotNull(client.GetUnlockProbability(Near, DateTime.Now - TimeSpan.FromSeconds(5)));
            }
        }

        [Fact]
        public void SoloClient_ScoresAKeyWhoseLastScanIsOverSevenSecondsOldAsAbsent()
        {
            using (var client = new AISoloClient())
            {
                TrainNearAndFar(client);
                // This key is scanned at near-key strength, but its last sample is ten seconds
                // old, which is past the seven seconds named in the test.
                Scan(client, "stale-key", -40, DateTime.Now - TimeSpan.FromSeconds(10), new Random(1));

                Assert.True(client.GetUnlockProbability("stale-key").Value < 0.2);
            }
        }

        [Fact]
        public void SoloClient_DoesNotLearnFromNoneDecisions()
        {
            using (var client = new AISoloClient())
            {
                // Only Unlock samples are kept, so the model knows one class and unlocks every key.
                TrainNearAndFar(client, DecisionType.None);

                // Exact equality: the far key must get exactly 1.0, not just a high value.
                Assert.Equal(1.0, client.GetUnlockProbability(Far).Value);
            }
        }

        [Fact]
        public void SoloClient_KeepsLearningAfterASensorIsAdded()
        {
            using (var client = new AISoloClient())
            {
                TrainNearAndFar(client);
                // No samples are deposited for "second"; the test only checks that adding it does
                // not stop the earlier training from working.
                client.AddSensor("second");
                client.DepositTraining(Near, DecisionType.Unlock);
                client.DepositTraining(Far, DecisionType.Lock);
                client.Train();

                Assert.True(client.GetUnlockProbability(Near).Value > 0.8);
                Assert.True(client.GetUnlockProbability(Far).Value < 0.2);
            }
        }

        [Fact]
        public void SoloClient_KeepsTheLastButtonStatePerKey()
        {
            using (var client = new AISoloClient())
            {
                client.AddSensor(Sensor);
                // Arguments are sensor, key, time, rssi, motion and button; the second call
                // overwrites the button state with 0.
                client.DepositSample(Sensor, Near, DateTime.Now, -40, 1, 1);
                Assert.Equal(1, client.GetButtonState(Near));

                client.DepositSample(Sensor, Near, DateTime.Now, -40, 2, 0);
                Assert.Equal(0, client.GetButtonState(Near));
                // The far key has no samples at all here, and the test expects it to report 0.
                Assert.Equal(0, client.GetButtonState(Far));
            }
        }

        [Fact]
        public void SoloClient_SavedAndLoadedModelGivesTheSamePredictions()
        {
            // A Guid in the name gives each run its own folder; the finally block deletes it
            // recursively even when an assertion fails.
            string folder = Path.Combine(Path.GetTempPath(), "gk-ai-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string file = Path.Combine(folder, "ai.dat");
                using (var trained = new AISoloClient())
                using (var loaded = new AISoloClient())
                {
                    TrainNearAndFar(trained);
                    trained.Save(file);
                    loaded.Load(file);

                    // The loaded model knows the sensors but not the live scans: give both the same ones.
                    DateTime now = DateTime.Now;
                    // A new Random with the same seed for each client gives both clients identical
                    // jitter, so any difference in the results comes from the model alone.
                    foreach (var client in new IAIClient[] { trained, loaded })
                    {
                        Scan(client, Near, -45, now, new Random(3));
                        Scan(client, Far, -70, now, new Random(4));
                    }

                    // The nullable results must match exactly, so the loaded model has to
                    // reproduce the trained one's output, not just come close to it.
                    Assert.Equal(trained.GetUnlockProbability(Near), loaded.GetUnlockProbability(Near));
                    Assert.Equal(trained.GetUnlockProbability(Far), loaded.GetUnlockProbability(Far));
                    Assert.True(loaded.GetUnlockProbability(Near) > loaded.GetUnlockProbability(Far));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void NetworkedClient_AgainstServerGivesWhatTheSoloClientGives()
        {
            var endpoint = new IPEndPoint(IPAddress.Loopback, FreePort());
            using (var server = new AIServer())
            using (var net = new AINetworkedClient("pc-1"))
            using (var solo = new AISoloClient())
            {
                server.Start(endpoint);
                var clock = Stopwatch.StartNew();
                // Connect returns false until the server accepts, so it is retried every 50 ms;
                // after ten seconds the loop gives up and the Connected assert fails.
                while (!net.Connect(endpoint) && clock.Elapsed < TimeSpan.FromSeconds(10)) { Thread.Sleep(50); }
                Assert.True(net.Connected);

                // The wire carries no motion, so the server's motion features are noise: compare within a margin.
                (double near, double far) = Bounded(() =>
                {
                    TrainNearAndFar(net);
                    return (net.GetUnlockProbability(Near).Value, net.GetUnlockProbability(Far).Value);
                });
                TrainNearAndFar(solo);

                // Near may fall at most 0.2 below the solo result, and far may rise at most 0.2
                // above it; for example, a solo near of 0.95 lets the networked near lie anywhere
                // in 0.75 to 1.0.
                Assert.InRange(near, solo.GetUnlockProbability(Near).Value - 0.2, 1.0);
                Assert.InRange(far, 0.0, solo.GetUnlockProbability(Far).Value + 0.2);
                Assert.True(near > 0.5 && far < 0.5, $"near {near}, far {far}");
            }
        }

        [Fact]
        public void NetworkedClient_ReturnsNullAndDisconnectsWhenTheServerStops()
        {
            var endpoint = new IPEndPoint(IPAddress.Loopback, FreePort());
            using (var server = new AIServer())
            using (var net = new AINetworkedClient("pc-1"))
            {
                server.Start(endpoint);
                var clock = Stopwatch.StartNew();
                while (!net.Connect(endpoint) && clock.Elapsed < TimeSpan.FromSeconds(10)) { Thread.Sleep(50); }
                Assert.True(net.Connected);

                // Once the server stops, the next request must come back as null and leave
                // Connected false; Bounded makes sure it does return.
                server.Stop();

                Assert.Null(Bounded(() => net.GetUnlockProbability(Near)));
                Assert.False(net.Connected);
            }
        }

        [Fact]
        public void NetworkedClient_ConnectsWhileAnotherClientHasSentNothing()
        {
            var endpoint = new IPEndPoint(IPAddress.Loopback, FreePort());
            using (var server = new AIServer())
            using (var net = new AINetworkedClient("pc-1"))
            using (var silent = new TcpClient())
            {
                server.Start(endpoint);
                var clock = Stopwatch.StartNew();
                while (!silent.Connected && clock.Elapsed < TimeSpan.FromSeconds(10))
                {
                    // Connect throws SocketException until the server is listening; this client
                    // then sends nothing for the rest of the test.
                    try { silent.Connect(endpoint); } catch (SocketException) { Thread.Sleep(50); }
                }
                Assert.True(silent.Connected);

                // Run on a task so a Connect that blocks on the silent client fails after ten
                // seconds instead of hanging.
                Task<bool> connect = Task.Run(() => net.Connect(endpoint));
                Assert.True(connect.Wait(TimeSpan.FromSeconds(10)), "timed out");
                Assert.True(connect.Result);
            }
        }

        [Fact]
        public void CombinedClient_FallsBackToSoloWhenNoServerAnswers()
        {
            using (var client = new AICombinedClient())
            {
                // FreePort's port has nothing listening on it, so Connect has to fail.
                Assert.False(client.Connect(new IPEndPoint(IPAddress.Loopback, FreePort())));
                Assert.False(client.NetworkConnected);

                TrainNearAndFar(client);

                // These comparisons use the nullable values directly; a null compared with > or <
                // is false, so the asserts also fail if no probability is returned.
                Assert.True(client.GetUnlockProbability(Near) > 0.8);
                Assert.True(client.GetUnlockProbability(Far) < 0.2);
                // The networked client has no touching keys: an answer means the solo client gave it.
                Assert.Equal(new[] { Near }, client.GetTouchingKeys(DateTime.Now - TimeSpan.FromSeconds(5), -50));
            }
        }
    }
}
