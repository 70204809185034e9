// Stands in for the management hub's remote-management side, a server that commands other machines. The agent
// (035, GateKeeper.RemoteManagement.Windows) asks it for a JWT (POST /api/token, the request signed with the agent's
// RSA key, checked here with the public key of the data file), asks whether RPC is available
// (GET /hub/api/v4/server/rpcavailable) and connects to the SignalR hub /hub/rpc with the JWT. The hub sends it
// HubRequests ("RequestReceived") and takes its answers ("ClientResponseReceived") and install progress
// ("InstallationProgressReceived"). Whoever plays the hub's operator drives it over HTTP on the same port:
//   GET  /standin/agents                      the connected agents (AgentId, ConnectionId, IpAddress)
//   POST /standin/agents/{agentId}/requests   {"RequestType": "GetProcesses", "Args": {...}}: sends it, answers the
//                                             agent's ClientResponse (404 not connected, 504 no answer in 30 s)
//   GET/PUT /standin/rpcavailable             {"Status": 202, "RetryAfter": 0} what rpcavailable answers, and Hits
// Start: dotnet HubRpc.dll hub-rpc.json [port, default 3025]; it listens on 127.0.0.1 only; Ctrl+C stops it.
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using GateKeeperHub.RPC.Contracts;
using GateKeeperHub.RPC.Models;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;

namespace GateKeeper.Stubs.HubRpc;

/// <summary>
/// The data file: {"JwtKey": the key of the JWTs it issues (HMAC-SHA256), "Agents": [{"AgentId",
/// "Name", "ApiKey", "Secret", "PublicKey": the agent's RSA public key as XML}]}.
/// </summary>
public class HubData
{
    public string JwtKey { get; set; } = "";
    public List<AgentRecord> Agents { get; set; } = new();
}

public class AgentRecord
{
    public Guid AgentId { get; set; }
    public string Name { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string Secret { get; set; } = "";
    public string PublicKey { get; set; } = "";
}

public class TokenRequestBody
{
    public string? Name { get; set; }
    public string? IpAddress { get; set; }
    public string? MacAddress { get; set; }
    public string? OperatingSystem { get; set; }
    public string? ClientVersion { get; set; }
    public string? Secret { get; set; }
    public string? Signature { get; set; }
}

public record ConnectedAgent(Guid AgentId, string ConnectionId, string IpAddress);

public record RpcAvailability(int Status, float RetryAfter, int Hits = 0);

/// <summary>
/// What the hub knows at run time: connected agents, requests waiting for their answer, and the
/// rpcavailable answer.
/// </summary>
public class HubState
{
    public ConcurrentDictionary<string, ConnectedAgent> Agents { get; } = new();
    public ConcurrentDictionary<Guid, TaskCompletionSource<ClientResponse>> Pending { get; } = new();
    public RpcAvailability RpcAvailable { get; set; } = new(202, 0);
}

public class RpcHub : Hub
{
    private readonly HubState _state;

    public RpcHub(HubState state)
    {
        _state = state;
    }

    public override Task OnConnectedAsync()
    {
        var ipAddress = Context.GetHttpContext()?.Request.Headers["IpAddress"].ToString() ?? "";
        _state.Agents[Context.ConnectionId] = new ConnectedAgent(Guid.Parse(Context.UserIdentifier!), Context.ConnectionId, ipAddress);
        Console.WriteLine($"agent {Context.UserIdentifier} connected from {ipAddress} ({Context.ConnectionId})");
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        _state.Agents.TryRemove(Context.ConnectionId, out _);
        Console.WriteLine($"agent {Context.UserIdentifier} disconnected ({Context.ConnectionId})");
        return Task.CompletedTask;
    }

    public void ClientResponseReceived(Guid agentId, ClientResponse response)
    {
        if (_state.Pending.TryRemove(response.RequestId, out var pending))
        {
            pending.TrySetResult(response);
        }
    }

    public void InstallationProgressReceived(Guid agentId, Installation installation)
    {
        Console.WriteLine($"agent {agentId}: {installation?.Name}: {installation?.Message}");
    }
}

public static class StandIn
{
    public static void Main(string[] args)
    {
        var app = Build(args[0], args.Length > 1 ? int.Parse(args[1]) : 3025);
        app.Start();
        Console.WriteLine($"Hub RPC stand-in on {string.Join(", ", app.Urls)}");
        app.WaitForShutdown();
    }

