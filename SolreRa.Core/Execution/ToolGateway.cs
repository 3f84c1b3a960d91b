using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolreRa.Core.Approvals;
using SolreRa.Core.Audit;
using SolreRa.Core.Claude;
using SolreRa.Core.Configuration;
using SolreRa.Core.Policy;
using SolreRa.Core.Protocol;
using SolreRa.Core.Security;
using SolreRa.Core.Tools;

namespace SolreRa.Core.Execution;

/// <summary>Un outil tel qu'un profil le voit : son niveau dit s'il faut l'accord du parent.</summary>
public sealed record ToolDescriptor(string Name, string Description, JsonElement InputSchema, PolicyLevel Level);

/// <summary>
/// Chemin unique de chaque appel d'outil (pipe de l'Agent, relais, MCP local) : profil, règles,
/// approbation, exécution, puis une entrée d'audit par appel.
/// </summary>
public sealed class ToolGateway
{
    private readonly IReadOnlyList<ITool> _tools;
    private readonly PolicyStore _policy;
    private readonly ApprovalBroker _approvals;
    private readonly AuditLog _audit;
    private readonly Func<HostSettings> _settings;
    private readonly IDesktopLauncher _launcher;
    private readonly ProcessRunner _runner = new();

    public ToolGateway(IReadOnlyList<ITool> tools, PolicyStore policy, ApprovalBroker approvals, AuditLog audit,
        Func<HostSettings> settings, IDesktopLauncher launcher)
    {
        _tools = tools;
        _policy = policy;
        _approvals = approvals;
        _audit = audit;
        _settings = settings;
        _launcher = launcher;
    }

    /// <summary>Claude Code pour l'outil claude.code ; sans lui, l'outil répond qu'il n'est pas disponible.</summary>
    public IClaudeRunner? Claude { get; set; }

    /// <summary>Les outils que le profil (par défaut l'actif) n'interdit pas, avec leur niveau.</summary>
    public IReadOnlyList<ToolDescriptor> Describe(string? profile = null)
    {
        var doc = _policy.Current;
        // An unknown profile sees no tools.
        if (!doc.Profiles.TryGetValue(profile ?? doc.ActiveProfile, out var p)) return [];
        return _tools
            .Where(t => p.Tools.TryGetValue(t.Name, out var level) && level != PolicyLevel.Interdit)
            .Select(t => new ToolDescriptor(t.Name, t.Description, t.InputSchema, p.Tools[t.Name]))
            .ToList();
    }

    public async Task<ToolCallResult> CallAsync(string id, string tool, JsonObject? args, string? profile, string origin,
        CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        var doc = _policy.Current;
        profile = string.IsNullOrEmpty(profile) ? doc.ActiveProfile : profile;
        args ??= new JsonObject();

        ToolCallResult Finish(string status, string decision, string message, JsonNode? data = null, int? exitCode = null)
        {
            var ms = watch.ElapsedMilliseconds;
            // Every outcome writes exactly one audit entry. Only the audited message is cut to 300
            // characters; the caller gets the full text.
            _audit.Append(new AuditEntry(DateTimeOffset.UtcNow, profile, origin, tool, args, decision, ms, exitCode,
                message.Length > 300 ? message[..300] + "…" : message));
            return new ToolCallResult(id, status, message, data, exitCode, ms);
        }

        // The lookup ignores case, but the rules and the audit use the tool's own name.
        var instance = _tools.FirstOrDefault(t => t.Name.Equals(tool, StringComparison.OrdinalIgnoreCase));
        if (instance is null)
            return Finish(ToolStatus.Error, "erreur", $"Outil inconnu : « {tool} ».");

        // The rules see args after null becomes an empty object.
        var policy = PolicyEngine.Evaluate(doc, profile, instance.Name, args);
        if (policy.Level == PolicyLevel.Interdit)
            return Finish(ToolStatus.Denied, "refus (règles)", policy.Reason);

        var decision = "auto";
        if (policy.Level == PolicyLevel.Approbation)
        {
            var answer = await _approvals.RequestAsync(profile, origin, instance.Name, args, Summary(instance.Name, args),
                TimeSpan.FromSeconds(doc.ApprovalTimeoutSeconds), ct).ConfigureAwait(false);
            // A cancelled wait is reported as cancellation, not as a parent timeout.
            if (ct.IsCancellationRequested)
                return Finish(ToolStatus.Error, "annulé", "Appel annulé avant la réponse du parent.");
            if (answer is null)
                return Finish(ToolStatus.Denied, "refus (délai)", "Pas de réponse du parent à temps : action refusée.");
            if (!answer.Approved)
                return Finish(ToolStatus.Denied, "refus (parent)", "Refusé par le parent" +
                    (string.IsNullOrWhiteSpace(answer.Comment) ? "." : " : " + answer.Comment));
            decision = "approuvé";
        }

        // Settings are read on each call, so a changed workspace applies to the next call.
        var settings = _settings();
        var context = new ToolContext
        {
            Profile = profile,
            Options = settings,
            Workspace = new WorkspaceGuard(settings.Workspace),
            Runner = _runner,
            Launcher = _launcher,
            Claude = Claude,
        };
        try
        {
            var r = await instance.ExecuteAsync(args, context, ct).ConfigureAwait(false);
            return Finish(r.Success ? ToolStatus.Ok : ToolStatus.Error, decision, r.Text, r.Data, r.ExitCode);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Finish(ToolStatus.Error, "annulé", "Appel annulé.");
        }
        catch (Exception ex)
        {
            return Finish(ToolStatus.Error, "erreur", ex.Message);
        }
    }

    /// <summary>Une ligne pour le parent : la ligne de commande pour command.run, sinon l'outil et ses arguments.</summary>
    private static string Summary(string tool, JsonObject args)
    {
        if (tool == "command.run")
        {
            var words = (args["args"] as JsonArray)?.Select(a => a?.ToString() ?? "") ?? [];
            return $"Lancer : {string.Join(' ', new[] { args["executable"]?.ToString() ?? "?" }.Concat(words))}";
        }
        var json = AuditLog.Summarize(args)?.ToJsonString(Json.Compact) ?? "{}";
        // Only the parent's line is cut to 200 characters.
        return $"Utiliser « {tool} »" + (json == "{}" ? "" : " " + (json.Length > 200 ? json[..200] + "…" : json));
    }
}
