using System.Net.Http.Json;
using GateKeeper.RemoteManagement.Windows;
using GateKeeper.Stubs.HubRpc;
using GateKeeperHub.RPC.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace GateKeeper.RemoteManagement.Tests;

/// <summary>
/// The hub stand-in on a free port, and the agent started as Program starts it, in the
/// standalone configuration (appsettings.Standalone.json) pointed at that port.
/// </summary>
public sealed class AgentFixture : IAsyncLifetime
{
    public static readonly Guid AgentId = Guid.Parse("e9249002-917a-4eb9-8872-051706cc143f");
    private readonly string _dataFile = Path.Combine(AppContext.BaseDirectory, "hub-rpc.json");
    private WebApplication _standIn = null!;
    private int _port;

    public HttpClient Hub { get; private set; } = null!;
    public IHost Agent { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _standIn = StandIn.Build(_dataFile, 0);
        await _standIn.StartAsync();
        var url = _standIn.Urls.First();
        _port = new Uri(url).Port;
        Hub = new HttpClient { BaseAddress = new Uri(url) };
        Agent = Program.CreateHostBuilder(new[] { "--environment", "Standalone", "--Hub:BaseUrl", url }).Build();
        await Agent.StartAsync();
        await WaitForAgent(TimeSpan.FromSeconds(30));
    }

    public async Task DisposeAsync()
    {
        await Agent.StopAsync(TimeSpan.FromSeconds(5));
        await _standIn.StopAsync();
    }

    /// <summary>
    /// Stops the stand-in and starts a new one on the same port, as a hub restart does.
    /// </summary>
    public async Task RestartHub()
    {
        await _standIn.StopAsync();
        await _standIn.DisposeAsync();
        _standIn = StandIn.Build(_dataFile, _port);
        await _standIn.StartAsync();
    }

    public async Task<List<ConnectedAgent>> ConnectedAgents()
    {
        return (await Hub.GetFromJsonAsync<List<ConnectedAgent>>("/standin/agents"))!;
    }

    public async Task<ConnectedAgent> WaitForAgent(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (true)
        {
            var agent = (await ConnectedAgents()).FirstOrDefault(a => a.AgentId == AgentId);
            if (agent != null || DateTime.UtcNow > until) return agent!;
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// The hub sends the request to the agent and returns its answer.
    /// </summary>
    public async Task<ClientResponse> Send(RequestType requestType, Dictionary<string, string>? args = null)
    {
        var response = await Hub.PostAsJsonAsync($"/standin/agents/{AgentId}/requests", new { RequestType = requestType.ToString(), Args = args ?? new() });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<ClientResponse>())!;
    }

    public async Task SetRpcAvailable(int status, float retryAfter)
    {
        (await Hub.PutAsJsonAsync("/standin/rpcavailable", new RpcAvailability(status, retryAfter))).EnsureSuccessStatusCode();
    }
}
