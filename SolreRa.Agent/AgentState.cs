using System.Collections.Concurrent;
using System.Security.Cryptography;
using SolreRa.Core.Approvals;
using SolreRa.Core.Audit;
using SolreRa.Core.Configuration;
using SolreRa.Core.Execution;
using SolreRa.Core.Policy;
using SolreRa.Core.Rpc;
using SolreRa.Core.Security;
using SolreRa.Core.Tools;
using Microsoft.Extensions.Logging;

namespace SolreRa.Agent;

/// <summary>État partagé de l'agent : câbles common purs, instrumentés.</summary>
public sealed class AgentState : IDisposable
{
    public static readonly string Version = typeof(AgentState).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

    private readonly ILogger<AgentState> _log;

    public HostSettings Options { get; private set; }
    public PolicyStore Policy { get; }
    public ApprovalBroker Approvals { get; }
    public AuditLog Audit { get; }
    public AdminPin Pin { get; }
    public ToolGateway Gateway { get; }
    /// <summary>Qui est connecté : client → type (app / mcp / cli / hook).</summary>
    public ConcurrentDictionary<JsonRpcConnection, string> Clients { get; } = new();
    public string RelayState { get; set; } = "désactivé";

    /// <summary>Un changement de config relais (profil, poste) coupe la connexion pour repartir
    /// avec les nouvelles règles ; le superviseur reconnecte aussitôt.</summary>
    public event Action? RelayConfigChanged;

    public AgentState(ILogger<AgentState> log)
    {
        _log = log;
        Options = HostSettings.Load();
        // Writing the defaults on first run leaves a config file on disk that can be edited.
        if (!File.Exists(HostPaths.HostConfig)) Options.Save(); // écrit les réglages par défaut
        Policy = new PolicyStore(loadFailed: e => _log.LogWarning("{Message}", e));
        Policy.Changed += d => _log.LogInformation("Règles rechargées (profil actif : {Profile})", d.ActiveProfile);
        Approvals = new ApprovalBroker();
        Audit = new AuditLog();
        Pin = new AdminPin();
        // Options is handed over as a getter so the gateway always sees the current settings
        // object.
        Gateway = new ToolGateway(ToolCatalog.All(), Policy, Approvals, Audit,
            () => Options, ChooseLauncher());
        new WorkspaceGuard(Options.Workspace).EnsureRoot();
    }

    /// <summary>Cœur session → App : en service Windows, les fenêtres appartiendraient à Session 0.</summary>
    private IDesktopLauncher ChooseLauncher()
    {
        var mode = Options.DesktopLaunch.ToLowerInvariant();
        // In "auto" mode, window opening goes to the App only when running as the "torlafen-agent"
        // account.
        var delegateToApp = mode == "app" || (mode == "auto" && Environment.UserName.Equals("torlafen-agent", StringComparison.OrdinalIgnoreCase));
        _log.LogInformation("Ouverture des fenêtres : {Mode}", delegateToApp ? "déléguée à l'App" : "directe");
        return delegateToApp ? new AppDelegatingLauncher(this) : new DirectLauncher();
    }

    /// <summary>Clé du poste confiée à l'agent (appariement par code), chiffrée par DPAPI machine.</summary>
    public string? DeviceKey => Dpapi.Load(HostPaths.DeviceKey, DataProtectionScope.LocalMachine);

    public void UpdateRelay(string url, string deviceId, string? deviceKey)
    {
        Options.RelayUrl = url.Trim();
        // A blank device id keeps the current one, and an empty key keeps the stored key; only the
        // URL is always overwritten.
        if (!string.IsNullOrWhiteSpace(deviceId)) Options.DeviceId = deviceId.Trim();
        if (!string.IsNullOrEmpty(deviceKey)) Dpapi.Save(HostPaths.DeviceKey, deviceKey, DataProtectionScope.LocalMachine);
        Options.Save();
        // Raised after saving, so that the reconnect reads the new settings.
        RelayConfigChanged?.Invoke();
    }

    /// <summary>Notifie les clients connectés (tous, ou seulement ceux d'un type), sans attendre.</summary>
    public void Broadcast(string method, object payload, string? kind = null)
    {
        foreach (var (conn, clientKind) in Clients)
        {
            if (kind is null || clientKind == kind)
                _ = conn.NotifyAsync(method, payload).ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }

    public void Dispose() => Policy.Dispose();
}
