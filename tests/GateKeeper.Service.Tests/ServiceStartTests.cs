using GateKeeper.Common;
using Xunit;

namespace GateKeeper.Service.Tests
{
    [Collection("service")]
    public class ServiceStartTests
    {
        private readonly ServiceFixture _service;

        public ServiceStartTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void PipeClientGetsPingAndClientStatus()
        {
            Assert.True(GateKeeper.Transport.NamedPipeClient.Ping().GetAwaiter().GetResult().Succeeded);

            var status = ServiceFixture.Call<ClientStatus>("GetClientStatus");
            Assert.True(status.Succeeded, status.ErrorMessage);
            // The status names the machine the service runs on, which is this process's machine.
            Assert.Equal(System.Environment.MachineName, status.Data.ComputerName);
            // No hub listens at the configured address, so the service must not report itself
            // connected.
            Assert.NotEqual(ServerStatus.Connected, status.Data.ServerStatus);
        }
    }
}
