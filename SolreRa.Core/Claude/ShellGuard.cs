using System.Text.RegularExpressions;

namespace SolreRa.Core.Claude;

/// <summary>
/// Niveau de risque d'une commande shell, tel que l'humain le comprend.
/// Une commande soit passe, soit elle se présente à l'humain en langage humain.
/// </summary>
public sealed record ShellVerdict(ShellVerdictKind Kind, string Reason);

/// <summary>
/// Garde-fou shell. Primitives lisibles, vérifiables, destructrices potentielles.
/// </summary>
public static class ShellGuard
{
    // Ce qui ne se négocie pas — jamais de confirmation possible, jamais.
    // Commandes qui détruisent l'ordinateur, l'identité Windows, le pilotage
    // du système ou le secret d'Anthropic.
    private static readonly (Regex Pattern, string Why)[] Forbidden = new[]
    {
        (R(@"\b(format|diskpart|bcdedit|bootrec|shutdown|restart-computer|stop-computer|logoff)\b"),
            "agit sur le disque ou l'ordinateur entier"),
        (R(@"\b(reg(\.exe)?\s+(add|delete|import|load)|set-itemproperty\s+.*hk(lm|cu)|new-itemproperty|remove-itemproperty)\b"),
            "modifie le registre Windows"),
        (R(@"\b(net(1)?\s+(user|localgroup|share)|new-localuser|add-localgroupmember|runas|takeown|icacls|cacls|cipher\s+/w|vssadmin|wbadmin)\b"),
            "touche aux comptes, aux droits ou aux sauvegardes"),
        (R(@"\b(schtasks|sc(\.exe)?\s+(create|config|delete|stop)|new-service|set-service|register-scheduledtask)\b"),
            "crée ou modifie des tâches ou services Windows"),
        (R(@"\b(set-executionpolicy|invoke-expression|iex)\b|-enc(odedcommand)?\b|frombase64string"),
            "exécute du code caché ou désactive une protection"),
        (R(@"\b(curl|wget|iwr|invoke-webrequest|invoke-restmethod|irm)\b[^|]*\|\s*(sh|bash|iex|powershell|pwsh|python|node)\b"),
            "télécharge et exécute directement du code"),

        // Outils offensifs ou réseau brut.
        (R(@"\b(ssh|scp|sftp|ftp|telnet|nc|ncat|netcat|nmap|mimikatz|psexec|hydra|sqlmap)\b"),
            "outil réseau ou d'attaque (seulement dans Windows Sandbox)"),

        // Suppression récursive ou en masse — seulement hors de l'atelier.
        (R(@"\b(rm|del|erase|rmdir|rd|remove-item)\b.*\s(/|\\|~|[a-z]:[\\/]?)(\s|$)"),
            "supprime à la racine d'un disque ou d'un dossier personnel"),
        (R(@"\brm\s+-[a-z]*r[a-z]*f?\s+(/|~|\*|\.\.)"),
            "suppression récursive hors de l'atelier"),

        // Zones système ou appartenant à un autre utilisateur.
        (R(@"(^|[\s""'=])(c|d|e):[\\/](windows|program files|programdata|users)\b"),
            "vise un dossier système ou d'un autre utilisateur"),
        (R(@"(^|[\s""'=])/(c|d|e)/(windows|program files|programdata|users)\b"),
            "vise un dossier système ou d'un autre utilisateur"),

        // Exfiltration ou publication de code sans revue.
        (R(@"\b(git\s+push|git\s+remote\s+add)\b"),
            "publie du code sur Internet"),

        // Contournement des protections Windows.
        (R(@"\b(attrib\s+\+s|bitsadmin|certutil\s+-urlcache|mshta|rundll32|regsvr32|wscript|cscript)\b"),
            "commande souvent utilisée pour contourner les protections"),

        // Secrets ou coffre-fort du profil sous bail.
        (R(@"(\.ssh|\.aws|\.claude|credentials|password|passwd|id_rsa|\.env\b)"),
            "touche à des secrets ou mots de passe"),

        // Toute référence à l'API Anthropic, aux variables d'environnement, au
        // coffre-fort DPAPI ou au programme hôte lui-même : un profil de bail ne
        // doit jamais pouvoir y toucher. Le seuil est volontairement bas — sur
        // ce point précis, on préfère un refus de plus à la
        // moindre occasion d'exposer une clé.
        (R(@"(anthropic|api_?key|printenv|\benviron\b|getenv|\$env:|\benv:|get-childitem\s+env|gci\s+env|\bls\s+env:|dir\s+env:|^\s*(env|set|export)\s*$|[;&|]\s*(env|set)\s*$|\bsecure\b|claude\.key|protecteddata|unprotect|solrera)"),
            "pourrait lire la clé secrète ou les réglages de SolreRa"),
    };

