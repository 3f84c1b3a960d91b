/*
 * Routes each JSON-RPC method name to the agent's shared state or to the assistant service,
 * returning a JSON result or throwing RpcException. The connection object links calls:
 * client.hello records its kind in the shared client table, and tools.call later reads that kind
 * to build the call's origin. Protected methods pass through RequirePin, which reads "pin" from
 * the same parameters as the call itself. Str is the only reader of string parameters, so a value
 * that is not a string counts as absent.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolreRa.Core.Approvals;
using SolreRa.Core.Audit;
using SolreRa.Core.Configuration;
using SolreRa.Core.Execution;
using SolreRa.Core.Policy;
using SolreRa.Core.Protocol;
using SolreRa.Core.Rpc;
using SolreRa.Core.Security;
using SolreRa.Core.Tools;
using Microsoft.Extensions.Logging;

namespace SolreRa.Agent;

/// <summary>Méthodes RPC de l'agent, commune aux deux transports (pipe et relais).
/// <paramref name="user"/> est résolu tard : le relais peut préciser « as » en cours de route.</summary>
public sealed class AgentRpcHandler
{
    private readonly AgentState _state;
    private readonly ClaudeService _claude;
    private readonly ILogger<AgentRpcHandler> _log;

    public AgentRpcHandler(AgentState state, ClaudeService claude, ILogger<AgentRpcHandler> log)
    {
        _state = state;
        _claude = claude;
        _log = log;
    }

    /// <summary>
    /// The user callback is invoked only when logging client.hello, so its value is read at that
    /// moment. Errors use InvalidParams for bad parameters, 4001 for a refused pin, 4003 when a
    /// session cannot start, and MethodNotFound otherwise.
    /// </summary>
    public async Task<JsonNode?> HandleAsync(
        JsonRpcConnection conn, Func<string> user, string method, JsonNode? p, CancellationToken ct)
    {
        switch (method)
        {
            case "client.hello":
            {
                var kind = Str(p, "kind") ?? "inconnu";
                // Any missing or unlisted kind becomes "inconnu", e.g. "browser" is stored as
                // "inconnu"; a second hello on the same connection overwrites the earlier kind.
                if (kind is not ("app" or "mcp" or "cli" or "hook")) kind = "inconnu";
                _state.Clients[conn] = kind;
                _log.LogInformation("Client {Kind} connecté ({User})", kind, user());
                return Node(new
                {
                    version = AgentState.Version,
                    profile = _state.Policy.Current.ActiveProfile,
                });
            }

            case "status":
                // Client counts are grouped by kind, e.g. two app connections and one mcp
                // connection give {"app":2,"mcp":1}.
                return Node(new
                {
                    version = AgentState.Version,
                    user = $"{Environment.UserDomainName}\\{Environment.UserName}",
                    elevated = false, // l'agent est non privilégié
                    profile = _state.Policy.Current.ActiveProfile,
                    profiles = _state.Policy.Current.Profiles.Keys,
                    workspace = _state.Options.Workspace,
                    relay = new
                    {
                        url = _state.Options.RelayUrl,
                        deviceId = _state.Options.DeviceId,
                        state = _state.RelayState,
                    },
                    pendingApprovals = _state.Approvals.PendingRequests.Count,
                    clients = _state.Clients.Values.GroupBy(k => k).ToDictionary(g => g.Key, g => g.Count()),
                    pinConfigured = _state.Pin.IsConfigured,
                });

            case "tools.list":
                return Node(_state.Gateway.Describe());

            // Chemin unique d'exécution : audit + profil + politique + approbation + exécution.
            case "tools.call":
            {
                var tool = Str(p, "tool") ?? throw new RpcException(RpcError.InvalidParams, "« tool » manquant.");
                var arguments = p?["arguments"] as JsonObject;
                var profile = Str(p, "profile");
                // Changer de profil pour un appel exige le code parent.
                if (profile is not null && !profile.Equals(_state.Policy.Current.ActiveProfile, StringComparison.OrdinalIgnoreCase))
                    RequirePin(p);
                var kind = _state.Clients.GetValueOrDefault(conn, "inconnu");
                var requestedOrigin = Str(p, "origin");
                // The origin always starts with the connection's recorded kind: kind "mcp" with
                // origin "editor" gives "mcp:editor", while an empty origin or one equal to the
                // kind gives just "mcp".
                var origin = requestedOrigin is { Length: > 0 } && requestedOrigin != kind
                    ? $"{kind}:{requestedOrigin}"
                    : kind;
                // Each call id is the first 12 hex characters of a new GUID, and the arguments are
                // deep-cloned so the gateway works on a copy detached from the request tree.
                return Node(await _state.Gateway.CallAsync(
                    Guid.NewGuid().ToString("n")[..12],
                    tool,
                    (JsonObject?)arguments?.DeepClone(),
                    profile,
                    origin,
                    ct));
            }

            case "approvals.list":
                return Node(_state.Approvals.PendingRequests);

            // Seul le parent (code) tranche, depuis Torlafen.
            case "approvals.decide":
                RequirePin(p);
                // A missing "approved" field counts as a refusal, and the decider label is fixed
                // rather than taken from the caller.
                return _state.Approvals.Decide(new ApprovalDecision(
                    Str(p, "id") ?? throw new RpcException(RpcError.InvalidParams, "« id » manquant."),
                    p?["approved"]?.GetValue<bool>() ?? false,
                    DecidedBy: "parent sur le PC",
                    Comment: Str(p, "comment")));

            case "policy.get":
                return Node(_state.Policy.Current);

            case "policy.set":
            {
                RequirePin(p);
                var doc = p?["document"].Deserialize<PolicyDocument>(Json.Options)
                    ?? throw new RpcException(RpcError.InvalidParams, "« document » manquant.");
                // Rebuilding the dictionaries with a case-insensitive comparer makes later lookups
                // of profile, tool and command names ignore case; keys differing only by case make
                // these constructors throw ArgumentException.
                doc.Profiles = new(doc.Profiles, StringComparer.OrdinalIgnoreCase);
                foreach (var profile in doc.Profiles.Values)
                {
                    profile.Tools = new(profile.Tools, StringComparer.OrdinalIgnoreCase);
                    profile.Commands = new(profile.Commands, StringComparer.OrdinalIgnoreCase);
                }
                try
                {
                    // Only InvalidDataException from Save becomes InvalidParams with its message;
                    // other exceptions propagate unchanged.
                    _state.Policy.Save(doc);
                }
                catch (InvalidDataException ex)
                {
                    throw new RpcException(RpcError.InvalidParams, ex.Message);
                }
                // The audit entry is written only after the save succeeds.
                _state.Audit.Append(new AuditEntry(DateTimeOffset.UtcNow, "admin", "app", "policy.set",
                    null, "modifié", 0, null, $"profil actif : {doc.ActiveProfile}"));
                return true;
            }

            case "audit.query":
                RequirePin(p);
                // Absent filters stay null, and the limit defaults to 200 entries.
                return Node(_state.Audit.Query(new AuditQuery(
                    Str(p, "tool"), Str(p, "decision"), Str(p, "origin"),
                    p?["since"]?.GetValue<DateTimeOffset>(),
                    p?["limit"]?.GetValue<int>() ?? 200)));

            case "admin.pinStatus":
                return Node(new { configured = _state.Pin.IsConfigured });

            case "admin.verifyPin":
                return _state.Pin.Verify(Str(p, "pin"));

            case "admin.setPin":
                try
                {
                    // A missing new pin is passed as an empty string, leaving its validation to
                    // Set; a wrong current pin surfaces as 4001, the same code RequirePin uses.
                    _state.Pin.Set(Str(p, "newPin") ?? "", Str(p, "currentPin"));
                    return true;
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new RpcException(4001, ex.Message);
                }
                catch (ArgumentException ex)
                {
                    throw new RpcException(RpcError.InvalidParams, ex.Message);
                }

            // --- Paramètres du poste (code requis pour la modification) ---
            case "settings.get":
                // Readable without a pin; the device key is reported only as present or absent,
                // never its value.
                return Node(new
                {
                    serverUrl = _state.Options.ServerUrl,
                    localUrl = _state.Options.LocalUrl,
                    useLocal = _state.Options.UseLocal,
                    workspace = _state.Options.Workspace,
                    relayUrl = _state.Options.RelayUrl,
                    deviceId = _state.Options.DeviceId,
                    hasDeviceKey = _state.DeviceKey is not null,
                    relayMaxProfile = _state.Options.RelayMaxProfile,
                    relayCanApprove = _state.Options.RelayCanApprove,
                    mcpHttpPort = _state.Options.McpHttpPort,
                    hotkey = _state.Options.Hotkey,
                });

            case "settings.set":
                RequirePin(p);
                // Only fields present in the request change: URLs go through RequireHttpUrl,
                // useLocal must be a JSON boolean, an empty hotkey is ignored, and the options are
                // saved even when nothing changed.
                if (Str(p, "serverUrl") is { } srv) _state.Options.ServerUrl = RequireHttpUrl(srv);
                if (Str(p, "localUrl") is { } loc) _state.Options.LocalUrl = RequireHttpUrl(loc);
                if (p?["useLocal"] is JsonValue uv && uv.TryGetValue<bool>(out var useLocal)) _state.Options.UseLocal = useLocal;
                if (Str(p, "hotkey") is { Length: > 0 } hk) _state.Options.Hotkey = hk;
                _state.Options.Save();
                return true;

            // --- Assistant intégré (juge + Claude dans un espace sécurisé) ---
            case "claude.status":
                return await _claude.StatusAsync();

            case "claude.configure":
            {
                RequirePin(p);
                // A numeric limitEur is read as a double and converted to decimal; any other value
                // gives null.
                var limit = p?["limitEur"] is JsonValue lv && lv.TryGetValue<double>(out var le) ? (decimal?)le : null;
                _claude.Configure(Str(p, "apiKey"), limit, Str(p, "model"));
                return true;
            }

            case "claude.install":
                RequirePin(p);
                // Installation starts without being awaited, so the call returns true at once and
                // reports nothing about how it ends.
                _ = _claude.InstallAsync();
                return true;

            case "claude.start":
            {
                var guard = new WorkspaceGuard(_state.Options.Workspace);
                var project = Str(p, "project");
                // The project resolves through the workspace guard, defaulting to "projets" when
                // empty, and its directory is created before the session starts; the reply gives
                // the path relative to the workspace.
                var dir = guard.Resolve(project is { Length: > 0 } ? project : "projets");
                Directory.CreateDirectory(dir);
                try
                {
                    return new JsonObject
                    {
                        ["session"] = _claude.StartSession(conn, dir),
                        ["project"] = guard.Relative(dir),
                    };
                }
                catch (InvalidOperationException ex)
                {
                    throw new RpcException(4003, ex.Message);
                }
            }

            case "claude.send":
                _claude.Send(Str(p, "session") ?? "", Str(p, "text") ?? "");
                return true;

            case "claude.stop":
                _claude.StopSession(Str(p, "session") ?? "");
                return true;

            case "claude.guard":
                return await _claude.GuardAsync(p, ct);

            case "relay.configure":
                RequirePin(p);
                // A missing url becomes an empty string; UpdateRelay saves the options and raises
                // RelayConfigChanged.
                _state.UpdateRelay(Str(p, "url") ?? "", Str(p, "deviceId") ?? "", Str(p, "deviceKey"));
                return true;

            default:
                throw new RpcException(RpcError.MethodNotFound, $"Méthode inconnue : {method}");
        }
    }

    /// <summary>Méthodes de l'administrateur : refusées si le code parent n'est pas fourni.</summary>
    private void RequirePin(JsonNode? p)
    {
        // Because the pin comes from the call's own parameter object, every protected call must
        // carry "pin" alongside its other fields.
        if (!_state.Pin.Verify(Str(p, "pin")))
            throw new RpcException(4001, "Code parent incorrect (ou trop d'essais : attends une minute).");
    }

    /// <summary>Une adresse réglable depuis Torlafen doit être une URL http(s) : jamais de schéma inédit
    /// qui ferait exécuter quelque chose (file:, ms-cxh:…).</summary>
    private static string RequireHttpUrl(string url)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            throw new RpcException(RpcError.InvalidParams, "Adresse invalide : HTTPS obligatoire (http seulement en local).");
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>
    /// Yields null when the parameters or the field are missing or the value is not a string, e.g.
    /// the number 5 gives null.
    /// </summary>
    private static string? Str(JsonNode? p, string name) => p?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    private static JsonNode Node(object value) => JsonRpcConnection.ToNode(value);
}
