using System;
using System.IO;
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
            // No hub answers here unless a test sets one.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(ConfigKey))
                key.SetValue("ServerAddress", HubAddress ?? "https://127.0.0.1:9");

            string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper", "Secure");
            if (Directory.Exists(store))
                foreach (var file in Directory.GetFiles(store, "gkdb*"))
                    File.Delete(file);

            File.WriteAllText(Path.Combine(Dir, "tokens.txt"), Chain + " GKChain -45 0D0000FB010258000102A1B2C3D4 serial=GK-0001 firmware=1.5.1 battery=88\n");
            Dongle = new Dongle(Path.Combine(Dir, "tokens.txt"));
            Environment.SetEnvironmentVariable("GATEKEEPER_BLE_PORT", Dongle.PortName);

            Service.ManualStart(new string[0]);
        }

        /// <summary>
        /// The hub the service is pointed at, when a test run has one.
        /// </summary>
        public static string HubAddress { get; set; }

        public Manager Manager => Manager.Instance;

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
        }
    }
}
