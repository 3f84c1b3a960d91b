using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SolreRa.Core.Tools;
using Windows.ApplicationModel.DataTransfer;

namespace SolreRa.App.Admin;

/// <summary>Journal des actions : qui a fait quoi, quand, et la décision — filtrable et exportable, sans quitter l'application.</summary>
public sealed partial class AuditView : UserControl
{
    private const string All = "Tous";
    private readonly AdminContext _ctx;
    private bool _ready;
    private List<AuditRow> _rows = [];

    public AuditView(AdminContext ctx)
    {
        _ctx = ctx;
        InitializeComponent();

        ToolFilter.ItemsSource = new[] { All }
            .Concat(ToolCatalog.All().Select(t => t.Name).OrderBy(n => n))
            .Concat(["policy.set", "claude.guard"])
            .ToList();
        DecisionFilter.ItemsSource = new[] { All, "auto", "approuvé", "refus", "erreur" };
        OriginFilter.ItemsSource = new[] { All, "app", "web", "mcp", "relais" };
        ToolFilter.SelectedIndex = DecisionFilter.SelectedIndex = OriginFilter.SelectedIndex = 0;
        Loaded += async (_, _) => { _ready = true; await LoadAsync(); };
    }

    private async Task<bool> LoadAsync()
    {
        // Any failed call or non-array result returns false early and keeps the previous rows and
        // list as they are, so a failed refresh leaves the journal on screen.
        if (await _ctx.TryAsync(() => _ctx.Agent.InvokeAsync("audit.query", new { pin = _ctx.Pin, limit = 2000 })) is not JsonArray rows) return false;
        _rows = rows.Where(r => r is not null).Select(r => new AuditRow(r!)).ToList();
        Apply();
        return true;
    }

    private void Apply()
    {
        var tool = SelectedFilter(ToolFilter);
        var decision = SelectedFilter(DecisionFilter);
        var origin = SelectedFilter(OriginFilter);
        // Decision matches by prefix, ignoring case, so "refus" also keeps longer values that begin
        // with it. Origin matches one of its parts: the Agent writes the client kind, then the origin
        // it asked for ("app:web", "mcp:claude"), so "web" finds "app:web" and "app" finds all three
        // of "app", "app:web" and "app:terminal". The tool must match exactly.
        var shown = _rows.Where(r => (tool is null || r.Tool == tool)
                                     && (decision is null || r.Decision.StartsWith(decision, StringComparison.OrdinalIgnoreCase))
                                     && (origin is null || r.Origin.Split(':').Contains(origin, StringComparer.OrdinalIgnoreCase)))
                         .Take(500).ToList();
        Entries.ItemsSource = shown;
        var refused = shown.Count(r => r.Decision.StartsWith("refus"));
        Summary.Text = $"{shown.Count} entrée(s) affichée(s) sur {_rows.Count} · {refused} refus.";
    }

    /// <summary>
    /// SelectionChanged fires while the constructor sets the first indexes; _ready stays false
    /// until Loaded, so those events never filter an empty list.
    /// </summary>
    private void OnFilter(object sender, SelectionChangedEventArgs e) { if (_ready) Apply(); }
    private async void OnRefresh(object sender, RoutedEventArgs e) { if (await LoadAsync()) _ctx.Toast("Journal actualisé."); }

    private void OnClearFilters(object sender, RoutedEventArgs e)
    {
        ToolFilter.SelectedIndex = DecisionFilter.SelectedIndex = OriginFilter.SelectedIndex = 0;
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // Copies only what is shown, after filters and the 500 cap; with no items set yet, only
        // the header line is copied.
        var lines = (Entries.ItemsSource as IEnumerable<AuditRow> ?? []).Select(r =>
            string.Join('\t', r.Time, r.Tool, r.Decision, r.Origin, r.Profile, r.Duration, r.Arguments, r.Detail));
        var package = new DataPackage();
        package.SetText("heure\toutil\tdécision\torigine\tprofil\tdurée\targuments\tdétail\n" + string.Join('\n', lines));
        Clipboard.SetContent(package);
        _ctx.Toast("Entrées copiées : colle-les dans un tableur.");
    }

    /// <summary>
    /// Null means no filter: the "Tous" entry or no selection.
    /// </summary>
    private static string? SelectedFilter(ComboBox c) => c.SelectedItem is string s && s != All ? s : null;
}
