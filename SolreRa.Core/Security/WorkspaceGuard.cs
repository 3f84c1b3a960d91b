namespace SolreRa.Core.Security;

/// <summary>
/// Confine les chemins à l'atelier : tout chemin qui en sort (absolu ailleurs, « .. », lien ou
/// jonction qui pointe dehors) est refusé.
/// </summary>
public sealed class WorkspaceGuard
{
    private static readonly StringComparison Cmp =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public WorkspaceGuard(string root) => Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));

    public string Root { get; }

    public void EnsureRoot() => Directory.CreateDirectory(Root);

    /// <summary>Chemin complet dans l'atelier ; null, "" ou "." donnent la racine.</summary>
    public string Resolve(string? relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || relative.Trim() == ".") return Root;
        if (relative.Contains('\0')) throw Outside();
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(Root, relative.Trim())));
        if (!IsInside(full)) throw Outside();

        // Chaque élément existant est suivi s'il est un lien : sa cible doit rester dans l'atelier.
        var real = RealPath(Root);
        foreach (var part in Path.GetRelativePath(Root, full).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            real = Path.Combine(real, part);
            FileSystemInfo info = Directory.Exists(real) ? new DirectoryInfo(real) : new FileInfo(real);
            if (info.LinkTarget is null) continue;
            real = RealPath(real);
            if (!IsInside(real)) throw Outside();
        }
        return full;
    }

    /// <summary>Chemin relatif à l'atelier ; "." pour la racine.</summary>
    public string Relative(string full) => Path.GetRelativePath(Root, full);

    /// <summary>Vrai si le chemin complet est la racine ou en dessous (lien de la racine suivi).</summary>
    public bool IsInside(string path)
        => path.Equals(Root, Cmp) || path.StartsWith(Root + Path.DirectorySeparatorChar, Cmp)
           || (RealPath(Root) is var realRoot && (path.Equals(realRoot, Cmp) || path.StartsWith(realRoot + Path.DirectorySeparatorChar, Cmp)));

    private static string RealPath(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        var target = info.LinkTarget is null ? null : info.ResolveLinkTarget(returnFinalTarget: true);
        return Path.TrimEndingDirectorySeparator(target?.FullName ?? Path.GetFullPath(path));
    }

    private static UnauthorizedAccessException Outside() => new("Ce chemin sort de l'atelier : accès refusé.");
}
