using System.Text.Json;
using System.Text.Json.Nodes;
using SolreRa.Core.Configuration;
using SolreRa.Core.Execution;
using SolreRa.Core.Protocol;
using SolreRa.Core.Rpc;

namespace SolreRa.Mcp;

/// <summary>Abstraction des deux chemins : service Agent ou processus local.</summary>
public interface IToolBackend
{
    Task<IReadOnlyList<ToolDescriptor>> ListAsync(CancellationToken ct);
    Task<ToolCallResult> CallAsync(string tool, JsonObject? args, CancellationToken ct);
}

/// <summary>
/// Chemin nominal : relaie au service Agent via son pipe nommé. Une
/// connexion longue durée, reprise si elle tombe (redémarrage de l'Agent).
/// </summary>
public sealed class AgentBackend : IToolBackend, IAsyncDisposable
{
    readonly string _pipeName;
    JsonRpcConnection? _conn;
    readonly SemaphoreSlim _gate = new(1, 1);

    public AgentBackend(string pipeName) => _pipeName = pipeName;

    async Task<JsonRpcConnection> ConnAsync(CancellationToken ct)
    {
        // The semaphore serialises reconnection so concurrent calls do not each open a pipe or
        // dispose a connection another is using.
        await _gate.WaitAsync(ct);
        try
        {
            // Reuses the connection while it is alive; a completed one means the Agent went away
            // and is replaced.
            if (_conn is not null && !_conn.Completion.IsCompleted) return _conn;
            if (_conn is not null) { await _conn.DisposeAsync(); }
            // Connection attempt is bounded at 3000 and honours the caller's cancellation.
            _conn = await AgentPipeClient.ConnectAsync(_pipeName, "mcp", null, 3000, ct);
            return _conn;
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<ToolDescriptor>> ListAsync(CancellationToken ct)
    {
        var conn = await ConnAsync(ct);
        var list = await conn.InvokeAsync<List<ToolDescriptor>>(
            "tools.list", null, TimeSpan.FromSeconds(10), ct);
        // A null reply is treated as an empty tool list.
        return list ?? new List<ToolDescriptor>();
    }

    public async Task<ToolCallResult> CallAsync(string tool, JsonObject? args, CancellationToken ct)
    {
        // Only RpcException is mapped to an "unavailable" result; other failures, including
        // connection errors thrown by ConnAsync, propagate to the caller.
        try
        {
            var conn = await ConnAsync(ct);
            var res = await conn.InvokeAsync<ToolCallResult>("tools.call", new JsonObject
            {
                ["tool"] = tool,
                ["arguments"] = args?.DeepClone(),
                ["origin"] = "mcp",
            }, ct: ct);
            // A null reply becomes an error result rather than a null.
            return res ?? new ToolCallResult(
                "", "error", "Réponse vide de l'Agent.", null);
        }
        catch (RpcException ex)
        {
            return new ToolCallResult("", "unavailable", ex.Message, null);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_conn is not null) await _conn.DisposeAsync();
    }
}

/// <summary>
/// Chemin de repli (--local) : catalogue et gardes en processus. Approbations
/// en mémoire : ne fonctionne que si l'Agent graphique n'est pas là pour
/// demander au parent ; sinon on parle à l'Agent. Utile surtout en
/// diagnostic.
/// </summary>
public sealed class LocalBackend : IToolBackend
{
    readonly ToolGateway _gateway;

    public LocalBackend()
    {
        // Settings are read once here; the gateway's settings delegate returns this same snapshot
        // for the whole process.
        var options = HostSettings.Load();
        var broker = new Core.Approvals.ApprovalBroker();
        _gateway = new ToolGateway(
            Core.Tools.ToolCatalog.All(),
            new Core.Policy.PolicyStore(),
            broker,
            new Core.Audit.AuditLog(),
            () => options,
            new DirectLauncher());
    }

    public Task<IReadOnlyList<ToolDescriptor>> ListAsync(CancellationToken ct)
        => Task.FromResult(_gateway.Describe());

    public Task<ToolCallResult> CallAsync(string tool, JsonObject? args, CancellationToken ct)
        => _gateway.CallAsync(Guid.NewGuid().ToString("n")[..12],
            tool, args, null, "mcp-local", ct);
}

/// <summary>Conversion JsonElement → JsonObject pour les arguments MCP.</summary>
public static class McpArguments
{
    public static JsonObject? ToObject(System.Collections.Generic.IDictionary<string, JsonElement>? args)
    {
        if (args is null) return null;
        var obj = new JsonObject();
        foreach (var (k, v) in args)
            obj[k] = JsonNode.Parse(v.GetRawText());
        return obj;
    }
}
