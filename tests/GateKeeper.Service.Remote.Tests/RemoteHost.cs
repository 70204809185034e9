using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using GateKeeper.Common;
using Newtonsoft.Json;
using Xunit;

namespace GateKeeper.Service.Remote.Tests
{
    /// <summary>
    /// The remote host's service (041) as its service manager starts it (mono-service), from a folder of its own
    /// with its config file's settings: the client machine's address, and HTTP ports other than the local service's.
    /// </summary>
    public sealed class RemoteHost : IDisposable
    {
        public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly Process _process;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "gk-remote-" + Guid.NewGuid().ToString("N"));

        public RemoteHost(string clientIP, int httpPort, int startSeconds = 20)
        {
            string bin = Path.GetDirectoryName(typeof(RemoteHost).Assembly.Location);
            Directory.CreateDirectory(_dir);
            // Only the exe is copied. MONO_PATH below makes its libraries load from the build
            // folder.
            File.Copy(Path.Combine(bin, "GateKeeper.Service.Remote.exe"), Path.Combine(_dir, "GateKeeper.Service.Remote.exe"));
            var config = XDocument.Load(Path.Combine(bin, "GateKeeper.Service.Remote.exe.config"));
            // HTTPS takes the next port: 12197 → 12198. Callers need both ports free.
            foreach (var (key, value) in new[] { ("ClientIP", clientIP), ("HttpPort", httpPort.ToString()), ("HttpsPort", (httpPort + 1).ToString()) })
                config.Descendants("add").Single(a => (string)a.Attribute("key") == key).SetAttributeValue("value", value);
            config.Save(Path.Combine(_dir, "GateKeeper.Service.Remote.exe.config"));

            // --no-daemon keeps the service as this child process, so Kill stops it. The lock file
            // lives in this host's own folder.
            var start = new ProcessStartInfo("mono-service", $"--no-daemon -l:{_dir}/lock GateKeeper.Service.Remote.exe") { WorkingDirectory = _dir, UseShellExecute = false };
            start.EnvironmentVariables["MONO_PATH"] = bin;
            _process = Process.Start(start);
            Api = $"http://127.0.0.1:{httpPort}/api/v3";

            // Serving, with the one session followed
            var end = DateTime.Now.AddSeconds(startSeconds);
            // Get answers "" on failure, so polling goes on until the server serves.
            while (!Get(Api + "/UserSettings/GetSessions").Contains("\"SessionID\""))
            {
                Assert.True(DateTime.Now < end, "the remote service did not start");
                Thread.Sleep(100);
            }
        }

        public string Api { get; }

        private static string Get(string url)
        {
            try
            {
                return Http.GetStringAsync(url).Result;
            }
            catch (AggregateException)
            {
                return "";
            }
        }

        public HttpResponseMessage GetUserToken(string pin) =>
            Http.GetAsync($"{Api}/UserSettings/GetUserToken?pin={pin}&sessionID=0&username={Environment.UserName}").Result;

        public HttpResponseMessage FindCredentials(string pin) =>
            Http.PutAsync(Api + "/CredentialProvider/FindCredentialsBluetooth?sessionId=0",
                new StringContent(JsonConvert.SerializeObject(new CPBluetoothLoginDto { Pin = pin }), Encoding.UTF8, "application/json")).Result;

        public void Dispose()
        {
            // The process holds files in _dir, so it is ended before the folder is deleted.
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }
}