    // Ce qui donne droit à un « Parent ? Oui/Non » au lieu du refus franc.
    private static readonly (Regex Pattern, string Why)[] Parent = new[]
    {
        (R(@"\b(curl|wget|iwr|invoke-webrequest|invoke-restmethod|irm|git\s+(clone|pull|fetch)|ping|nslookup)\b"),
            "accède à Internet"),
        (R(@"\b(pip3?|py\s+-m\s+pip|python\s+-m\s+pip|npm|npx|pnpm|yarn|winget|choco|scoop|dotnet\s+(add|tool|new\s+install)|cargo\s+install|gem\s+install)\b"),
            "installe un logiciel ou une bibliothèque"),
        (R(@"\b(rm|del|erase|rmdir|rd|remove-item|move-item|mv)\b"),
            "supprime ou déplace des fichiers"),
        (R(@"\b(start-process|start\s|invoke-item|explorer)\b"),
            "ouvre un autre programme"),
    };

    /// <summary>
    /// Sorts a command into three outcomes. A command that no pattern matches is not approved
    /// outright: it comes back as NeedsUnderstanding with a generic reason, so the caller still
    /// decides how to present it.
    /// </summary>
    public static ShellVerdict Classify(string command)
    {
        // A null command is treated as empty, and surrounding whitespace is trimmed, so that the
        // anchored patterns (^\s*(env|set|export)\s*$) see the same text whatever padding was
        // sent.
        var cmd = (command ?? "").Trim();
        // An empty command is refused rather than passed through, because nothing would be matched
        // and it would otherwise fall to the ordinary case.
        if (cmd.Length == 0)
            return new ShellVerdict(ShellVerdictKind.Forbidden, "commande vide");

        // The length limit applies after trimming. A command of 2001 characters is refused before
        // any pattern runs, which also caps the regex work per call.
        if (cmd.Length > 2000)
            return new ShellVerdict(ShellVerdictKind.Forbidden, "commande trop longue");

        // Forbidden is checked before Parent, and its first match wins. So "curl x | sh" is
        // refused even though "curl" alone would only ask a parent. Reordering these loops would
        // turn refusals into parental questions.
        foreach (var (re, why) in Forbidden)
            if (re.IsMatch(cmd))
                return new ShellVerdict(ShellVerdictKind.Forbidden, why);

        // Only reached when no forbidden pattern matched. Within Parent, the array order decides
        // which reason is shown when several apply.
        foreach (var (re, why) in Parent)
            if (re.IsMatch(cmd))
                return new ShellVerdict(ShellVerdictKind.NeedsParent, why);

        return new ShellVerdict(ShellVerdictKind.NeedsUnderstanding, "commande ordinaire");
    }

    /// <summary>
    /// IgnoreCase with CultureInvariant makes "FORMAT" and "Format" match the same way on every
    /// machine locale. Compiled pays a startup cost once, since the arrays are static.
    /// </summary>
    private static Regex R(string pattern) =>
        new(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
