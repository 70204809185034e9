using System;
using GateKeeper.API;
using Xunit;

namespace GateKeeper.API.Tests
{
    // The SDK's own job test, against the service's real HTTP API, comes with the service.
    public class NoServiceTests
    {
        [Fact]
        public void ChannelReportsNoServiceAndThrowsItsOwnException()
        {
            using (var channel = new APIChannel())
            {
                Assert.False(channel.ServiceConnected);
                Assert.False(channel.ConnectAPI());
                Assert.Null(channel.ServiceVersion);

                var e = Assert.Throws<GKAPIException>(() => channel.NearbyUsers);
                Assert.Equal("NearbyUsers failed", e.Message);
                Assert.NotNull(e.InnerException);
                Assert.Throws<GKAPIException>(() => channel.FindCredentials("1234"));
                Assert.Throws<GKAPIException>(() => channel.LoginAny("1234"));
                Assert.Throws<GKAPIException>(() => channel.LockingEnabled);
            }
        }

        [Fact]
        public void ApiInfoNamesTheLibraryWithoutAService()
        {
            var info = new APIChannel().APIInfo;
            Assert.Equal("GateKeeper.API", info.Name);
            Assert.Equal("Local", info.AppType);
            Assert.True(Guid.TryParse(info.Id, out _));
            Assert.Equal("", info.AppVersion);
        }
    }
}
