/*
 * Drives the client side of the running service: the static APICalls and the event dispatcher in
 * this process, plus the console programs started under mono, which reach the service through its
 * pipe. Setup runs once under a lock: it adds the pipe trust entry, stores a user with a token and
 * a web credential, and connects that user; each constructor then waits until the service has the
 * credential loaded. The native messaging host is spoken to with frames made of a 4-byte length
 * and a JSON body whose "data" field is itself a JSON string. The monitor tests watch the
 * monitor's log from its length before the run, and watch for a marker file that the configured
 * app creates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.Cryptography;
using GateKeeper.DataService.Windows;
using GateKeeper.DBSecure.Models;
using GateKeeper.Service.Tests;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GateKeeper.DataService.Tests
{
    /// <summary>
    /// The clients' way to the running service (021's static APICalls and its events) and the console programs
    /// that use it (025 native messaging, 024 monitor, 006's example), each against the service started in this process.
    /// </summary>
    [Collection("service")]
    public class ClientTests
    {
        /// <summary>
        /// Stored only as a hash on the token; the native messaging tests send it to verify-pin.
        /// </summary>
        private const string Pin = "2468";
        /// <summary>
        /// Together with the static _user, the lock makes Setup's one-time work happen once even
        /// though xUnit builds an instance per test.
        /// </summary>
        private static readonly object Gate = new object();
        private static GKUser _user;

        public ClientTests(ServiceFixture service)
        {
            lock (Gate)
                Setup(service);
            // Each test begins with the user connected and the credential loaded.
            ServiceFixture.Wait(() => service.Manager.CurrentUser?.Credentials?.Count == 1, 10000);
        }

        private static void Setup(ServiceFixture service)
        {
            // A stored user means Setup has already run.
            if (_user != null)
                return;
            // The programs below run under mono, a process the pipe trusts only through this list.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(ServiceFixture.ConfigKey))
                key.SetValue("PipeTrustAuthHosts", new[] { Process.GetCurrentProcess().MainModule.FileName });

            // Registration goes through the hub; the user, token and credential are put in the store as it would leave them.
            var user = new GKUser { Name = "Ada Tester", Email = "ada@localhost" };
            // The PIN is stored as a hash and expires a year ahead, so it stays valid through the
            // run.
            user.Devices.Add(new GKDevice { Type = DeviceType.BluetoothToken, DeviceID = ServiceFixture.Chain, SerialNumber = "GK-0001", PINHash = CommonUtilities.ComputeHash(Pin), PINExpireTime = DateTime.Now.AddYears(1) });
            // The password is stored encrypted, as the service expects, and read back in plain
            // text through DecryptCredential.
            user.Credentials.Add(new GKCredential { Type = CredentialType.Web, Username = "ada", Domain = "intranet", Password = CryptoService.Encrypt("s3cret") });
            Assert.True(service.Manager.DBAccessSecure.AddUserAsync(user).Result);
            _user = user;
            // Connecting right after storing leaves the user unlocked for every test.
            Unlock();
        }

        /// <summary>
        /// The logon screen's connect of the user's token, which the service reports as an unlock.
        /// </summary>
        private static void Unlock()
        {
            // IsLogin is set, as on the logon screen, and the ids chosen are the user's first
            // token and first credential.
            Result connect = APICalls.CPConnectUser(new CPConnectCredentialDto { UserID = _user.ID, DeviceID = _user.Devices[0].ID, CredentialID = _user.Credentials[0].ID, IsLogin = true }).Result;
            Assert.True(connect.Succeeded, connect.ErrorMessage);
        }

        private static Process Start(string program, string folder = null)
        {
            // Runs the named program with mono from the test assembly's folder, in the service
            // directory unless another folder is given.
            var info = new ProcessStartInfo("mono", Path.Combine(Path.GetDirectoryName(typeof(ClientTests).Assembly.Location), program))
            {
                // Shell execution must be off for the standard streams to be redirected.
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = folder ?? ServiceFixture.Dir,
            };
            // Lets Mono resolve Windows-style paths in the child programs.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Gives the child the same Mono registry location as this process, so it sees the
            // trust list written in Setup.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            return Process.Start(info);
        }

        [Fact]
        public void StaticApiCallsReachTheirRoutesWithCommonResults()
        {
            // Checks GetUser against the stored user's id and name.
            Result<ConnectedUser> user = APICalls.GetUser().Result;
            Assert.True(user.Succeeded, user.ErrorMessage);
            Assert.Equal(_user.ID, user.Data.UserID);
            Assert.Equal("Ada Tester", user.Data.UserName);

            Result<Credential> secret = APICalls.DecryptCredential(_user.Credentials[0].ID).Result;
            Assert.Equal("s3cret", secret.Data.Password);

            // A random id matches no credential, so the result carries NotFound and a fixed
            // message instead of data.
            Result<Credential> missing = APICalls.DecryptCredential(Guid.NewGuid()).Result;
            Assert.False(missing.Succeeded);
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.Equal("Credential not found", missing.ErrorMessage);
        }

        [Fact]
        public void DispatcherRaisesApplicationsUpdatedAfterAnAppIsAdded()
        {
            // Hands the event's list from the dispatcher's thread to the waiting test.
            var seen = new TaskCompletionSource<List<Applications>>();
            Action<Result<List<Applications>>> handler = e =>
            {
                // The app is added as "GK-Test-App" but looked for as "gk-test-app", so the test
                // expects the list to hold the name in lower case.
                if (e.Data.Any(a => a.Value == "gk-test-app"))
                    seen.TrySetResult(e.Data);
            };
            // The handler is attached before subscribing, so an event raised right after the
            // subscription is not missed.
            EventsDispatcher.ApplicationsUpdated += handler;
            try
            {
                Assert.True(EventsSubscriber.SubscribeAsync("ApplicationsUpdated").Result.Succeeded);
                Assert.True(APICalls.AddApp("GK-Test-App", AppFilterType.Executable).Result.Succeeded);
                // Waits up to 20 s for an update that includes the new app.
                Assert.True(seen.Task.Wait(20000), "no ApplicationsUpdated with the new app");
            }
            finally
            {
                // The dispatcher's event is static, so the handler is removed to keep it from
                // outliving the test.
                EventsDispatcher.ApplicationsUpdated -= handler;
            }
        }

        private static JObject Ask(Process host, string text, object query = null)
        {
            // The query is serialized to a JSON string and nested inside the message as a string;
            // with no query the field is null.
            var message = new JObject { ["text"] = text, ["query"] = query == null ? null : JObject.FromObject(query).ToString() };
            var bytes = Encoding.UTF8.GetBytes(message.ToString());
            var stdin = host.StandardInput.BaseStream;
            // The length prefix is the byte count of the UTF-8 body, written by BitConverter in
            // the machine's byte order.
            stdin.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            stdin.Write(bytes, 0, bytes.Length);
            stdin.Flush();

            var stdout = host.StandardOutput.BaseStream;
            // Reads the 4-byte length first, then exactly that many bytes of answer.
            var answer = new byte[BitConverter.ToInt32(ReadExactly(stdout, 4), 0)];
            answer = ReadExactly(stdout, answer.Length);
            // The answer's "data" field is a JSON string, so it is parsed a second time to get the
            // result object.
            return JObject.Parse(JObject.Parse(Encoding.UTF8.GetString(answer))["data"].Value<string>());
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            // Loops because Read may return fewer bytes than asked; a zero read means the stream
            // ended early, and the assertion fails instead of looping forever.
            for (int read = 0, n; read < count; read += n)
                Assert.NotEqual(0, n = stream.Read(buffer, read, count - read));
            return buffer;
        }

        [Fact]
        public void NativeMessagingHostAnswersFramedCommands()
        {
            using (var host = Start("GateKeeper.NativeMessaging.Windows.exe"))
            {
                // A well-formed id gives back the stored credential's plain password and username.
                var secret = Ask(host, "decrypt-credential", new { id = _user.Credentials[0].ID.ToString() });
                Assert.True(secret["succeeded"].Value<bool>(), secret.ToString());
                Assert.Equal("s3cret", secret["data"]["password"].Value<string>());
                Assert.Equal("ada", secret["data"]["username"].Value<string>());

                // A wrong PIN gives a failed result with the service's message.
                var wrong = Ask(host, "verify-pin", new { pin = "0000" });
                Assert.False(wrong["succeeded"].Value<bool>());
                Assert.Equal("Incorrect PIN or OTP Code", wrong["errorMessage"].Value<string>());

                // An id that is not a Guid gives an "error" field instead of a result.
                Assert.Equal("Invalid credential ID format", Ask(host, "decrypt-credential", new { id = "42" })["error"].Value<string>());

                // The token the host returns for the right PIN must equal what APICalls returns
                // for the same PIN.
                var token = Ask(host, "verify-pin", new { pin = Pin });
                Assert.Equal(APICalls.VerifyPin(Pin).Result.Data, token["data"].Value<string>());

                // Closing standard input ends the host's read loop; it must then exit within 90 s.
                host.StandardInput.Close();
                Assert.True(host.WaitForExit(90000));
            }
        }

        [Fact]
        public void NativeMessagingHostAnswersTwoFramesSentTogether()
        {
            using (var host = Start("GateKeeper.NativeMessaging.Windows.exe"))
            {
                // Both frames arrive before the first answer; the first holds non-ASCII text, so its byte length exceeds its characters.
                var stdin = host.StandardInput.BaseStream;
                // "0000é" is 5 characters but 6 UTF-8 bytes, since é takes two, so a host that
                // read the prefix as a character count would split the second frame wrongly.
                foreach (var pin in new[] { "0000é", "0000" })
                {
                    var bytes = Encoding.UTF8.GetBytes(new JObject { ["text"] = "verify-pin", ["query"] = new JObject { ["pin"] = pin }.ToString() }.ToString());
                    stdin.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                    stdin.Write(bytes, 0, bytes.Length);
                }
                // Input is closed right after both frames, before any answer is read.
                host.StandardInput.Close();

                var stdout = host.StandardOutput.BaseStream;
                for (int i = 0; i < 2; i++)
                {
                    // Each answer is a separate frame, and both report the wrong PIN.
                    var answer = ReadExactly(stdout, BitConverter.ToInt32(ReadExactly(stdout, 4), 0));
                    Assert.Equal("Incorrect PIN or OTP Code", JObject.Parse(JObject.Parse(Encoding.UTF8.GetString(answer))["data"].Value<string>())["errorMessage"].Value<string>());
                }
                // No wait for the exit here: ending on the closed input is the case above, and under Mono a process
                // whose last thread-pool task has just ended may take up to a minute to shut down.
            }
        }

        private static string LogSince(string path, long offset)
        {
            // A log that does not exist yet counts as empty.
            if (!File.Exists(path))
                return "";
            // FileShare.ReadWrite lets the file be opened while the monitor still has it open for
            // writing.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Min keeps the position inside the file if the log has become shorter than the
                // saved offset.
                file.Position = Math.Min(offset, file.Length);
                return new StreamReader(file).ReadToEnd();
            }
        }

        [Fact]
        public void MonitorStartsTheConfiguredAppOnUnlock()
        {
            string folder = Path.Combine(ServiceFixture.Dir, "monitor");
            // The script creates the file named by its first argument, and monitor.json passes the
            // marker path as that argument.
            string app = Path.Combine(folder, "app.sh"), started = Path.Combine(folder, "started");
            Directory.CreateDirectory(folder);
            File.WriteAllText(app, "#!/bin/sh\ntouch \"$1\"\n");
            // The script must be executable for the monitor to start it.
            Process.Start("chmod", "+x " + app).WaitForExit();
            File.WriteAllText(Path.Combine(folder, "monitor.json"), new JObject { ["Apps"] = new JArray(new JObject { ["Name"] = app, ["Arguments"] = started }) }.ToString());

            // The monitor starts before anyone is connected; the user's unlock then restarts its apps.
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper", "monitorlog-" + Environment.UserName + ".txt");
            // Only log lines written after this length are searched, so an earlier run's
            // "Connected Local API" line does not count.
            long logStart = File.Exists(log) ? new FileInfo(log).Length : 0;
            // The monitor must start with no user connected, so the unlock below is a change it
            // can see.
            Assert.True(APICalls.CPDisconnectUser().Result.Succeeded);
            using (var monitor = Start("GateKeeper.Monitor.Windows.exe", folder))
            {
                try
                {
                    // Once connected it polls for unlocks and reads the current user (none).
                    ServiceFixture.Wait(() => LogSince(log, logStart).Contains("Connected Local API"), 15000);
                    // A short pause so the monitor's first read of the current user happens before
                    // the unlock.
                    System.Threading.Thread.Sleep(500);
                    // The monitor is still running, so a missing marker later cannot be caused by
                    // an early exit.
                    Assert.False(monitor.HasExited);
                    // The unlock makes the monitor start its configured app, which creates the
                    // marker file.
                    Unlock();
                    ServiceFixture.Wait(() => File.Exists(started), 10000);
                }
                finally
                {
                    // The monitor keeps polling and does not exit on its own, so it is killed in
                    // finally.
                    monitor.Kill();
                }
            }
        }

        [Fact]
        public void MonitorClearsTheBrowserCookiesOfTheUsersOwnProfileOnUnlock()
        {
            // A browser app in monitor.json; the user's profile folders (XDG_DATA_HOME under Mono) hold its cookie store.
            string folder = Path.Combine(ServiceFixture.Dir, "monitor-cookies"), profile = Path.Combine(folder, "profile");
            // The fake browser app creates the marker, and the cookie file sits under the
            // browser's default profile inside the test profile folder.
            string app = Path.Combine(folder, "chrome.sh"), started = Path.Combine(folder, "started");
            string cookies = Path.Combine(profile, "Google", "Chrome", "User Data", "Default", "Network", "Cookies");
            Directory.CreateDirectory(Path.GetDirectoryName(cookies));
            // Non-empty content, so a length of zero later shows the monitor emptied the file.
            File.WriteAllText(cookies, "session=old-user");
            File.WriteAllText(app, "#!/bin/sh\ntouch \"$1\"\n");
            Process.Start("chmod", "+x " + app).WaitForExit();
            File.WriteAllText(Path.Combine(folder, "monitor.json"), new JObject { ["Apps"] = new JArray(new JObject { ["Name"] = app, ["Arguments"] = started }) }.ToString());

            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper", "monitorlog-" + Environment.UserName + ".txt");
            long logStart = File.Exists(log) ? new FileInfo(log).Length : 0;
            Assert.True(APICalls.CPDisconnectUser().Result.Succeeded);
            string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Set only around the start so the child inherits the test profile; the finally block
            // restores this process's value for the other tests.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", profile);
            Process monitor;
            try { monitor = Start("GateKeeper.Monitor.Windows.exe", folder); }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg); }
            using (monitor)
            {
                try
                {
                    // After connecting, it reads the current user (none) before the unlock.
                    ServiceFixture.Wait(() => LogSince(log, logStart).Contains("Connected Local API"), 15000);
                    // A longer pause than in the test above before the unlock.
                    System.Threading.Thread.Sleep(1000);
                    Unlock();
                    ServiceFixture.Wait(() => File.Exists(started), 15000);
                    // The marker shows the app was started; FileInfo.Length throws if the file is
                    // gone, so a length of 0 shows it was emptied, not deleted.
                    Assert.Equal(0, new FileInfo(cookies).Length);
                }
                finally
                {
                    monitor.Kill();
                }
            }
        }

        private static string Last(string title, List<LockUnlockEvents> events)
        {
            // Takes the newest event and formats it as the example program prints it; with no
            // events the line reads "none", and a null user leaves the name blank.
            var last = events.OrderByDescending(e => e.Time).FirstOrDefault();
            return last == null ? title + ": none" : $"{title}: {last.Time:yyyy-MM-dd HH:mm:ss} {last.User?.DisplayName}";
        }

        [Fact]
        public void ExamplePrintsWhatTheServiceHolds()
        {
            // The user's unlock (the connect made for these tests) is recorded apart from the connect itself.
            ServiceFixture.Wait(() => APICalls.GetUnlockEvents().Result.Data.Count > 0, 10000);
            using (var example = Start("ApiExample.exe"))
            {
                // All output is read before waiting, so the child cannot block on a full output
                // pipe.
                string output = example.StandardOutput.ReadToEnd();
                Assert.True(example.WaitForExit(10000));
                Assert.Equal(0, example.ExitCode);

                // The expected lines are built from the same API calls the example makes.
                var nearby = APICalls.NearbyUsers().Result.Data;
                Assert.Contains("Nearby users: " + nearby.Count, output);
                Assert.All(nearby, u => Assert.Contains(u.DisplayName + " <" + u.Email + "> token " + u.DeviceAddress, output));
                Assert.Contains(Last("Last lock", APICalls.GetLockEvents().Result.Data), output);
                string unlock = Last("Last unlock", APICalls.GetUnlockEvents().Result.Data);
                // The last unlock must belong to the test user, from the connect Setup made.
                Assert.EndsWith(" Ada Tester", unlock);
                Assert.Contains(unlock, output);
            }
        }
    }
}
