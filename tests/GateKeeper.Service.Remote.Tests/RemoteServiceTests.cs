using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace GateKeeper.Service.Remote.Tests
{
    public class RemoteServiceTests
    {
        [Fact]
        public void WithTheClientMachinesServiceDown_CallsAnswerAnError()
        {
            // No GateKeeper service runs here: the handshake and every relayed call find no one.
            using (var remote = new RemoteHost("127.0.0.1", 12197))
            {
                Assert.Equal(HttpStatusCode.Unauthorized, remote.GetUserToken("2468").StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, remote.FindCredentials("2468").StatusCode);
            }
        }

        [Fact]
        public void WithItsPortBusyAtStart_TheServerStartsAgainLater()
        {
            // The port is held until the service has tried it; the server's restart comes 30 seconds after its failure.
            var busy = new TcpListener(IPAddress.Any, 12193);
            busy.Start();
            Task.Delay(10000).ContinueWith(t => busy.Stop());
            // The host waits until the service serves.
            using (new RemoteHost("127.0.0.1", 12193, 60))
            {
            }
        }
    }
}
