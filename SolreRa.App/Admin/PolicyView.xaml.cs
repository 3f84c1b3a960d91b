/*
 * Loads the policy document from the agent with "policy.get", lets the user choose the active
 * profile and edit one profile's tool and command levels, then sends the whole document back with
 * "policy.set" and the context's pin. Edits live in two observable collections bound to the lists.
 * Collect copies them into the profile named by _edited, and it runs before another profile is
 * opened and before saving. Show clears _edited so the next Collect cannot write old rows into a
 * newly loaded document. Reload and reset both replace the document in memory only, so unsaved
 * edits are discarded.
 */
using SolreRa.Core.Configuration;
using SolreRa.Core.Policy;
using SolreRa.Core.Tools;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolreRa.App.Admin;

public sealed partial class PolicyView : UserControl
{
    private readonly AdminContext _ctx;
    private readonly ObservableCollection<ToolRuleItem> _tools = [];
    private readonly ObservableCollection<CommandRuleItem> _commands = [];
    private PolicyDocument? _doc;
    /// <summary>
    /// Names the profile whose rules currently fill _tools and _commands. While it is null, Collect
    /// does nothing.
    /// </summary>
    private string? _edited;

    /// <summary>
    /// The tool rows come from this catalog, not from the profile, so a tool that the profile does
    /// not list appears with the level Interdit.
    /// </summary>
    private static readonly Dictionary<string, string> Descriptions =
        ToolCatalog.All().ToDictionary(t => t.Name, t => t.Description);

    public PolicyView(AdminContext ctx)
    {
        _ctx = ctx;
        InitializeComponent();
        Tools.ItemsSource = _tools;
        Commands.ItemsSource = _commands;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // If the call yields anything other than a JsonNode, the view keeps its current state.
        if (await _ctx.TryAsync(() => _ctx.Agent.InvokeAsync("policy.get")) is not JsonNode node) return;
        Show(JsonSerializer.Deserialize<PolicyDocument>(node, Json.Options)!);
    }

    private void Show(PolicyDocument doc)
    {
        _doc = doc;
        var names = doc.Profiles.Keys.OrderBy(k => k).ToList();
        ActiveProfile.ItemsSource = names;
        // The match ignores case. If no name matches the document's active profile, nothing is
        // selected.
        ActiveProfile.SelectedItem = names.FirstOrDefault(n => n.Equals(doc.ActiveProfile, StringComparison.OrdinalIgnoreCase));
        EditedProfile.ItemsSource = names;
        _edited = null;
        EditedProfile.SelectedItem = ActiveProfile.SelectedItem;
        Timeout.Value = doc.ApprovalTimeoutSeconds;
    }

    private void OnEditedProfileChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_doc is null || EditedProfile.SelectedItem is not string name) return;
        Collect();                          // enregistre l'édition en cours avant d'en ouvrir une autre
        _edited = name;
        var profile = _doc.Profiles[name];

        _tools.Clear();
        foreach (var (tool, text) in Descriptions.OrderBy(d => d.Key))
            _tools.Add(new ToolRuleItem
            {
                Name = tool,
                Description = text,
                LevelIndex = profile.Tools.TryGetValue(tool, out var lv) ? (int)lv : (int)PolicyLevel.Interdit
            });

        _commands.Clear();
        foreach (var (cmd, rule) in profile.Commands.OrderBy(c => c.Key))
            _commands.Add(new CommandRuleItem
            {
                Name = cmd,
                Original = rule,
                LevelIndex = (int)rule.Level,
                Subcommands = string.Join(", ", rule.Subcommands ?? [])
            });
    }

    /// <summary>Recopie l'interface dans le profil en cours d'édition.</summary>
    private void Collect()
    {
        if (_doc is null || _edited is null) return;
        var profile = _doc.Profiles[_edited];
        // Interdit tools are dropped from the stored map, because a missing entry is read back as
        // Interdit when the profile is reopened. Names are unique here: tool rows come from
        // dictionary keys, and adding a command rejects case-insensitive duplicates.
        profile.Tools = _tools.Where(t => t.Level != PolicyLevel.Interdit)
                              .ToDictionary(t => t.Name, t => t.Level, StringComparer.OrdinalIgnoreCase);
        profile.Commands = _commands.ToDictionary(c => c.Name, c => c.ToRule(), StringComparer.OrdinalIgnoreCase);
    }

    private void OnAddCommand(object sender, RoutedEventArgs e)
    {
        // A null result is treated as input that is not a bare program name.
        var name = PolicyEngine.NormalizeExecutable(NewCommand.Text.Trim());
        if (name is null)
        {
            _ctx.Toast("Donne seulement le nom du programme, sans chemin (ex. npm).", InfoBarSeverity.Warning);
            return;
        }
        if (PolicyEngine.AlwaysForbidden.Contains(name))
        {
            _ctx.Toast($"« {name} » est un interpréteur de commandes : toujours interdit.", InfoBarSeverity.Error);
            return;
        }
        // A name already in the list is ignored silently, and the typed text is kept.
        if (_commands.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) return;
        // A new command starts at Approbation with an empty rule.
        _commands.Add(new CommandRuleItem { Name = name, Original = new CommandRule(), LevelIndex = (int)PolicyLevel.Approbation });
        NewCommand.Text = "";
        _ctx.Toast($"« {name} » ajouté en mode approbation. Pense à enregistrer.", InfoBarSeverity.Informational);
    }

    private void OnRemoveCommand(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the command name. This lookup compares ordinally, unlike the
        // case-insensitive check in OnAddCommand.
        if ((sender as FrameworkElement)?.Tag is string name &&
            _commands.FirstOrDefault(c => c.Name == name) is { } item) _commands.Remove(item);
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (_doc is null) return;
        Collect();
        _doc.ActiveProfile = ActiveProfile.SelectedItem as string ?? _doc.ActiveProfile;
        // An empty number box gives NaN, which falls back to 120 seconds. Other values are
        // truncated, for example 45.7 becomes 45.
        _doc.ApprovalTimeoutSeconds = double.IsNaN(Timeout.Value) ? 120 : (int)Timeout.Value;
        // The success toast appears only when TryAsync returns a non-null result.
        if (await _ctx.TryAsync(() => _ctx.Agent.InvokeAsync("policy.set", new { document = _doc, pin = _ctx.Pin })) is not null)
            _ctx.Toast($"Règles enregistrées. Profil actif : {_doc.ActiveProfile}.", InfoBarSeverity.Success);
    }

    /// <summary>
    /// Any edits that have not been saved are lost on reload.
    /// </summary>
    private async void OnReload(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void OnResetDefaults(object sender, RoutedEventArgs e)
    {
        var result = await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Rétablir les règles par défaut ?",
            Content = "Profil enfant très limité (python, node, git en lecture, ping…), Sandbox sur approbation. Tes réglages actuels seront remplacés.",
            PrimaryButtonText = "Rétablir",
            CloseButtonText = "Annuler"
        }.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            _edited = null;
            // Only the in-memory document is replaced. The agent keeps its old rules until OnSave
            // sends this one.
            Show(PolicyDocument.CreateDefault());
            _ctx.Toast("Règles par défaut chargées : clique sur « Enregistrer les règles » pour les appliquer.", InfoBarSeverity.Informational);
        }
    }
}
