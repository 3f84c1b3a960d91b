using CommunityToolkit.Mvvm.ComponentModel;
using SolreRa.Core.Policy;

namespace SolreRa.App.Admin;

/// <summary>
/// Vue d'un outil : nom, description fonctionnelle et niveau de confiance
/// courant, modifiable depuis la liste des outils.
/// </summary>
public sealed partial class ToolRuleItem : ObservableObject
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    [ObservableProperty] private int levelIndex;
    /// <summary>
    /// The index is cast straight to PolicyLevel, so the order of the level picker's items must
    /// match the enum's numeric values.
    /// </summary>
    public PolicyLevel Level => (PolicyLevel)LevelIndex;
}

/// <summary>
/// Vue d'une règle par commande : niveau de confiance + liste blanche de
/// sous-commandes affichées sous forme de texte (virgules). Les réglages plus
/// pointus (arguments imposés, options bloquées) sont affichés ici en lecture
/// seule et repris tels quels — rien n'est perdu à l'enregistrement.
/// </summary>
public sealed partial class CommandRuleItem : ObservableObject
{
    public required string Name { get; init; }
    public required CommandRule Original { get; init; }
    [ObservableProperty] private int levelIndex;
    [ObservableProperty] private string subcommands = "";

    public string Advanced
    {
        get
        {
            var exact = Original.ExactArgs is { Count: > 0 } ? "arguments imposés · " : "";
            var denied = Original.DeniedArgPrefixes is { Count: > 0 } ? $"{Original.DeniedArgPrefixes.Count} options bloquées" : "";
            return exact + denied;
        }
    }

    public CommandRule ToRule()
    {
        var rule = new CommandRule { Level = (PolicyLevel)LevelIndex };
        // Blank pieces are dropped and the rest trimmed. For example, "status, , log " becomes
        // ["status", "log"].
        var list = Subcommands.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        // Text that is empty or only commas gives null, not an empty list.
        rule.Subcommands = list.Length > 0 ? [.. list] : null;
        // These collections are the same instances held by Original. They are not copies.
        rule.ExactArgs = Original.ExactArgs;
        rule.DeniedArgPrefixes = Original.DeniedArgPrefixes;
        return rule;
    }
}
