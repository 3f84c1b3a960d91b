namespace SolreRa.Core.Configuration;

/// <summary>Where the Host keeps its state. Machine-wide by default; overridable through
/// the SOLRERA_HOME environment variable.</summary>
public static class HostPaths
{
    public static string Home
        => Environment.GetEnvironmentVariable("SOLRERA_HOME") is { Length: > 0 } h
            ? h
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolreRa");

    public static string HostConfig => Path.Combine(Home, "host.json");
    public static string Policy => Path.Combine(Home, "policy.json");
    public static string Secure => Path.Combine(Home, "secure");
    public static string Admin => Path.Combine(Secure, "admin.json");
    public static string DeviceKey => Path.Combine(Secure, "device.key");
    public static string Audit => Path.Combine(Home, "audit", "audit.jsonl");

    public static string ClaudeKey => Path.Combine(Secure, "claude.key");
    public static string ClaudeUsage => Path.Combine(Secure, "claude-usage.json");
    public static string ClaudeSettings => Path.Combine(Secure, "claude-settings.json");
    public static string Sandbox => Path.Combine(Home, "sandbox");

    /// <summary>Per-user Atelier data.</summary>
    public static string UserData =>
        Environment.GetEnvironmentVariable("SOLRERA_HOME") is { Length: > 0 } h
            ? Path.Combine(h, "user")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolreRa");
}
