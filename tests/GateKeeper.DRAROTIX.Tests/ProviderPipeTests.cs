using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Text;
using GateKeeper.Common;
using GateKeeper.DRAROTIX.Windows;
using Xunit;

namespace GateKeeper.DRAROTIX.Tests
{
    /// <summary>
    /// A credential provider's side of gknamedpipe: one request a connection, Int32 codes and counts,
    /// strings as a char count and UTF-16, GUIDs as 16 raw bytes.
    /// </summary>
    internal sealed class ProviderClient : IDisposable
    {
        /// <summary>
        /// "." is the local machine.
        /// </summary>
        private readonly NamedPipeClientStream _pipe = new NamedPipeClientStream(".", "gknamedpipe", PipeDirection.InOut);

        public ProviderClient(int request, params object[] values)
        {
            // Waits up to 5 s for the server to listen, then throws.
            _pipe.Connect(5000);
            var bytes = new MemoryStream();
            foreach (var value in new object[] { request }.Concat(values))
            {
                if (value is string s)
                {
                    // The count is in characters, not bytes: "2468" sends 4, then 8 bytes.
                    bytes.Write(BitConverter.GetBytes(s.Length), 0, 4);
                    bytes.Write(Encoding.Unicode.GetBytes(s), 0, s.Length * 2);
                }
                else
                {
                    // Every value that is not a string is unboxed as int, so enum values must be
                    // cast to int by the caller, or the unboxing throws.
                    bytes.Write(BitConverter.GetBytes((int)value), 0, 4);
                }
            }
            // The whole request goes out in one write.
            _pipe.Write(bytes.ToArray(), 0, (int)bytes.Length);
        }

        public byte[] Read(int count)
        {
            var buffer = new byte[count];
            // A pipe read may return fewer bytes than asked, so this loops; 0 means the server
            // closed the pipe.
            for (int read = 0; read < count;)
            {
                int n = _pipe.Read(buffer, read, count - read);
                Assert.True(n > 0, "the answer ended early");
                read += n;
            }
            return buffer;
        }

        public int Int() => BitConverter.ToInt32(Read(4), 0);
        public string String() => Encoding.Unicode.GetString(Read(Int() * 2));
        /// <summary>
        /// A flag of 1 comes before a present string; any other flag means the string is absent.
        /// </summary>
        public string Optional() => Int() == 1 ? String() : null;
        /// <summary>
        /// The 16 bytes are in the layout Guid.ToByteArray gives.
        /// </summary>
        public Guid Guid() => new Guid(Read(16));

        public void Dispose() => _pipe.Dispose();
    }

    public class ProviderPipeTests
    {
        /// <summary>
        /// The request code is the first Int32 of each request.
        /// </summary>
        private const int Ping = 0, FindCredentials = 1;

        [Fact]
        public void PingAndFindCredentials_AreAnsweredByTheHandlers()
        {
            var credential = new FindCredentialsResponseCredential
            {
                RequirePassword = true, DisplayName = "Alice Archer", Credential = new NetworkCredential("alice", "alice-pw", "."),
                CredentialID = System.Guid.NewGuid(), DeviceID = System.Guid.NewGuid(), UserID = System.Guid.NewGuid()
            };
            string asked = null;
            using (var manager = new Manager())
            {
                // The handlers record what they were given, so the test can check how the pipe
                // decoded the request.
                manager.OnPing = (session, lang) => { asked = $"ping {session} {lang}"; return new PingResponse { Show = true, VerifyCredential = true, LoginType = LoginType.LicenseWarn, Message = "Enter your PIN", LicenseMessage = "Licence ends soon" }; };
                manager.OnFindCredentials = (session, pin, background, usage) =>
                {
                    asked = $"find {session} {pin} {background} {usage}";
                    var found = new FindCredentialsResponse { SuperUser = true, Help = "Ask your administrator" };
                    if (pin == "2468")
                        found.Credentials.Add(credential);
                    return found;
                };
                manager.Start();

                using (var client = new ProviderClient(Ping, 2, 1033))
                {
                    // Five Int32s come first, the fourth being the login type, then two optional
                    // strings.
                    Assert.Equal(new[] { 1, 0, 0, (int)LoginType.LicenseWarn, 1 }, new[] { client.Int(), client.Int(), client.Int(), client.Int(), client.Int() });
                    Assert.Equal(("Enter your PIN", "Licence ends soon"), (client.Optional(), client.Optional()));
                }
                Assert.Equal("ping 2 1033", asked);

                // At once, as a provider does after the PIN: the next connection is served too.
                using (var client = new ProviderClient(FindCredentials, 2, "2468", 1, (int)UsageScenario.UnlockWorkstation))
                {
                    // PIN 2468 makes the handler return the credential. Its strings follow in the
                    // order display name, user, domain, password, then the three GUIDs.
                    Assert.Equal(1, client.Int());
                    Assert.Equal((1, 0), (client.Int(), client.Int()));
                    Assert.Equal(("Alice Archer", "alice", ".", "alice-pw"), (client.String(), client.String(), client.String(), client.String()));
                    Assert.Equal((credential.CredentialID, credential.DeviceID, credential.UserID), (client.Guid(), client.Guid(), client.Guid()));
                    Assert.Equal(1, client.Int());
                    // The first optional string is absent and the help text is present.
                    Assert.Equal((null, "Ask your administrator"), (client.Optional(), client.Optional()));
                }
                Assert.Equal("find 2 2468 True UnlockWorkstation", asked);
            }
        }

        [Fact]
        public void NoHandlerOrOverlongText_SendsTheEmptyAnswer()
        {
            using (var manager = new Manager())
            {
                // A 1024-character message makes the server send the empty ping answer instead.
                manager.OnPing = (session, lang) => new PingResponse { Show = true, Message = new string('x', 1024) };
                manager.Start();

                using (var client = new ProviderClient(Ping, 1, 1033))
                {
                    Assert.Equal(new[] { 1, 0, 0, 0, 0, 0, 0 }, new[] { client.Int(), client.Int(), client.Int(), client.Int(), client.Int(), client.Int(), client.Int() });
                }
                // With no FindCredentials handler set, the answer is four zero Int32s.
                using (var client = new ProviderClient(FindCredentials, 1, "2468", 0, (int)UsageScenario.Logon))
                {
                    Assert.Equal(new[] { 0, 0, 0, 0 }, new[] { client.Int(), client.Int(), client.Int(), client.Int() });
                }
            }
        }

        [Fact]
        public void BackToBackRequestsAreAllServed_AndStopThenStartServesAgain()
        {
            using (var manager = new Manager())
            {
                manager.OnPing = (session, lang) => new PingResponse { Show = true };
                // The second round checks that Start after Stop serves again.
                for (int round = 0; round < 2; round++)
                {
                    manager.Start();
                    // One request per connection, so each loop iteration opens a new pipe.
                    for (int request = 0; request < 50; request++)
                    {
                        using (var client = new ProviderClient(Ping, 1, 1033))
                        {
                            Assert.Equal(new[] { 1, 0, 0, 0, 0, 0, 0 }, new[] { client.Int(), client.Int(), client.Int(), client.Int(), client.Int(), client.Int(), client.Int() });
                        }
                    }
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    manager.Stop();
                    Assert.False(manager.IsStarted);
                    // Stop must return within 5 s even though the server is waiting for the next
                    // client.
                    Assert.True(watch.ElapsedMilliseconds < 5000, "Stop took " + watch.ElapsedMilliseconds + " ms");
                }
            }
        }
    }
}
