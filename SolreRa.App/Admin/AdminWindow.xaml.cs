/*
 * Hosts the parent area behind a code gate, then a navigation shell of pages that talk to the
 * agent. The gate asks the agent whether a code exists and either creates one or verifies it. Only
 * after that succeeds is the code kept in memory, and the shared context reads it through a
 * callback for later agent calls. Locking, whether manual or after ten idle minutes, clears the
 * code, drops the current page and shows the gate again.
 */
using System.Text.Json.Nodes;
using SolreRa.App.Services;
using SolreRa.Core.Rpc;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace SolreRa.App.Admin;

/// <summary>
/// Espace parent, protégé par le code parent et verrouillé après dix minutes d'inactivité.
/// </summary>
public sealed partial class AdminWindow : Window
{
    private readonly AgentLink _agent;
    private readonly AdminContext _ctx;
    private bool _creating;
    private string _pin = "";
    private ApprovalsView? _approvals;
    /// <summary>
    /// Runs only while unlocked: it is started by Unlock and stopped by Lock and on close.
    /// </summary>
    private readonly DispatcherTimer _idle = new() { Interval = TimeSpan.FromMinutes(10) };

    public AdminWindow(AgentLink agent)
    {
        _agent = agent;
        InitializeComponent();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "torlafen.ico"));
        WindowTheme.Apply(AppWindow);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1180, 820));
        // The context gets a lambda rather than the code itself, so it always sees the current
        // value, including the empty string after a lock.
        _ctx = new AdminContext(agent, () => _pin, ShowToast);
        _idle.Tick += (_, _) => Lock();
        // Clearing the held code on close means nothing can reuse it for agent calls after the
        // window is gone; the idle timer stops with it so it never locks a closed window.
        Closed += (_, _) => { _pin = ""; _idle.Stop(); };
        ((FrameworkElement)Content).Loaded += async (_, _) => await PrepareGateAsync();
        // Toute activité remet le compteur à zéro : on ne verrouille qu'au vrai repos.
        Content.PointerMoved += (_, _) => RestartIdle();
        Content.KeyDown += (_, _) => RestartIdle();
    }

    private void RestartIdle()
    {
        // Activity on the locked gate must not start the timer, so it is only restarted when
        // already running.
        if (_idle.IsEnabled)
        {
            _idle.Stop();
            _idle.Start();
        }
    }

    private async Task PrepareGateAsync()
    {
        // The context receives the window's XamlRoot each time the gate is prepared.
        _ctx.Root = Content.XamlRoot;
        GateError.Text = "";
        // With no agent the code box is hidden, which OnGate treats as a request to retry this
        // check.
        if (!_agent.IsConnected)
        {
            GateHint.Text = "L'Agent Torlafen n'est pas démarré : l'espace parent a besoin de lui (règles, journal, autorisations).";
            GateButton.Content = "Réessayer";
            PinBox.Visibility = Visibility.Collapsed;
            return;
        }
        PinBox.Visibility = Visibility.Visible;
        var status = await _ctx.TryAsync(() => _agent.InvokeAsync("admin.pinStatus"));
        // Creation mode needs an explicit false; a null status or a missing field compares unequal
        // to false, so the gate falls back to asking for the existing code.
        _creating = status?["configured"]?.GetValue<bool>() == false;
        GateTitle.Text = _creating ? "Crée ton code parent" : "Espace parent";
        GateHint.Text = _creating
            ? "Premier lancement : choisis un code (4 caractères minimum). Il protège les autorisations, les règles et le journal."
            : "Entre le code parent pour gérer les autorisations de Torlafen.";
        PinConfirm.Visibility = _creating ? Visibility.Visible : Visibility.Collapsed;
        GateButton.Content = _creating ? "Créer le code" : "Déverrouiller";
        PinBox.Focus(FocusState.Programmatic);
    }

    private void OnPinKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            OnGate(sender, e);
        }
    }

    private async void OnGate(object sender, RoutedEventArgs e)
    {
        if (!_agent.IsConnected || PinBox.Visibility == Visibility.Collapsed)
        {
            await PrepareGateAsync();
            return;
        }

        // Disabling the button blocks a second submit while the agent call is pending; finally
        // re-enables it on every path.
        GateButton.IsEnabled = false;
        try
        {
            var pin = PinBox.Password;
            if (_creating)
            {
                if (pin != PinConfirm.Password)
                {
                    GateError.Text = "Les deux codes ne sont pas identiques.";
                    return;
                }
                await _agent.InvokeAsync("admin.setPin", new { newPin = pin });
            }
            else
            {
                var ok = await _agent.InvokeAsync("admin.verifyPin", new { pin });
                // A null reply counts as a wrong code, just like false.
                if (ok is null || !ok.GetValue<bool>())
                {
                    GateError.Text = "Code incorrect. Après 5 essais, il faut attendre une minute.";
                    PinBox.Password = "";
                    return;
                }
            }
            // Reached only when setPin returned without throwing or verifyPin returned true.
            _pin = pin;
            Unlock();
        }
        catch (RpcException ex)
        {
            GateError.Text = ex.Message;
        }
        finally
        {
            GateButton.IsEnabled = true;
            PinConfirm.Password = "";
        }
    }

    private void Unlock()
    {
        PinBox.Password = "";
        Gate.Visibility = Visibility.Collapsed;
        Shell.Visibility = Visibility.Visible;
        _idle.Start();
        // Selecting the first item raises the selection change that builds the first page.
        Nav.SelectedItem = Nav.MenuItems[0];
        // Not awaited: the badge fills in after the shell is already shown.
        RefreshBadgeAsync();
    }

    private void OnLock(object sender, RoutedEventArgs e) => Lock();

    private void Lock()
    {
        _idle.Stop();
        _pin = "";
        // Dropping the page and the approvals reference leaves no agent data on screen while
        // locked.
        Page.Content = null;
        _approvals = null;
        // Without a selection, the next unlock's selection raises the navigation event again.
        Nav.SelectedItem = null;
        Shell.Visibility = Visibility.Collapsed;
        Gate.Visibility = Visibility.Visible;
        // Re-queries the agent, so the gate reflects whether a code now exists.
        _ = PrepareGateAsync();
    }

    private void OnNavigate(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        var tag = (args.SelectedItem as NavigationViewItem)?.Tag as string;
        Toast.IsOpen = false;
        // Reset first so that only an approvals page is ever held; the assignment inside the
        // switch captures it, and for "policy" the field stays null so OnApprovalsChanged only
        // updates the badge.
        _approvals = null;
        Page.Content = tag switch
        {
            "approvals" => _approvals = new ApprovalsView(_ctx, () => _ = RefreshBadgeAsync()),
            "policy" => new PolicyView(_ctx),
            "audit" => new AuditView(_ctx),
            "status" => new StatusView(_ctx),
            _ => null,
        };
    }

    /// <summary>Met à jour le badge et la page Autorisations.</summary>
    public void OnApprovalsChanged()
    {
        // Fire-and-forget; the page refresh below runs only if the approvals page is currently
        // open.
        _ = RefreshBadgeAsync();
        _approvals?.Refresh();
    }

    private async Task RefreshBadgeAsync()
    {
        if (!_agent.IsConnected)
        {
            return;
        }
        // A failed call or a non-array reply becomes null, which counts as zero pending requests.
        var list = await _ctx.TryAsync(() => _agent.InvokeAsync("approvals.list")) as JsonArray;
        var count = list?.Count ?? 0;
        PendingBadge.Value = count;
        PendingBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // For example, a count of 3 picks the last arm and reads "3 demandes attendent ta
        // réponse.".
        HeaderStatus.Text = count switch
        {
            0 => "Tout est calme : aucune demande en attente.",
            1 => "1 demande attend ta réponse.",
            _ => $"{count} demandes attendent ta réponse.",
        };
    }

    /// <summary>
    /// Handed to the context at construction, so the pages report messages through this one bar.
    /// </summary>
    private void ShowToast(string message, InfoBarSeverity severity)
    {
        Toast.Message = message;
        Toast.Severity = severity;
        Toast.IsOpen = true;
    }
}
