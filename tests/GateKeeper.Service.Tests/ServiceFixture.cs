using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.Core;
using GateKeeper.Service.Windows;
using GateKeeper.Stubs.Dongle;
using GateKeeper.Transport;
using Microsoft.Win32;
using Xunit;

namespace GateKeeper.Service.Tests
{
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// Starts the real service in this process, as its host does (GKService.ManualStart), on a fresh
    /// store, a registry in a temporary folder and the dongle stand-in. One service per test run:
    /// the Manager is a singleton.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string ConfigKey = @"SOFTWARE\QualaTro\GateKeeper Client\Config";
        public const string Chain = "C0:FF:EE:00:00:01";

        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "gk-service-" + Guid.NewGuid().ToString("N"));
        public readonly Dongle Dongle;
        public readonly GKService Service = new GKService();

        static ServiceFixture()
        {
            // Mono reads the registry's folder once, at its first use.
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
        }

        public ServiceFixture()
        {
            // No hub answers here unless a test sets one; the remote relay (041) reaches the service through its listeners.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(ConfigKey))
            {
                key.SetValue("ServerAddress", HubAddress ?? "https://127.0.0.1:9");
                key.SetValue("RemoteListenEnabled", "true");
            }

            string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper", "Secure");
            if (Directory.Exists(store))
                foreach (var file in Directory.GetFiles(store, "gkdb*"))
                    File.Delete(file);

            SetRssi(Chain, -45);
            Dongle = new Dongle(Path.Combine(Dir, "tokens.txt"));
            TrainModel();
            Environment.SetEnvironmentVariable("GATEKEEPER_BLE_PORT", Dongle.PortName);

            Service.ManualStart(new string[0]);
        }

        /// <summary>
        /// The hub the service is pointed at, when a test run has one.
        /// </summary>
        public static string HubAddress { get; set; }

        public Manager Manager => Manager.Instance;

        private static readonly Dictionary<string, int> Tokens = new Dictionary<string, int>();

        /// <summary>
        /// Advertises a stand-in token at this signal (near -45, far -90); the dongle reads the file again when it
        /// changes. Its button is not pressed: a pressed button locks a connected user and hides the token from PIN logins.
        /// </summary>
        public static void SetRssi(string token, int rssi)
        {
            lock (Tokens)
            {
                Tokens[token] = rssi;
                File.WriteAllText(Path.Combine(Dir, "tokens.txt"), string.Concat(Tokens.Select(t =>
                    t.Key + " GKChain " + t.Value + " 0D0000FB000058000102A1B2C3D4 serial=GK-00" + t.Key.Substring(15) + " firmware=1.5.1 battery=88\n")));
            }
        }

        private static readonly string[] ModelFiles = { "ai.dat", "aim.dat" };
        private static readonly string ModelFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

        /// <summary>
        /// The service loads its proximity model (ai.dat, aim.dat) from beside the entry program, here the test host,
        /// where the installer would put it. None is in the tree: one is trained through GateKeeper.AI, a token at
        /// about -45 dBm near (unlock) and one at about -90 dBm far (lock), and removed at the end.
        /// </summary>
        private static void TrainModel()
        {
            using (var ai = new GateKeeper.AI.AISoloClient())
            {
                ai.AddSensor("self");
                var jitter = new Random(7);
                for (int round = 0; round < 6; round++)
                {
                    foreach (var (key, rssi) in new[] { ("near", -45), ("far", -90) })
                        for (int i = 0; i < 17; i++)
                            ai.DepositSample("self", key, DateTime.Now.AddMilliseconds(100 * (i - 16)), rssi + jitter.Next(-3, 4), 0, 0);
                    ai.DepositTraining("near", GateKeeper.AI.DecisionType.Unlock);
                    ai.DepositTraining("far", GateKeeper.AI.DecisionType.Lock);
                }
                ai.Train();
                foreach (var file in ModelFiles)
                    ai.Save(Path.Combine(ModelFolder, file));
            }
        }

        public static Result<T> Call<T>(string method, object query = null, object payload = null, string token = null)
        {
            return NamedPipeClient.SendRequestAndBuildResultFromResponse<T>(query, payload, token, method, method + " failed", 10000).GetAwaiter().GetResult();
        }

        public static void Wait(Func<bool> condition, int milliseconds)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Service.ManualStop();
            Environment.SetEnvironmentVariable("GATEKEEPER_BLE_PORT", null);
            Dongle.Dispose();
            Directory.Delete(Dir, true);
            foreach (var file in ModelFiles)
                File.Delete(Path.Combine(ModelFolder, file));
        }
    }
}