    /// <summary>
    /// Port 0 takes a free port (read it from Urls once started).
    /// </summary>
    public static WebApplication Build(string dataFile, int port)
    {
        var data = JsonConvert.DeserializeObject<HubData>(File.ReadAllText(dataFile))!;
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<HubState>();
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        var app = builder.Build();
        var state = app.Services.GetRequiredService<HubState>();

        // The hub's SignalR side takes only the JWTs issued here (query access_token or Bearer).
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/hub/rpc"))
            {
                var token = context.Request.Query["access_token"].FirstOrDefault()
                    ?? context.Request.Headers.Authorization.FirstOrDefault()?.Replace("Bearer ", "");
                var agentId = ValidateJwt(data.JwtKey, token);
                if (agentId == null)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }

                context.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, agentId.ToString()!) }, "jwt"));
            }

            await next();
        });

        app.MapPost("/api/token", (HttpRequest request, TokenRequestBody body) =>
        {
            var apiKey = request.Headers["ApiKey"].ToString();
            if (data.Agents.All(a => a.ApiKey != apiKey)) return Results.StatusCode(StatusCodes.Status401Unauthorized);

            var agent = data.Agents.FirstOrDefault(a => a.ApiKey == apiKey && a.Secret == body.Secret);
            if (agent == null) return Results.StatusCode(StatusCodes.Status428PreconditionRequired);

            // The same six fields, in the same order and form, that the agent signed.
            var packet = JsonConvert.SerializeObject(new { body.Name, body.IpAddress, body.MacAddress, body.Secret, body.OperatingSystem, body.ClientVersion });
            if (!VerifySignature(agent.PublicKey, packet, body.Signature))
            {
                Console.WriteLine($"token refused for {body.Name}: bad signature");
                return Results.StatusCode(StatusCodes.Status401Unauthorized);
            }

            var iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var exp = iat + 3600;
            Console.WriteLine($"token issued to {body.Name} ({agent.AgentId})");
            return Results.Json(new { token = new { message = "", computerId = agent.AgentId, name = body.Name, jwt = IssueJwt(data.JwtKey, agent.AgentId, iat, exp), iat, exp } });
        });

        app.MapGet("/hub/api/v4/server/rpcavailable", () =>
        {
            var answer = state.RpcAvailable = state.RpcAvailable with { Hits = state.RpcAvailable.Hits + 1 };
            return answer.Status == StatusCodes.Status429TooManyRequests
                ? Results.Json(new { retryAfter = answer.RetryAfter, message = "Too many requests", tokenError = "" }, statusCode: answer.Status)
                : Results.StatusCode(answer.Status);
        });

        app.MapHub<RpcHub>("/hub/rpc");

        app.MapGet("/standin/agents", () => state.Agents.Values);
        app.MapGet("/standin/rpcavailable", () => state.RpcAvailable);
        app.MapPut("/standin/rpcavailable", (RpcAvailability answer) => state.RpcAvailable = answer with { Hits = 0 });
        app.MapPost("/standin/agents/{agentId:guid}/requests", async (Guid agentId, HubRequest request, IHubContext<RpcHub> hub) =>
        {
            var agent = state.Agents.Values.FirstOrDefault(a => a.AgentId == agentId);
            if (agent == null) return Results.NotFound();

            request.RequestId = Guid.NewGuid();
            var pending = state.Pending[request.RequestId] = new TaskCompletionSource<ClientResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            await hub.Clients.Client(agent.ConnectionId).SendAsync("RequestReceived", request);
            try
            {
                return Results.Json(await pending.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            }
            catch (TimeoutException)
            {
                state.Pending.TryRemove(request.RequestId, out _);
                return Results.StatusCode(StatusCodes.Status504GatewayTimeout);
            }
        });

        return app;
    }

    private static bool VerifySignature(string publicKey, string packet, string? signature)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(publicKey);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(packet), Convert.FromBase64String(signature ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static string IssueJwt(string key, Guid agentId, long iat, long exp)
    {
        var unsigned = Base64Url("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + Base64Url(JsonConvert.SerializeObject(new { sub = agentId, iat, exp }));
        return unsigned + "." + Sign(key, unsigned);
    }

    /// <summary>
    /// The agent of a JWT issued here that has not expired, else null.
    /// </summary>
    private static Guid? ValidateJwt(string key, string? jwt)
    {
        var parts = jwt?.Split('.');
        if (parts is not { Length: 3 } || Sign(key, parts[0] + "." + parts[1]) != parts[2]) return null;

        var payload = Newtonsoft.Json.Linq.JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(parts[1].Replace('-', '+').Replace('_', '/').PadRight((parts[1].Length + 3) / 4 * 4, '='))));
        return (long)payload["exp"]! > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? (Guid)payload["sub"]! : null;
    }

    private static string Sign(string key, string data)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        return Base64Url(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
    }

    private static string Base64Url(string text) => Base64Url(Encoding.UTF8.GetBytes(text));

    private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
