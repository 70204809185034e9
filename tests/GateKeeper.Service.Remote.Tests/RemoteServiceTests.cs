using System.Net;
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
    }
}
