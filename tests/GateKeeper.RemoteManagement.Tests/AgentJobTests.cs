using System.Diagnostics;
using System.Net.Http.Json;
using GateKeeper.RemoteManagement.Windows.Helpers;
using GateKeeper.Stubs.HubRpc;
using GateKeeperHub.RPC.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Process = GateKeeperHub.RPC.Models.Process;

namespace GateKeeper.RemoteManagement.Tests;

public class AgentJobTests : IClassFixture<AgentFixture>
{
    private readonly AgentFixture _fixture;

    public AgentJobTests(AgentFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task AgentGetsItsSignedTokenAndConnectsFromTheRouteProbeAddress()
    {
        // The stand-in issues the JWT only for a request signed with the agent's key, and takes
        // the connection only with that JWT.
        var agent = await _fixture.WaitForAgent(TimeSpan.FromSeconds(30));

        Assert.NotNull(agent);
        // The agent runs on the same machine, so its address is loopback.
        Assert.Equal("127.0.0.1", agent.IpAddress);
    }

    [Fact]
    public async Task AgentReconnectsAfterTheHubRestarts()
    {
        var before = await _fixture.WaitForAgent(TimeSpan.FromSeconds(30));

        await _fixture.RestartHub();
        var after = await _fixture.WaitForAgent(TimeSpan.FromSeconds(60));

        Assert.NotNull(after);
        // A new ConnectionId shows a fresh connection rather than the old one surviving.
        Assert.NotEqual(before.ConnectionId, after.ConnectionId);
    }

    [Fact]
    public async Task GetProcessesListsAProcessTheTestStarted()
    {
        using var sleep = System.Diagnostics.Process.Start("sleep", "60");
        try
        {
            var response = await _fixture.Send(RequestType.GetProcesses);

            var processes = JsonConvert.DeserializeObject<List<Process>>(response.Data)!;
            // Both the id and the name must match, so a different process reusing the id does not
            // pass.
            Assert.Contains(processes, p => p.ProcessId == sleep.Id && p.Name == "sleep");
        }
        finally
        {
            sleep.Kill();
        }
    }

    /// <summary>
    /// WMI has no answer off Windows: the request is still answered, with empty data.
    /// </summary>
    [Theory]
    [InlineData(RequestType.GetSystemInfo)]
    [InlineData(RequestType.GetServices)]
    public async Task WmiRequestsAnswerTheirErrorWithEmptyData(RequestType requestType)
    {
        var response = await _fixture.Send(requestType);

        Assert.NotEqual(Guid.Empty, response.RequestId);
        Assert.Equal(string.Empty, response.Data);
    }

    [Fact]
    public async Task TerminateProcessKillsOnlyTheProcessOfThatNameAndId()
    {
        using var sleep = System.Diagnostics.Process.Start("sleep", "60");
        try
        {
            // The id is right but the name is not, so nothing may be killed and Data is false.
            var otherName = await _fixture.Send(RequestType.TerminateProcess, new() { ["ProcessName"] = "bash", ["ProcessId"] = sleep.Id.ToString() });
            // response.Data is itself JSON, holding its own Data field.
            Assert.False(JObject.Parse(otherName.Data)["Data"]!.Value<bool>());
            Assert.False(sleep.HasExited);

            var response = await _fixture.Send(RequestType.TerminateProcess, new() { ["ProcessName"] = "sleep", ["ProcessId"] = sleep.Id.ToString() });

            Assert.True(JObject.Parse(response.Data)["Data"]!.Value<bool>());
            // The process may exit after the reply arrives, so the test waits up to 5 s.
            Assert.True(sleep.WaitForExit(5000));
        }
        finally
        {
            if (!sleep.HasExited) sleep.Kill();
        }
    }

    [Fact]
    public async Task RpcAvailableBacksOffOnTooManyRequests()
    {
        var connectionProvider = _fixture.Agent.Services.GetRequiredService<IConnectionProvider>();
        await _fixture.SetRpcAvailable(429, 1);
        try
        {
            // The wait is retryAfter plus 100 to 699 s, with no second request meanwhile.
            var backOff = connectionProvider.IsRpcAvailable();
            // 3 s is far below the shortest back-off, 1 + 100 = 101 s, so the call must still be
            // pending.
            await Task.Delay(TimeSpan.FromSeconds(3));

            Assert.False(backOff.IsCompleted);
            // One hit shows the agent did not retry during the wait.
            Assert.Equal(1, (await _fixture.Hub.GetFromJsonAsync<RpcAvailability>("/standin/rpcavailable"))!.Hits);
        }
        finally
        {
            // Reset in finally, so other tests in the class find the RPC available.
            await _fixture.SetRpcAvailable(202, 0);
        }

        Assert.True(await connectionProvider.IsRpcAvailable());
    }
}
