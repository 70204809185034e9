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
            InstallModel();
            Environment.SetEnvironmentVariable("GATEKEEPER_BLE_PORT", Dongle.PortName);

            LogStart = File.Exists(Log) ? new FileInfo(Log).Length : 0;
            Service.ManualStart(new string[0]);
        }

        public static readonly string Log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper", "gkservice.txt");
        public static long LogStart;

        /// <summary>
        /// What the service has logged since this run started it, or since the given length of the log.
        /// </summary>
        public static string LogSince(long start)
        {
            using (var reader = new StreamReader(new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Seek(start, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The hub the service is pointed at, when a test run has one.
        /// </summary>
        public static string HubAddress { get; set; }

        public Manager Manager => Manager.Instance;

        private static readonly Dictionary<string, int> Tokens = new Dictionary<string, int>();

        // The name and data of the first token in the stand-in's sample file, which the README's start advertises.
        private static readonly string[] Sample = File.ReadLines(Path.Combine(Path.GetDirectoryName(typeof(Dongle).Assembly.Location), "tokens.txt"))
            .First(line => line.StartsWith(Chain)).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Advertises a stand-in token, as the sample's first one, at this signal (near -45, far -90); the dongle reads
        /// the file again when it changes.
        /// </summary>
        public static void SetRssi(string token, int rssi)
        {
            lock (Tokens)
            {
                Tokens[token] = rssi;
                File.WriteAllText(Path.Combine(Dir, "tokens.txt"), string.Concat(Tokens.Select(t =>
                    t.Key + " " + Sample[1] + " " + t.Value + " " + Sample[3] + " serial=GK-00" + t.Key.Substring(15) + " firmware=1.5.1 battery=88\n")));
            }
        }

        private static readonly string[] ModelFiles = { "ai.dat", "aim.dat" };
        private static readonly string ModelFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

        /// <summary>
        /// The service loads its proximity model (ai.dat, aim.dat) from beside the entry program, here the test host:
        /// the model shipped beside the service's exe is put there, as the installer would, and removed at the end.
        /// </summary>
        private static void InstallModel()
        {
            foreach (var file in ModelFiles)
                File.Copy(Path.Combine(Path.GetDirectoryName(typeof(GKService).Assembly.Location), file), Path.Combine(ModelFolder, file), true);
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
