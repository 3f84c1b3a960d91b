/*
 * Hosts the web interface in a WebView2 inside a window that hides itself when closed, unless
 * AllowClose is set. The constructor sets up the window and links agent connection changes to the
 * status bar. Loading the web view waits until Root has loaded. InitWebAsync creates the WebView2
 * environment, installs a WebBridge and limits navigation and permissions to the bridge's origin.
 * The bar is driven by the agent's connection and the number of pending approvals, which
 * OnApprovalsChanged also forwards to the page. TalkPressed emits a "down" event, and a 40 ms
 * polling timer emits "up" once the key is released.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Foundation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using SolreRa.App.Services;
using SolreRa.Core.Configuration;
using WinRT.Interop;

namespace SolreRa.App;

/// <summary>La fenêtre Torlafen : l'interface web dans un WebView2.</summary>
public sealed partial class MainWindow : Window
{
    private readonly AgentLink _agent;
    private readonly HostSettings _settings;
    private readonly string _url;
    /// <summary>
    /// Stays null until InitWebAsync creates it, so every Emit call goes through ?. and is skipped
    /// before the page is ready.
    /// </summary>
    private WebBridge _bridge = null!;

    // Touche de parole : maintien de l'espace, relâchement = arrêt.
    private DispatcherQueueTimer? _talkTimer;
    /// <summary>
    /// Ignores repeated TalkPressed calls during one hold, so each hold sends exactly one "down"
    /// and one "up".
    /// </summary>
    private bool _talking;

    // Action du bouton de la barre d'état.
    private Action? _statusAction;

    /// <summary>La fermeture est interceptée pour rester dans la barre d'état ; posé à true pour un vrai arrêt.</summary>
    public bool AllowClose { get; set; }

    public MainWindow(AgentLink agent, HostSettings settings)
    {
        _agent = agent;
        _settings = settings;
        _url = settings.ActiveUrl;
        InitializeComponent();

        Title = "Torlafen";
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "torlafen.ico"));
        WindowTheme.Apply(AppWindow);
        AppWindow.Resize(new global::Windows.Graphics.SizeInt32(1280, 860));
        // Croix et Alt+F4 : on descend dans la barre d'état au lieu de quitter.
        AppWindow.Closing += (_, e) =>
        {
            if (AllowClose)
            {
                return;
            }
            // Cancelling the close and hiding keeps the window object and its web view alive for
            // ShowAndFocus to bring back.
            e.Cancel = true;
            AppWindow.Hide();
        };

        Bounce.Begin();
        // The handler is queued onto the window's dispatcher so that UpdateStatus changes the
        // controls on the UI thread, whatever thread raised the event.
        _agent.ConnectionChanged += _ => DispatcherQueue.TryEnqueue(UpdateStatus);
        Root.Loaded += async (_, _) => await InitWebAsync();
        UpdateStatus();
    }

    private async Task InitWebAsync()
    {
        try
        {
            // A null browser folder makes WebView2 use the installed runtime, and the profile is
            // kept in its own folder under HostPaths.UserData.
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(
                null, Path.Combine(HostPaths.UserData, "WebView2"), new CoreWebView2EnvironmentOptions());
            await Web.EnsureCoreWebView2Async(environment);

            var core = Web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;

            _bridge = new WebBridge(core, _agent, _url);
            await _bridge.InstallAsync();

            // Toute navigation hors de l'origine de l'interface est bloquée.
            core.NavigationStarting += (_, e) =>
            {
                // A navigation goes through only if its origin equals the bridge's origin or its
                // address starts with "about:".
                if (WebBridge.OriginOf(e.Uri) != _bridge.Origin && !e.Uri.StartsWith("about:", StringComparison.Ordinal))
                {
                    e.Cancel = true;
                }
            };
            // Marking the request handled without supplying a window suppresses pop-ups entirely.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            // Micro, notifications et presse-papiers : réservés à l'interface elle-même ; le reste est refusé.
            core.PermissionRequested += (_, e) =>
            {
                var mine = WebBridge.OriginOf(e.Uri) == _bridge.Origin;
                // The "is … or …" pattern binds before &&, so a request is allowed only from the
                // interface's own origin and only for one of the three listed kinds.
                e.State = mine && e.PermissionKind is CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Notifications or CoreWebView2PermissionKind.ClipboardRead
                    ? CoreWebView2PermissionState.Allow
                    : CoreWebView2PermissionState.Deny;
            };
            core.NavigationCompleted += (_, e) =>
            {
                Bounce.Stop();
                Splash.Visibility = Visibility.Collapsed;
                // The splash is removed on every completion, and a failed load replaces it with a
                // status bar whose button reloads the page.
                if (!e.IsSuccess)
                {
                    ShowStatus("\uE783", $"Impossible d'ouvrir {_url} ({e.WebErrorStatus}).", "Réessayer", () => Web.Reload());
                }
                else
                {
                    UpdateStatus();
                }
            };

            core.Navigate(_url);
        }
        catch (Exception ex) when (ex is COMException or FileNotFoundException)
        {
            // The splash stays visible with this message because no navigation ever starts.
            SplashText.Text = "Le composant Microsoft Edge WebView2 est introuvable. Installe « WebView2 Runtime » puis relance Torlafen.";
        }
    }

    // --- barre d'état ---

    public void OnApprovalsChanged(JsonNode? p)
    {
        var pending = p?["pending"] as JsonArray;
        // An "added" entry means a new request, whatever else is present. Otherwise a "removed"
        // entry is mapped from "approved": true gives approved, false gives refused, and missing
        // or null gives expired. With neither entry the state is unchanged.
        var change = p?["added"] is not null
            ? "en attente"
            : (p?["removed"] is null ? "inchangé" : p?["approved"]?.GetValue<bool?>() switch { true => "approuvée", false => "refusée", null => "expirée" });
        // For example, {"pending":[a,b],"removed":…,"approved":false} emits pending 2, change
        // "refusée" and null tool and summary, then shows the two-request message.
        _bridge?.Emit("approval", new
        {
            pending = pending?.Count ?? 0,
            change,
            tool = p?["added"]?["tool"]?.GetValue<string>(),
            summary = p?["added"]?["summary"]?.GetValue<string>(),
        });
        UpdateStatus(pending?.Count ?? 0);
    }

    /// <summary>
    /// Assumes there are no pending requests, so it either shows the disconnected message or hides
    /// the bar.
    /// </summary>
    private void UpdateStatus() => UpdateStatus(0);

    private void UpdateStatus(int pending)
    {
        // The disconnected message takes priority over any pending approvals.
        if (!_agent.IsConnected)
        {
            ShowStatus("\uE7BA", "L'Agent Torlafen n'est pas démarré : les outils de l'ordinateur sont indisponibles. La discussion marche quand même.", null, null);
            return;
        }
        if (pending > 0)
        {
            ShowStatus("\uE823",
                pending == 1 ? "Torlafen attend l'accord d'un parent pour une action." : $"Torlafen attend l'accord d'un parent ({pending} demandes).",
                "Voir la demande", () => (Application.Current as App)?.OpenAdmin());
            return;
        }
        StatusBar.Visibility = Visibility.Collapsed;
    }

    private void ShowStatus(string glyph, string text, string? action, Action? onAction)
    {
        StatusIcon.Glyph = glyph;
        StatusText.Text = text;
        _statusAction = onAction;
        StatusAction.Content = action;
        // A null label hides the button, so the stored action can't be triggered.
        StatusAction.Visibility = action is null ? Visibility.Collapsed : Visibility.Visible;
        StatusBar.Visibility = Visibility.Visible;
    }

    private void OnStatusAction(object sender, RoutedEventArgs e) => _statusAction?.Invoke();

    // --- appels venus de l'application ---

    public void ShowAndFocus()
    {
        AppWindow.Show();
        Activate();
        // Brings the window to the foreground through its native handle, after Activate.
        Native.SetForegroundWindow(WindowNative.GetWindowHandle(this));
    }

    public void Toggle()
    {
        // Hides only a visible window that is not minimized. A hidden or minimized window, or a
        // presenter that is not overlapped, is shown and focused.
        if (AppWindow.IsVisible && AppWindow.Presenter is OverlappedPresenter { State: not OverlappedPresenterState.Minimized })
        {
            AppWindow.Hide();
        }
        else
        {
            ShowAndFocus();
        }
    }

    public void OpenAtelier()
    {
        ShowAndFocus();
        // Trimming every trailing slash leaves exactly one slash before "#/atelier".
        Web.CoreWebView2?.Navigate(_url.TrimEnd('/') + "/#/atelier");
    }

    // --- touche de parole ---

    public void TalkPressed()
    {
        if (_talking)
        {
            return;
        }
        _talking = true;
        _bridge?.Emit("ptt", new { @event = "down" });
        // Maintien : le signal s'éteint quand la touche espace est relâchée.
        _talkTimer ??= DispatcherQueue.CreateTimer();
        _talkTimer.Interval = TimeSpan.FromMilliseconds(40);
        _talkTimer.IsRepeating = true;
        _talkTimer.Tick += OnTalkTick;
        _talkTimer.Start();
    }

    private void OnTalkTick(DispatcherQueueTimer t, object _)
    {
        // Tests the high bit 0x8000 of the state for key code 0x20. While that bit is set the key
        // is still held and polling continues.
        if ((Native.GetAsyncKeyState(0x20) & 0x8000) != 0)
        {
            return;
        }
        // Stopping the timer and detaching the handler before clearing _talking lets the next
        // press restart cleanly with a single handler.
        t.Stop();
        t.Tick -= OnTalkTick;
        _talking = false;
        _bridge?.Emit("ptt", new { @event = "up" });
    }

}
