using Microsoft.AspNetCore.SignalR.Client;using GateKeeperHub.RPC.Contracts;
namespace GateKeeper.RemoteManagement.Windows.Services{public interface IHubCommunicatorService{Task<(HubConnection, Guid, string)> StartConnectionAsync();Task StopConnectionAsync();event Action OnConnectionClosed;}}
