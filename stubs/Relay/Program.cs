// Stand-in for the SolreRa relay server (the real one can't be had here): the SignalR hub at
// RelayMethods.HubPath, open only to devices whose X-Device-Id / X-Device-Key match the keys given
// at start, and a small JSON HTTP side for whoever stands on the relay's other end.
// Start: dotnet SolreRa.Relay.dll --urls http://127.0.0.1:8790 --devices <id>=<key>[,<id2>=<key2>]
// (or SOLRERA_RELAY_DEVICES=<id>=<key>,...). Loopback only; the device hub URL is <url>/hubs/device.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;
using SolreRa.Core.Protocol;
using SolreRa.Relay;

var builder = WebApplication.CreateBuilder(args);
var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:8790";
foreach (var u in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    if (!Uri.TryCreate(u, UriKind.Absolute, out var uri) || !uri.IsLoopback)
    {
        Console.Error.WriteLine($"Adresse refusée (boucle locale uniquement, ex. http://127.0.0.1:8790) : {u}");
        return 2;
    }
var keys = RelayState.ParseDevices(builder.Configuration["devices"] ?? Environment.GetEnvironmentVariable("SOLRERA_RELAY_DEVICES"));
if (keys is null)
{
    Console.Error.WriteLine("Appareils manquants ou mal écrits : --devices <id>=<clé>[,<id2>=<clé2>] (ou SOLRERA_RELAY_DEVICES).");
    return 2;
}

builder.WebHost.UseUrls(urls);
builder.Logging.ClearProviders().AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; });
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.AddSingleton(new RelayState(keys));
// Heartbeats carry tool schemas and results carry data: well above SignalR's 32 KB default.
builder.Services.AddSignalR(o => { o.MaximumReceiveMessageSize = 8 * 1024 * 1024; o.EnableDetailedErrors = true; });

var app = builder.Build();
var relay = app.Services.GetRequiredService<RelayState>();
var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Relais");

// Refused before the hub (negotiate and WebSocket alike), so the device's StartAsync throws.
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments(RelayMethods.HubPath))
    {
        var id = ctx.Request.Headers[RelayMethods.DeviceIdHeader].FirstOrDefault();
        if (!relay.Accepts(id, ctx.Request.Headers[RelayMethods.DeviceKeyHeader].FirstOrDefault()))
        {
            log.LogWarning("Connexion refusée : appareil « {Id} » inconnu ou clé erronée ({Path})", id, ctx.Request.Path);
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
    }
    await next();
});
app.MapHub<DeviceHub>(RelayMethods.HubPath);

app.MapGet("/api/devices/{id}", (string id) => relay.Devices.TryGetValue(id, out var d)
    ? Results.Ok(new
    {
        connected = d.ConnectionId is not null,
        heartbeat = d.Heartbeat,
        pendingApprovals = d.Pending.Values.OrderBy(a => a.CreatedAt).ToArray(),
        closedApprovals = d.Closed.ToArray(),
    })
    : Results.NotFound(new { error = $"Appareil inconnu : {id}" }));

app.MapPost("/api/devices/{id}/calls", async (string id, CallBody body, int? timeoutSeconds, IHubContext<DeviceHub> hub, CancellationToken ct) =>
{
    if (relay.ConnectionOf(id) is not { } conn) return Results.NotFound(new { error = $"Appareil non connecté : {id}" });
    if (string.IsNullOrWhiteSpace(body.Tool)) return Results.BadRequest(new { error = "Champ « tool » manquant." });
    // Profile may be null: sent as given, the Agent then chooses.
    var req = new ToolCallRequest(Guid.NewGuid().ToString("N"), body.Tool, body.Arguments, body.Profile!);
    var waiting = new TaskCompletionSource<ToolCallResult>(TaskCreationOptions.RunContinuationsAsynchronously);
    relay.Calls[req.Id] = (conn, waiting);
    try
    {
        await hub.Clients.Client(conn).SendAsync(RelayMethods.ToolCallRequest, req, ct);
        log.LogInformation("Appel {Tool} ({CallId}) envoyé à « {Id} »", req.Tool, req.Id, id);
        return Results.Ok(await waiting.Task.WaitAsync(TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds ?? 60, 1, 3600)), ct));
    }
    catch (TimeoutException)
    {
        log.LogWarning("Appel {CallId} : pas de résultat de « {Id} » dans le délai", req.Id, id);
        return Results.Json(new { error = "Délai dépassé : pas de résultat de l'appareil.", id = req.Id }, statusCode: 504);
    }
    catch (IOException e)
    {
        return Results.Json(new { error = e.Message, id = req.Id }, statusCode: 502);
    }
    finally { relay.Calls.TryRemove(req.Id, out _); }
});

app.MapPost("/api/devices/{id}/approvals/{approvalId}", async (string id, string approvalId, DecisionBody body, IHubContext<DeviceHub> hub) =>
{
    if (relay.ConnectionOf(id) is not { } conn) return Results.NotFound(new { error = $"Appareil non connecté : {id}" });
    if (body.Approved is not { } approved) return Results.BadRequest(new { error = "Champ « approved » manquant." });
    await hub.Clients.Client(conn).SendAsync(RelayMethods.ApprovalDecision, new ApprovalDecisionMessage(approvalId, approved, body.DecidedBy, body.Comment));
    log.LogInformation("Décision pour {ApprovalId} envoyée à « {Id} » : {Decision}", approvalId, id, approved ? "approuvée" : "refusée");
    return Results.Accepted();
});

