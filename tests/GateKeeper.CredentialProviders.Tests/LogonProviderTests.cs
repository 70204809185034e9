using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CredProvider.NET.Interop2;
using GateKeeper.CredentialProviderCommon.Windows;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderLogon.Windows;
using Xunit;
using Xunit.Abstractions;

namespace GateKeeper.CredentialProviders.Tests
{
    /// <summary>
    /// The logon provider (019) as far as it runs without WPF: its window (020) does not open here, and the window's
    /// part, handing the chosen credential to the bridge, is played by the test. The provider disconnects the user at
    /// each start, so these run with the other jobs against the service.
    /// </summary>
    [Collection("service")]
    public class LogonProviderTests
    {
        /// <summary>
        /// Only serializations carrying this id are intercepted. The second id used below differs
        /// in its last digit.
        /// </summary>
        private const string OwnClsid = "b84ca702-35a8-4e67-8d2a-6c2807b297d4";
        private readonly ITestOutputHelper _output;

        public LogonProviderTests(ITestOutputHelper output)
        {
            _output = output;
        }

        /// <summary>
        /// The commands become the host's script, one per line; everything the host wrote is
        /// returned.
        /// </summary>
        private string Run(_CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario, params string[] commands)
        {
            var output = new StringWriter();
            // The host writes through the synchronized wrapper, which SleepUntil locks to read a
            // whole write.
            Run(scenario, output, TextWriter.Synchronized(output), new StringReader(string.Join("\n", commands)));
            return output.ToString();
        }

        private void Run(_CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario, StringWriter output, TextWriter synchronized, TextReader commands)
        {
            new Stubs.LogonUI.LogonUI(new GKCP(), synchronized).Run(scenario, commands);
            // The host's output goes to the test log, so a failure shows what the provider did.
            _output.WriteLine(output.ToString());
        }

        /// <summary>
        /// Sleeps in short steps until the host's output shows the text (30 s at most). The synchronized writer
        /// locks itself while it writes.
        /// </summary>
        private sealed class SleepUntil : TextReader
        {
            private readonly StringWriter _shown;
            private readonly TextWriter _writer;
            private readonly string _text;
            private readonly DateTime _end = DateTime.Now.AddSeconds(30);

            public SleepUntil(StringWriter shown, TextWriter writer, string text)
            {
                _shown = shown;
                _writer = writer;
                _text = text;
            }

            public override string ReadLine()
            {
                // Returning null ends the script. Until the text appears, the host is told to
                // sleep 200 ms. After 30 s the script ends anyway, and the asserts then fail.
                lock (_writer)
                    return _shown.ToString().Contains(_text) || DateTime.Now > _end ? null : "sleep 200";
            }
        }

        [Fact]
        public void Logon_ShowsTheTile_DisconnectsTheUser_AndHoldsTheLogonUntilTheWindowHasCredentials()
        {
            var output = new StringWriter();
            var synchronized = TextWriter.Synchronized(output);
            // The host keeps running until DisconnectUser has reported, so its result is in the
            // output below.
            Run(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, output, synchronized, new SleepUntil(output, synchronized, "DisconnectUser completed::Result="));
            string shown = output.ToString();
            Assert.Contains("page CredentialPage: 2 fields, credential 1 of 1, auto-logon 1", shown);
            Assert.Contains("[0] TILE_IMAGE \"GATEKEEPER LOGIN\" = \"(image)\"", shown);
            Assert.Contains("[1] COMMAND_LINK \"Launch GateKeeper Login\" = \"Launch GateKeeper Login\"", shown);
            // Auto-logon asks for the credential at once: without one from the window the logon stays open.
            Assert.Contains("GetSerialization = S_OK: CPGSR_NO_CREDENTIAL_NOT_FINISHED", shown);
            Assert.Contains("DisconnectUser completed::Result=", shown);

            // The credential UI scenario is refused with this code.
            Assert.Contains("SetUsageScenario(CPUS_CREDUI) = 0x80004001", Run(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI));
        }

