using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GateKeeper.Core;
using GateKeeper.Core.HubAccess;
using GateKeeper.DBSecure.Models;
using GateKeeper.Service.Tests;
using GateKeeper.Stubs.Hub;
using Xunit;

namespace GateKeeper.Hub.Tests
{
    [CollectionDefinition("hub")]
    public class HubCollection : ICollectionFixture<HubFixture>
    {
    }

    /// <summary>
    /// The hub stand-in with stubs/Hub/hub.json, provisioned into the service's registry, then the
    /// service itself (ServiceFixture), which takes its first sync round three seconds after start.
    /// </summary>
    public sealed class HubFixture : IDisposable
    {
        public static readonly Guid Alice = new Guid("a1a1a1a1-0000-4000-8000-000000000001");

        public readonly Stubs.Hub.Hub Hub;
        public readonly ServiceFixture Service;

        public HubFixture()
        {
            // Touching the fixture's folder runs its static constructor, which moves the registry.
            Directory.CreateDirectory(ServiceFixture.Dir);
            Hub = new Stubs.Hub.Hub(Path.Combine(Path.GetDirectoryName(typeof(HubFixture).Assembly.Location), "hub.json"));
            try
            {
                Hub.Provision();
                ServiceFixture.HubAddress = Hub.Address;
                Service = new ServiceFixture();
                ServiceFixture.Wait(() => LocalUser(Alice) != null, 30000);
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        public static GKUser LocalUser(Guid id) => Manager.Instance.DBAccessSecure.GetUserAsync(x => x.ID == id, true, true).Result;

        /// <summary>
        /// One call of a step that ServerSync's timers make (SyncComputer, PostLogs, PostScans).
        /// </summary>
        public static long Step(string name) =>
            ((Task<long>)typeof(ServerSync).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Manager.Instance.Server, new object[] { 0L })).Result;

        public static bool Heartbeat()
        {
            var helpers = typeof(ServerSync).GetField("_serverSyncHelpers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Manager.Instance.Server);
            return ((ServerSyncHelpers)helpers).Heartbeat().Result;
        }

        /// <summary>
        /// Connects Alice with her PIN over the pipe, unless she is connected.
        /// </summary>
        public static GateKeeper.Common.Result<object> ConnectAlice() =>
            Manager.Instance.CurrentUser?.UserID == Alice ? GateKeeper.Common.Result<object>.Success(null) : ServiceFixture.Call<object>("ConnectUser", new { pin = "1234" });

        public void Dispose()
        {
            Service?.Dispose();
            Hub.Dispose();
        }
    }
}
