using SolreRa.Core.Security;

namespace SolreRa.Core.Execution;

/// <summary>Trouve un programme dans le PATH (avec PATHEXT sous Windows), jamais dans l'atelier.</summary>
public static class ExecutableResolver
{
    /// <summary>Chemin complet du programme, ou null s'il est introuvable hors de l'atelier.</summary>
    public static string? Resolve(string name, string? workspaceRoot)
    {
        var extensions = OperatingSystem.IsWindows()
            ? [.. (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD").Split(';', StringSplitOptions.RemoveEmptyEntries)]
            : new[] { "" };
        var workspace = workspaceRoot is null ? null : new WorkspaceGuard(workspaceRoot);
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Un dossier relatif (« . ») dépendrait du dossier courant : ignoré.
            if (!Path.IsPathRooted(dir)) continue;
            foreach (var ext in extensions)
            {
                var candidate = Path.GetFullPath(Path.Combine(dir, name + ext));
                if (!File.Exists(candidate) || (!OperatingSystem.IsWindows() && !IsExecutable(candidate))) continue;
                var real = new FileInfo(candidate).ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? candidate;
                if (workspace is not null && (workspace.IsInside(candidate) || workspace.IsInside(real))) continue;
                return candidate;
            }
        }
        return null;
    }

    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    private static bool IsExecutable(string path)
        => (File.GetUnixFileMode(path) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
}