        [Fact]
        public void SetSerialization_InterceptsOnlyItsOwnCredentialsInARemoteSession()
        {
            // The variable is process-wide, so it is put back whatever happens.
            string ssh = Environment.GetEnvironmentVariable("SSH_CONNECTION");
            try
            {
                // With SSH_CONNECTION set, the session counts as remote.
                Environment.SetEnvironmentVariable("SSH_CONNECTION", "127.0.0.1 40000 127.0.0.1 22");
                string remote = Run(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION,
                    "serialize " + OwnClsid + " alice", "serialize b84ca702-35a8-4e67-8d2a-6c2807b297d3 alice");
                // The output is split at each echoed command; calls[0] is what came before the
                // first one.
                string[] calls = remote.Split(new[] { "> serialize " }, StringSplitOptions.None);
                Assert.Contains("Intercepting incoming credentials.", calls[1]);
                Assert.Contains("SetSerialization = S_OK", calls[1]);
                Assert.Contains("Not intercepting incoming credentials.", calls[2]);
                Assert.Contains("SetSerialization = 0x80004001", calls[2]);

                // In a local session even the provider's own credentials are not intercepted.
                Environment.SetEnvironmentVariable("SSH_CONNECTION", null);
                string local = Run(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, "serialize " + OwnClsid + " alice");
                Assert.Contains("Not intercepting incoming credentials.", local);
                Assert.Contains("SetSerialization = 0x80004001", local);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SSH_CONNECTION", ssh);
            }
        }

        [Fact]
        public void Bridge_SubmittedCredentialsOpenTheGate_AndTheLogonResultReachesTheWindow()
        {
            var provider = new GKCP();
            var events = new ProviderEvents();
            Assert.Equal(0, provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0));
            // The context 7 comes back through CredentialsChanged, which proves the provider
            // raised that event.
            provider.Advise(events, 7);
            provider.GetCredentialAt(0, out var page);
            // The bridge that the page hands to its window.
            var bridge = (CredentialProviderBridge)typeof(GKCP).GetField("_bridge", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(provider);
            var results = new BlockingCollection<LoginResultResponse>();
            var connected = new ManualResetEventSlim();
            // The test takes the window's place in handling results and connect requests.
            bridge.OnLoginResultAction = results.Add;
            bridge.OnConnectUserAction = () =>
            {
                connected.Set();
                return Task.CompletedTask;
            };
            try
            {
                page.GetSerialization(out var response, out _, out _, out _);
                Assert.Equal(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED, response);

                // The Changed check follows with no wait, so the test expects CredentialsChanged
                // before SubmitCredentials returns.
                bridge.SubmitCredentials("alice", Environment.MachineName, "Alice-pw");
                Assert.Equal(7UL, events.Changed);
                page.GetSerialization(out response, out _, out _, out _);
                Assert.NotEqual(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED, response);
                // credui.dll is not here: packing fails, and the window is told.
                Assert.True(results.TryTake(out var result, 5000));
                Assert.Equal(LoginResult.Incomplete, result.LoginResult);

                page.ReportResult(0, 0, out _, out _);
                Assert.True(results.TryTake(out result, 5000));
                Assert.Equal(LoginResult.Success, result.LoginResult);
                Assert.True(connected.Wait(5000));

                // Reset so that a connect during the failed result would be seen.
                connected.Reset();
                // A failing status must reach the window as InvalidCredential, with this message
                // and no connect.
                page.ReportResult(unchecked((int)0xC000006D), 0, out _, out _);
                Assert.True(results.TryTake(out result, 5000));
                Assert.Equal(LoginResult.InvalidCredential, result.LoginResult);
                Assert.Equal("The user name or password is incorrect.", result.Message);
                Assert.False(connected.Wait(1000));
            }
            finally
            {
                // Always unadvised, so the provider keeps no reference to the test's events.
                provider.UnAdvise();
            }
        }

        private sealed class ProviderEvents : ICredentialProviderEvents
        {
            /// <summary>
            /// Holds the context of the last CredentialsChanged call.
            /// </summary>
            public ulong Changed;

            public int CredentialsChanged(ulong upAdviseContext)
            {
                Changed = upAdviseContext;
                return 0;
            }
        }
    }
}