log.LogInformation("Relais de remplacement sur {Urls} (hub {Hub}) ; appareils : {Ids}", urls, RelayMethods.HubPath, string.Join(", ", keys.Keys));
app.Run();
return 0;

namespace SolreRa.Relay
{
    /// <summary>Body of POST /api/devices/{id}/calls.</summary>
    public sealed record CallBody(string? Tool, JsonObject? Arguments, string? Profile);

    /// <summary>Body of POST /api/devices/{id}/approvals/{approvalId}; approved is required.</summary>
    public sealed record DecisionBody(bool? Approved, string? DecidedBy, string? Comment);

    /// <summary>What the relay knows of one device; the connection id is null while it is away.</summary>
    public sealed class Device
    {
        public string? ConnectionId;
        public HeartbeatMessage? Heartbeat;
        public readonly ConcurrentDictionary<string, ApprovalRequestMessage> Pending = new();
        /// <summary>The last 20 closings, oldest first.</summary>
        public readonly ConcurrentQueue<ApprovalClosedMessage> Closed = new();
    }

    /// <summary>Device keys, device states, and tool calls waiting for their result (by call id, with the connection that carried them).</summary>
    public sealed class RelayState(IReadOnlyDictionary<string, string> keys)
    {
        public ConcurrentDictionary<string, Device> Devices { get; } = new(keys.Select(k => KeyValuePair.Create(k.Key, new Device())));
        public ConcurrentDictionary<string, (string ConnectionId, TaskCompletionSource<ToolCallResult> Result)> Calls { get; } = new();

        public string? ConnectionOf(string id) => Devices.TryGetValue(id, out var d) ? d.ConnectionId : null;

        /// <summary>Constant-time comparison (of hashes, so the length doesn't leak either).</summary>
        public bool Accepts(string? id, string? key) =>
            id is not null && key is not null && keys.TryGetValue(id, out var expected)
            && CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(key)), SHA256.HashData(Encoding.UTF8.GetBytes(expected)));

        /// <summary>"id=key,id2=key2" to a map; null when empty or malformed.</summary>
        public static Dictionary<string, string>? ParseDevices(string? list)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var eq = entry.IndexOf('=');
                if (eq <= 0 || eq == entry.Length - 1) return null;
                map[entry[..eq].Trim()] = entry[(eq + 1)..].Trim();
            }
            return map.Count > 0 ? map : null;
        }
    }

    /// <summary>Hub of devices: one connection per device id, the last one wins.</summary>
    public sealed class DeviceHub(RelayState relay, ILogger<DeviceHub> log) : Hub
    {
        private Device Me => relay.Devices[(string)Context.Items["device"]!];

        /// <summary>Checked again here (the middleware already refused at the HTTP level).</summary>
        public override Task OnConnectedAsync()
        {
            var headers = Context.GetHttpContext()?.Request.Headers;
            var id = headers?[RelayMethods.DeviceIdHeader].FirstOrDefault();
            if (!relay.Accepts(id, headers?[RelayMethods.DeviceKeyHeader].FirstOrDefault()))
            {
                log.LogWarning("Connexion refusée dans le hub : appareil « {Id} »", id);
                Context.Abort();
                return Task.CompletedTask;
            }
            Context.Items["device"] = id;
            relay.Devices[id!].ConnectionId = Context.ConnectionId;
            log.LogInformation("Appareil « {Id} » connecté ({Connection})", id, Context.ConnectionId);
            return Task.CompletedTask;
        }

        /// <summary>Calls carried by this connection fail at once (their results can't come back).</summary>
        public override Task OnDisconnectedAsync(Exception? exception)
        {
            if (Context.Items["device"] is not string id) return Task.CompletedTask;
            Interlocked.CompareExchange(ref relay.Devices[id].ConnectionId, null, Context.ConnectionId);
            foreach (var call in relay.Calls.Values.Where(c => c.ConnectionId == Context.ConnectionId))
                call.Result.TrySetException(new IOException($"Appareil « {id} » déconnecté avant le résultat."));
            log.LogInformation("Appareil « {Id} » déconnecté ({Connection}){Reason}", id, Context.ConnectionId, exception is null ? "" : " : " + exception.Message);
            return Task.CompletedTask;
        }

        public void Heartbeat(HeartbeatMessage m) => Me.Heartbeat = m;

        public void ApprovalRequest(ApprovalRequestMessage m)
        {
            Me.Pending[m.Id] = m;
            log.LogInformation("Approbation demandée {ApprovalId} : {Tool} ({Summary})", m.Id, m.Tool, m.Summary);
        }

        public void ApprovalClosed(ApprovalClosedMessage m)
        {
            var me = Me;
            me.Pending.TryRemove(m.Id, out _);
            me.Closed.Enqueue(m);
            while (me.Closed.Count > 20) me.Closed.TryDequeue(out _);
            log.LogInformation("Approbation {ApprovalId} close : {Outcome}", m.Id, m.Outcome);
        }

        public void ToolCallResult(ToolCallResult r)
        {
            if (relay.Calls.TryGetValue(r.Id, out var call) && call.ConnectionId == Context.ConnectionId)
                call.Result.TrySetResult(r);
            else
                log.LogWarning("Résultat {CallId} sans appel en attente : ignoré", r.Id);
        }
    }
}
