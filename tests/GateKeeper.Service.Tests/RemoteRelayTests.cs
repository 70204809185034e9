using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.Service.Remote.Tests;
using Newtonsoft.Json;
using Xunit;

namespace GateKeeper.Service.Tests
{
    /// <summary>
    /// The remote host's service (041) beside this service, which plays the RDP client machine's: each HTTP call to
    /// 041 is relayed to it after the handshake.
    /// </summary>
    [Collection("service")]
    public class RemoteRelayTests
    {
        public RemoteRelayTests(ServiceFixture service)
        {
        }

        [Fact]
        public void CallsToTheRemoteHost_AreAnsweredByTheClientMachinesService()
        {
            var alice = Users.Connect();
            using (var remote = new RemoteHost("127.0.0.1", 12195))
            {
                // The session's user proves the PIN to the client's service and gets its user token back.
                HttpResponseMessage answer = null;
                ServiceFixture.Wait(() => (answer = remote.GetUserToken(Users.Pin)).StatusCode == HttpStatusCode.OK, 10000);
                var token = JsonConvert.DeserializeObject<Guid>(answer.Content.ReadAsStringAsync().Result);
                Assert.Equal(alice.Token, token);

                var user = JsonConvert.DeserializeObject<ConnectedUser>(RemoteHost.Http.GetStringAsync($"{remote.Api}/UserSettings/GetCurrentUser?token={token}").Result);
                Assert.Equal((alice.UserID, "Alice"), (user.UserID, user.UserName));
                Assert.Equal(HttpStatusCode.Unauthorized, RemoteHost.Http.GetAsync($"{remote.Api}/UserSettings/GetCurrentUser?token={Guid.NewGuid()}").Result.StatusCode);

                var found = JsonConvert.DeserializeObject<CPFindCredentialsResponse>(remote.FindCredentials(Users.Pin).Content.ReadAsStringAsync().Result);
                var credential = found.Credentials.Single();
                Assert.Equal(("Alice", "alice", "Alice-pw"), (credential.DisplayName, credential.Credential.UserName, credential.Credential.Password));

                // Text outside ASCII crosses the relay both ways intact.
                var filter = new StringContent(JsonConvert.SerializeObject(new { Value = "café.exe", Type = 0 }), Encoding.UTF8, "application/json");
                Assert.Equal(HttpStatusCode.OK, RemoteHost.Http.PutAsync($"{remote.Api}/Applications/AddAppFilter?token={token}", filter).Result.StatusCode);
                Assert.Contains("\"café.exe\"", RemoteHost.Http.GetStringAsync($"{remote.Api}/Applications/GetAppFilter?token={token}").Result);
            }
        }

        [Fact]
        public void BulkExportAndShareThroughTheRemoteHost_ReachTheSelectedCredentials()
        {
            var alice = Users.Connect();
            var web = new Credential { ID = Guid.NewGuid(), Type = CredentialType.Web, Username = "alice@web", Domain = "web.example" };
            alice.Credentials.Add(web);
            try
            {
                using (var remote = new RemoteHost("127.0.0.1", 12197))
                {
                    HttpResponseMessage answer = null;
                    ServiceFixture.Wait(() => (answer = remote.GetUserToken(Users.Pin)).StatusCode == HttpStatusCode.OK, 10000);
                    var token = JsonConvert.DeserializeObject<Guid>(answer.Content.ReadAsStringAsync().Result);

                    var selected = new StringContent(JsonConvert.SerializeObject(new { Ids = new[] { alice.Credentials[0].ID } }), Encoding.UTF8, "application/json");
                    var export = RemoteHost.Http.PostAsync($"{remote.Api}/Credentials/ExportCredentialsInBulk?pin={Users.Pin}&token={token}", selected).Result;
                    var exported = JsonConvert.DeserializeObject<List<UpdateCredentialDto>>(export.Content.ReadAsStringAsync().Result).Single();
                    Assert.Equal(("alice", "Alice-pw"), (exported.Username, exported.Password));

                    // A share's credential and users arrive too; with no hub here, the hub's part answers 503.
                    var users = new StringContent(JsonConvert.SerializeObject(new { Ids = new[] { Guid.NewGuid() } }), Encoding.UTF8, "application/json");
                    var share = RemoteHost.Http.PostAsync($"{remote.Api}/Credentials/ShareCredential?id={web.ID}&token={token}", users).Result;
                    Assert.Equal(HttpStatusCode.ServiceUnavailable, share.StatusCode);
                }
            }
            finally
            {
                alice.Credentials.Remove(web);
            }
        }
    }
}
