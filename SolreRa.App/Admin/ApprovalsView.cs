/*
 * Shows the agent's pending approval requests one at a time in a large panel, with the others in a
 * clickable queue below and the last few decisions from the audit log. Refresh fetches
 * "approvals.list", keeps the current request if it is still listed and otherwise takes the first,
 * and puts every other request in the queue. ShowCurrent then switches between the request panel
 * and the empty state. A one-second timer runs only while the control is loaded and ticks each
 * countdown. A decision is sent with the context's pin, then the current request is cleared, the
 * owner is told through the changed callback, and the view refreshes.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using SolreRa.Core.Rpc;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SolreRa.App.Admin;

// La file. Un seul élément affiché en grand — une demande à la fois : ce qu'elle veut
// est dit en une phrase, l'argument complet est gardé pour celui qui veut vérifier avant
// de répondre. La file s'efface quand il n'y a rien.
public sealed partial class ApprovalsView : UserControl
{
    private readonly AdminContext _ctx;
    private readonly Action _changed;

    private readonly ObservableCollection<ApprovalItem> _queue = [];
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The current request is kept out of _queue, and each path that changes one also updates the
    /// other, so no request appears in both.
    /// </summary>
    private ApprovalItem? _current;

    public ApprovalsView(AdminContext ctx, Action changed)
    {
        _ctx = ctx;
        _changed = changed;
        InitializeComponent();
        Queue.ItemsSource = _queue;
        _tick.Tick += (_, _) =>
        {
            _current?.Tick();
            if (_current != null) HeroCountdown.Text = "Expire dans " + _current.Remaining;
            foreach (var item in _queue) item.Tick();
        };
        Loaded += (_, _) => { _tick.Start(); Refresh(); };
        Unloaded += (_, _) => _tick.Stop();
    }

    public async void Refresh()
    {
        // A null or non-array reply gives an empty list, so the view shows its empty state.
        var arr = await _ctx.TryAsync(() => _ctx.Agent.InvokeAsync("approvals.list")) as JsonArray ?? [];
        var items = arr.Where(n => n != null).Select(n => new ApprovalItem(n!)).ToList();

        // If the pending one has disappeared (decided elsewhere, timed out),
        // pick the next in line rather than showing a hole.
        if (_current == null || items.All(i => i.Id != _current.Id))
            _current = items.FirstOrDefault();
        _queue.Clear();
        // The queue is rebuilt on each refresh in the server's order, without the current request.
        foreach (var i in items.Where(i => i.Id != _current?.Id)) _queue.Add(i);

        ShowCurrent();

        await LoadHistoryAsync();
    }

    private void ShowCurrent()
    {
        var has = _current != null;
        Hero.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        Empty.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        QueuePanel.Visibility = _queue.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The Wiggle animation plays only while there is no request to show.
        if (has) Wiggle.Stop(); else Wiggle.Begin();
        if (_current == null) return;
        HeroIcon.Glyph = _current.Glyph;
        HeroSummary.Text = _current.Summary;
        HeroDetails.Text = $"Outil {_current.Tool} · profil {_current.Profile} · demandé par {_current.Origin}";
        HeroArgs.Text = _current.Arguments;
        HeroCountdown.Text = "Expire dans " + _current.Remaining;
    }

    private async Task LoadHistoryAsync()
    {
        var rows = await _ctx.TryAsync(() => _ctx.Agent.InvokeAsync("audit.query",
            new { pin = _ctx.Pin, limit = 300 })) as JsonArray ?? [];
        // Of up to 300 audit rows, only decisions starting with "approuvé" or "refus (" count, and
        // the first 8 of those are kept in the order they were returned.
        var recent = rows.Where(r => r != null).Select(r => new AuditRow(r!))
            .Where(r => r.Decision.StartsWith("approuvé") || r.Decision.StartsWith("refus ("))
            .Take(8).ToList();
        History.ItemsSource = recent;
        HistoryEmpty.Visibility = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- Interactions ----

    private void OnQueueClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not ApprovalItem i || _current == null) return;
        // This swaps the two: with A shown and a queue of [B, C], clicking C shows C and leaves
        // the queue as [A, B].
        _queue.Remove(i); _queue.Insert(0, _current); _current = i;
        ShowCurrent();
    }

    /// <summary>
    /// Both buttons go through DecideAsync, which does nothing when no request is shown.
    /// </summary>
    private void OnApprove(object sender, RoutedEventArgs e) => DecideAsync(true);
    private void OnDeny(object sender, RoutedEventArgs e) => DecideAsync(false);

    private async void OnDenyWithMessage(object sender, RoutedEventArgs e)
    {
        var box = new TextBox
        {
            PlaceholderText = "Ex. : pas ce soir, on regardera ensemble demain",
            AcceptsReturn = false, MaxLength = 200,
        };
        var dlg = new ContentDialog
        {
            XamlRoot = this.XamlRoot, Title = "Refuser avec un message", Content = box,
            PrimaryButtonText = "Refuser", CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Only the Refuser button sends the refusal, and its message may be empty. Annuler leaves
        // the request pending.
        if (await dlg.ShowAsync() == ContentDialogResult.Primary)
            await DecideAsync(false, box.Text);
    }

    private async Task DecideAsync(bool approved, string? comment = null)
    {
        if (_current == null) return;
        // The request is captured so the call and the toast refer to the request that was decided,
        // even if _current changes during the await.
        var item = _current;
        var res = await _ctx.TryAsync(() => _ctx.Agent.InvokeAsync("approvals.decide",
            new { id = item.Id, approved, comment, pin = _ctx.Pin }));
        // A true reply means the decision was recorded. Any other non-null reply means the request
        // was already gone. A null reply shows no toast here.
        if (res?.GetValue<bool>() == true)
            _ctx.Toast(approved ? "Autorisé : " + item.Summary : "Refusé : " + item.Summary,
                InfoBarSeverity.Success);
        else if (res != null)
            _ctx.Toast("Cette demande n'existe plus (déjà décidée ou expirée).",
                InfoBarSeverity.Warning);
        // _current is cleared so that Refresh shows the first remaining request instead of the one
        // just decided.
        _current = null;
        _changed();
        Refresh();
    }
}
