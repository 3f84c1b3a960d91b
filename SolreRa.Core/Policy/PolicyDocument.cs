namespace SolreRa.Core.Policy;

/// <summary>
/// Document de politique : ce que chaque PROFIL a le droit de faire.
/// Les profils sont des présets paramétrables (pas de personnes nommées) :
/// « admin » et « enfant ».
/// Fichier édité par l'utilisateur, hot-reload FS-watcher.
///
/// Niveaux : "auto" (s'exécute), "approbation" (approbation requise avant),
/// "interdit" (refusé).
/// </summary>
public sealed class PolicyDocument
{
    /// <summary>
    /// Defaults below apply when policy.json omits a key. A document built with new() has no
    /// profiles, so Validate rejects it; CreateDefault supplies both profiles. The 120 s default
    /// sits inside the 5 to 3600 range that Validate enforces. "enfant" must stay a key of
    /// Profiles, or validation rejects the document.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>Profil actif pour les connexions entrantes.</summary>
    public string ActiveProfile { get; set; } = "enfant";

    /// <summary>Délai avant refus auto d'une demande d'approbation sans réponse (secondes, 5-3600).</summary>
    public int ApprovalTimeoutSeconds { get; set; } = 120;

    /// <summary>profil → droits. Clés insensibles à la casse.</summary>
    public Dictionary<string, ProfilePolicy> Profiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Profils livrés par défaut. Identiques chez tout le monde : pas de
    /// donnée personnelle (pas de nom d'enfant, pas de nom de PC)
    /// dans l'installeur.
    /// </summary>
    public static PolicyDocument CreateDefault() => new()
    {
        ActiveProfile = "enfant",
        Profiles = new Dictionary<string, ProfilePolicy>(StringComparer.OrdinalIgnoreCase)
        {
            ["enfant"] = new()
            {
                Tools = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["system.info"] = PolicyLevel.Auto,
                    ["hardware.sensors"] = PolicyLevel.Auto,
                    ["process.list"] = PolicyLevel.Auto,
                    ["devices.list"] = PolicyLevel.Auto,
                    ["files.list"] = PolicyLevel.Auto,
                    ["files.read"] = PolicyLevel.Auto,
                    ["files.write"] = PolicyLevel.Auto,
                    ["command.run"] = PolicyLevel.Auto,
                    ["ide.open"] = PolicyLevel.Auto,
                    ["sandbox.launch"] = PolicyLevel.Approbation,
                    ["claude.code"] = PolicyLevel.Auto
                },
                Commands = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["python"] = new() { Level = PolicyLevel.Auto },
                    ["node"] = new() { Level = PolicyLevel.Auto },
                    ["git"] = new()
                    {
                        Level = PolicyLevel.Auto,
                        Subcommands = ["status", "log", "diff", "show", "branch", "init", "add", "commit"],
                        DeniedArgPrefixes = ["-c", "-C", "--exec-path", "--git-dir", "--work-tree", "--output",
                            "--upload-pack", "--receive-pack", "--config", "--ext-diff", "--textconv"]
                    },
                    ["ping"] = new() { Level = PolicyLevel.Auto },
                    ["ipconfig"] = new()
                    {
                        Level = PolicyLevel.Auto,
                        ExactArgs = [new List<string>(), ["/all"]]
                    },
                    ["whoami"] = new() { Level = PolicyLevel.Auto },
                    ["dotnet"] = new()
                    {
                        Level = PolicyLevel.Auto,
                        ExactArgs = [["--info"]]
                    },
                    ["code"] = new() { Level = PolicyLevel.Auto },
                }
            },
            ["admin"] = new()
            {
                Tools = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["system.info"] = PolicyLevel.Auto,
                    ["hardware.sensors"] = PolicyLevel.Auto,
                    ["process.list"] = PolicyLevel.Auto,
                    ["devices.list"] = PolicyLevel.Auto,
                    ["files.list"] = PolicyLevel.Auto,
                    ["files.read"] = PolicyLevel.Auto,
                    ["files.write"] = PolicyLevel.Auto,
                    ["command.run"] = PolicyLevel.Auto,
                    ["ide.open"] = PolicyLevel.Auto,
                    ["sandbox.launch"] = PolicyLevel.Auto,
                    ["claude.code"] = PolicyLevel.Auto
                },
                Commands = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["python"] = new() { Level = PolicyLevel.Auto },
                    ["node"] = new() { Level = PolicyLevel.Auto },
                    ["npm"] = new() { Level = PolicyLevel.Approbation },
                    ["git"] = new()
                    {
                        Level = PolicyLevel.Auto,
                        DeniedArgPrefixes = ["-c", "--exec-path", "--upload-pack", "--receive-pack", "--config"]
                    },
                    ["ping"] = new() { Level = PolicyLevel.Auto },
                    ["ipconfig"] = new() { Level = PolicyLevel.Auto },
                    ["whoami"] = new() { Level = PolicyLevel.Auto },
                    ["dotnet"] = new() { Level = PolicyLevel.Approbation },
                    ["code"] = new() { Level = PolicyLevel.Auto },
                    ["cursor"] = new() { Level = PolicyLevel.Auto },
                }
            }
        }
    };
}

/// <summary>
/// The OrdinalIgnoreCase comparers set here are lost on JSON deserialization, which builds
/// dictionaries with the default comparer. PolicyStore.TryRead rebuilds Tools and Commands to
/// restore case-insensitive lookup. Each Commands key must already equal its NormalizeExecutable
/// result. A key such as "python.exe" or "bin/git" makes Validate reject the file, while "Python"
/// passes.
/// </summary>
public sealed class ProfilePolicy
{
    /// <summary>Droit par outil. Outil absent = interdit.</summary>
    public Dictionary<string, PolicyLevel> Tools { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Programmes permis pour command.run. Clé = nom nu du programme
    /// (« python », jamais de chemin, jamais .exe suffixé). Le programme
    /// puissant mais utile va ici avec des restrictions d'arguments
    /// (ex. git sans -c/--exec-path).
    /// </summary>
    public Dictionary<string, CommandRule> Commands { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Level defaults to Interdit, so a rule written without a level denies its program. A null or
/// empty list imposes no restriction. Every non-empty list must pass, checked in order: denied
/// prefixes, then exact lists, then subcommands. With Subcommands ["status"], "git status" passes,
/// while "git push" and bare "git" are refused. An empty inner ExactArgs list permits the call with
/// no arguments, as for ipconfig. Prefix "-c" blocks "-c", "-C" and "-cx=1" but not "--cached".
/// "--config" also blocks "--config-env".
/// </summary>
public sealed class CommandRule
{
    /// <summary>auto / approbation / interdit.</summary>
    public PolicyLevel Level { get; set; } = PolicyLevel.Interdit;

    /// <summary>Si renseigné le premier argument doit en faire partie.</summary>
    public List<string>? Subcommands { get; set; }

    /// <summary>Listes d'arguments permises EXACTE (toute la liste, comparaison ordinal-insensible).</summary>
    public List<List<string>>? ExactArgs { get; set; }

    /// <summary>Préfixes d'argument interdits (option seule, suivie de = et de sa valeur, ou collée à sa valeur).</summary>
    public List<string>? DeniedArgPrefixes { get; set; }
}
