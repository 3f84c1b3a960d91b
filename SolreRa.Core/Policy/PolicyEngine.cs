/*
 * Decides whether a profile may run a tool and returns a level with a French reason. Evaluate
 * checks the profile and its tool entry, and returns that tool's level for every tool except
 * command.run. For command.run it reads the executable and its arguments from the JSON arguments
 * and passes them to EvaluateCommand. EvaluateCommand checks the program name, the hard-coded
 * forbidden set, the profile's rule, denied prefixes, exact argument lists and subcommands, in
 * that order. The first check that fails decides the result.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SolreRa.Core.Policy;

public sealed record PolicyDecision(PolicyLevel Level, string Reason)
{
    /// <summary>
    /// Only Auto counts as allowed, so callers must treat an Approbation result as not yet
    /// runnable.
    /// </summary>
    public bool Allowed => Level == PolicyLevel.Auto;
}

/// <summary>
/// Décide si un outil peut s'exécuter pour un profil.
/// </summary>
public static partial class PolicyEngine
{
    /// <summary>
    /// Ces programmes peuvent exécuter du code arbitraire.
    /// Interdits quoi que dise la politique.
    /// </summary>
    public static readonly HashSet<string> AlwaysForbidden = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd", "powershell", "pwsh", "powershell_ise", "wsl", "bash", "sh",
        "wscript", "cscript", "mshta", "runas", "rundll32", "regsvr32", "reg",
        "schtasks", "sc", "net", "net1", "certutil", "bitsadmin", "msiexec",
        "wmic", "conhost", "explorer", "start", "sudo"
    };

    public static PolicyDecision Evaluate(PolicyDocument doc, string profile, string tool, JsonObject args)
    {
        if (!doc.Profiles.TryGetValue(profile, out var p))
        {
            return new(PolicyLevel.Interdit, "Profil inconnu : « " + profile + " ».");
        }

        // A tool absent from the profile is refused just like an explicit Interdit.
        if (!p.Tools.TryGetValue(tool, out var toolLevel))
        {
            return new(PolicyLevel.Interdit, $"L'outil « {tool} » n'est pas autorisé pour le profil « {profile} ».");
        }

        if (toolLevel == PolicyLevel.Interdit)
        {
            return new(PolicyLevel.Interdit, $"L'outil « {tool} » est interdit pour le profil « {profile} ».");
        }

        // Tools other than command.run never look at their arguments here.
        if (!tool.Equals("command.run", StringComparison.OrdinalIgnoreCase))
        {
            return new(toolLevel, toolLevel == PolicyLevel.Auto ? "autorisé" : "approbation requise");
        }

        string executable;
        IReadOnlyList<string> cmdArgs;
        try
        {
            // A missing executable becomes "", which fails the name pattern in NormalizeExecutable
            // and is then refused. A non-string value throws, which the catch below turns into a
            // refusal.
            executable = args?["executable"]?.GetValue<string>() ?? "";
            var argsArr = args?["args"] as JsonArray;
            // Null array elements become "". A missing or non-array "args" is treated as no
            // arguments.
            cmdArgs = argsArr?.Select(x => x?.GetValue<string>() ?? "").ToList() ?? [];
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or System.Text.Json.JsonException)
        {
            return new(PolicyLevel.Interdit, "Arguments de commande invalides.");
        }

        // command.run combine l'outil ET le programme : on prend le pire des deux.
        var cmdDecision = EvaluateCommand(p, executable, cmdArgs);
        // The level is the larger numeric enum value of the two, which the comment above calls the
        // worse one. The reason always comes from the command check.
        return new((PolicyLevel)Math.Max((int)toolLevel, (int)cmdDecision.Level), cmdDecision.Reason);
    }

    /// <summary>Liste blanche par programme pour command.run.</summary>
    public static PolicyDecision EvaluateCommand(ProfilePolicy p, string executable, IReadOnlyList<string> args)
    {
        var name = NormalizeExecutable(executable);
        if (name is null)
        {
            return new(PolicyLevel.Interdit, "Donne seulement le nom du programme (ex. « python »), sans chemin.");
        }

        // This check runs before the profile lookup, so no policy file can allow these programs.
        if (AlwaysForbidden.Contains(name))
        {
            return new(PolicyLevel.Interdit, "« " + name + " » est un interpréteur de commandes : toujours interdit.");
        }

        if (!p.Commands.TryGetValue(name, out var rule) || rule.Level == PolicyLevel.Interdit)
        {
            return new(PolicyLevel.Interdit, "Le programme « " + name + " » n'est pas dans la liste autorisée.");
        }

        if (rule.DeniedArgPrefixes is { Count: > 0 } denied)
        {
            foreach (var arg in args)
            {
                foreach (var bad in denied)
                {
                    // Worked example for git with "-c" denied: "-ccore.x=y" is neither equal to
                    // "-c" nor starts with "-c=". Because "-c" is two characters, starts with '-'
                    // and the argument starts with "-c" but not "--", it is refused. A "--" entry
                    // such as "--output" also refuses any argument that begins with it.
                    if (arg.Equals(bad, StringComparison.OrdinalIgnoreCase)
                        || arg.StartsWith(bad + "=", StringComparison.OrdinalIgnoreCase)
                        || (bad.StartsWith("--") && arg.StartsWith(bad, StringComparison.OrdinalIgnoreCase))
                        || (bad.Length == 2 && bad[0] == '-' && arg.StartsWith(bad, StringComparison.Ordinal) && !arg.StartsWith("--")))
                    {
                        return new(PolicyLevel.Interdit, $"L'option « {arg} » est interdite pour « {name} ».");
                    }
                }
            }
        }

        // The arguments must equal one listed set entry by entry, ignoring case. With ipconfig's
        // [[], ["/all"]], "ipconfig" and "ipconfig /ALL" pass, but "ipconfig /release" is refused.
        // The empty set is shown as just "ipconfig" after Trim.
        if (rule.ExactArgs is { Count: > 0 } exact &&
            !exact.Any(e => e.Count == args.Count && e.Zip(args).All(z => z.First.Equals(z.Second, StringComparison.OrdinalIgnoreCase))))
        {
            return new(PolicyLevel.Interdit, "Seuls ces usages de « " + name + " » sont permis : " +
                string.Join(" ; ", exact.Select(e => (name + " " + string.Join(' ', e)).Trim())) + ".");
        }

        // Only the first argument is checked, and a call with no arguments is refused. With the
        // enfant git rule, "git status -s" passes and "git push" does not.
        if (rule.Subcommands is { Count: > 0 } subs
            && (args.Count == 0 || !subs.Contains(args[0], StringComparer.OrdinalIgnoreCase)))
        {
            return new(PolicyLevel.Interdit, $"Sous-commandes permises pour « {name} » : {string.Join(", ", subs)}.");
        }

        return new(rule.Level, rule.Level == PolicyLevel.Auto ? "autorisé" : "approbation requise");
    }

    [GeneratedRegex(@"^[A-Za-z0-9_\-\.]{1,64}$")]
    private static partial Regex SafeName();

    /// <summary>
    /// Normalise la clé/le nom d'un programme. null = invalide (chemin,
    /// espace, caractère spécial) — alors interdit.
    /// </summary>
    public static string? NormalizeExecutable(string executable)
    {
        // The name may use only letters, digits, '_', '-' and '.', up to 64 characters, so paths,
        // spaces and "" give null.
        var e = executable.Trim();
        if (!SafeName().IsMatch(e))
        {
            return null;
        }

        foreach (var ext in new[] { ".exe", ".cmd", ".bat", ".com" })
        {
            if (e.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            {
                return e[..^ext.Length];
            }
        }

        // Only the first matching extension is removed. "python.exe" gives "python" and keeps its
        // case. A remaining dot without a known extension, as in "python3.11", gives null.
        return e.Contains('.') ? null : e;
    }
}
