using System.Text.Json;

namespace SolreRa.Core.Configuration;

/// <summary>HOST-local configuration only: never control what TorlafenCore is allowed to do.</summary>
public sealed class HostSettings
{
    public bool UseLocal { get; set; }
    public bool SandboxNetworking { get; set; }

    public static HostSettings Load(string? path = null)
    {
        path ??= HostPaths.HostConfig;
        if (!File.Exists(path)) return new HostSettings();
        return JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(path), Json.Options) ?? new HostSettings();
    }

    public void Save(string? path = null)
    {
        path ??= HostPaths.HostConfig;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json.Options));
        File.Move(tmp, path, true);
    }

    /// <summary>Workspace: only place TorlafenCore may add or modify files.</summary>
    public string Workspace { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "TorlafenAtelier");

    public string ServerUrl { get; set; } = "https://server.example";
    public string LocalUrl { get; set; } = "http://127.0.0.1:8765";

    /// <summary>Url of the relay Core → Host commands travel through. Empty = off.</summary>
    public string RelayUrl { get; set; } = "";
    /// <summary>Stable id Core sees. Defaults to the machine name.</summary>
    public string DeviceId { get; set; } = Environment.MachineName.ToLowerInvariant();
    public string RelayMaxProfile { get; set; } = "enfant";
    public bool RelayCanApprove { get; set; } = true;

    /// <summary>Local pipe Core uses to drive THIS PC.</summary>
    public string PipeName { get; set; } = "SolreRa.Agent";
    /// <summary>Windows identities (user or group) allowed to connect.</summary>
    public List<string> PipeClients { get; set; } = new();

    public int CommandTimeoutSeconds { get; set; } = 30;
    public int MaxOutputBytes { get; set; } = 65536;

    /// <summary>MCP over HTTP port for on-PC clients (Claude Code, Antigravity). 0 = off.</summary>
    public int McpHttpPort { get; set; } = 8799;

    /// <summary>Hotkey that pops the Atelier window up. Empty = disabled.</summary>
    public string Hotkey { get; set; } = "Ctrl+Alt+M";

    // ---- Claude Code bridge ----
    public bool ClaudeEnabled { get; set; } = true;
    /// <summary>Monthly ceiling in EUR, hard stop, not per task.</summary>
    public decimal ClaudeMonthlyLimitEur { get; set; } = 20m;
    /// <summary>EUR ⇄ USD rate used to convert Claude's USD prices.</summary>
    public decimal UsdPerEur { get; set; } = 1.08m;
    /// <summary>"sonnet" or "opus".</summary>
    public string ClaudeModel { get; set; } = "sonnet";
    /// <summary>Explicit path to claude.exe; empty = find it / offer to install.</summary>
    public string ClaudePath { get; set; } = "";
    public bool ClaudeAutoInstall { get; set; } = true;

    public string ActiveUrl => UseLocal ? LocalUrl : ServerUrl;

    /// <summary>Desktop run mode: "auto", "interactive" or "direct".</summary>
    public string DesktopLaunch { get; set; } = "auto";
}
