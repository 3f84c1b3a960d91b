/*
 * Shows the state of the local agent, the HTTP MCP endpoint, the relay and Claude Code, and edits
 * the agent's settings. Each load asks the agent for "status" and "settings.get" through the
 * context's TryAsync, and a null reply turns the matching panel red, yellow or back to its
 * defaults. Saving sends three PIN-bearing commands in a fixed order, stops at the first null
 * reply, and then reloads the whole view.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using SolreRa.App.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace SolreRa.App.Admin;

public sealed partial class StatusView : UserControl
{
    private readonly AdminContext _ctx;
    /// <summary>
    /// Set from the last settings load that returned data. It stays empty until then, so
    /// OnOpenWorkspace does nothing.
    /// </summary>
    private string _workspace = "";

    public StatusView(AdminContext ctx)
    {
        _ctx = ctx;
        InitializeComponent();
        // Data is fetched again on every Loaded event, so the view refreshes each time the control
        // is shown.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var status = await _ctx.TryAsync(() => _ctx.Agent.InvokeAsync("status"));
        var settings = await _ctx.TryAsync(() => _ctx.Agent.InvokeAsync("settings.get"));

        // A null status reply means the agent is treated as stopped, and the text points to the
        // scheduled task.
        bool agentUp = status is not null;
        AgentDot.Fill = Brushes.Get(agentUp ? "MhGreenBrush" : "MhRedBrush");
        AgentText.Text = agentUp
            ? $"Version {status!["version"]} · compte {status["user"]}\nNon élevé · profil {status["profile"]}\n{status["pendingApprovals"]} demande(s) en attente"
            : "Arrêté. Lance la tâche planifiée « SolreRa Agent » (voir README).";

        // Uses port 8799 when settings or mcpHttpPort are absent. The port is then probed directly
        // rather than taken from the agent's report.
        int port = settings?["mcpHttpPort"]?.GetValue<int>() ?? 8799;
        bool mcpUp = await IsListeningAsync(port);
        McpDot.Fill = Brushes.Get(mcpUp ? "MhGreenBrush" : "MhYellowBrush");
        McpText.Text = (mcpUp ? $"HTTP actif sur 127.0.0.1:{port}" : "HTTP arrêté (facultatif)")
                     + "\nstdio : démarré par chaque client (Claude Code, Cursor…)";

        // Exact French strings select the colour: "connecté" is green, "désactivé" or "non
        // configuré" is yellow, and anything else is red, including the "inconnu" fallback.
        string relay = status?["relay"]?["state"]?.GetValue<string>() ?? "inconnu";
        RelayDot.Fill = Brushes.Get(relay == "connecté" ? "MhGreenBrush"
            : relay == "désactivé" || relay == "non configuré" ? "MhYellowBrush" : "MhRedBrush");
        RelayText.Text = $"{Capitalize(relay)}\nAppareil : {status?["relay"]?["deviceId"]}";

        // Claude is loaded before the settings check, so its panel still fills when settings.get
        // failed.
        await LoadClaudeAsync();

        // Without settings, the form fields keep whatever values they already held.
        if (settings is null) return;
        ServerUrl.Text = settings["serverUrl"]?.GetValue<string>() ?? "";
        LocalUrl.Text = settings["localUrl"]?.GetValue<string>() ?? "";
        UseLocal.IsOn = settings["useLocal"]?.GetValue<bool>() ?? false;
        RelayUrl.Text = settings["relayUrl"]?.GetValue<string>() ?? "";
        DeviceId.Text = settings["deviceId"]?.GetValue<string>() ?? "";
        _workspace = settings["workspace"]?.GetValue<string>() ?? "";
        DeviceKeyState.Text = (settings["hasDeviceKey"]?.GetValue<bool>() ?? false)
            ? "Une clé d'appareil est enregistrée (chiffrée par DPAPI)."
            : "Aucune clé d'appareil : le relais ne peut pas se connecter.";
    }

    private async Task LoadClaudeAsync()
    {
        // Only this call passes an explicit timeout, of 40 seconds.
        var status = await _ctx.TryAsync(() => _ctx.Agent.InvokeAsync("claude.status", null, TimeSpan.FromSeconds(40)));
        if (status is null) return;

        bool installed = status["installed"]?.GetValue<bool>() ?? false;
        bool keyConfigured = status["keyConfigured"]?.GetValue<bool>() ?? false;
        string installState = status["installState"]?.GetValue<string>() ?? "";
        // Green needs both installed and keyConfigured. Otherwise any non-empty installState gives
        // yellow. For example, installed with no key and an empty installState gives red.
        ClaudeDot.Fill = Brushes.Get(installed && keyConfigured ? "MhGreenBrush"
            : installState.Length > 0 ? "MhYellowBrush" : "MhRedBrush");
        ClaudeText.Text = (installed ? $"Installé ({status["version"]})"
                : installState.Length > 0 ? installState
                : "Pas encore installé : menu « … » > Installer.")
            + (keyConfigured ? " · clé configurée" : " · clé à configurer");

        var budget = status["budget"];
        ClaudeBudgetText.Text = budget?["label"]?.GetValue<string>() ?? "";
        ClaudeBudgetBar.Value = budget?["percent"]?.GetValue<int>() ?? 0;
        // Shows a limit of 20 when the reply has no budget or no limitEur.
        ClaudeLimit.Value = budget?["limitEur"]?.GetValue<double>() ?? 20;
        ClaudeModel.SelectedItem = status["model"]?.GetValue<string>() ?? "sonnet";
    }

    private async void OnInstallClaude(object sender, RoutedEventArgs e)
    {
        // The toast only confirms the start; the user must refresh to see the result.
        var started = await _ctx.TryAsync(() => _ctx.Agent.InvokeAsync("claude.install", new { _ctx.Pin }));
        if (started is not null)
            _ctx.Toast("Installation de Claude Code lancée (une à deux minutes). Actualise l'état ensuite.",
                InfoBarSeverity.Informational);
    }

    /// <summary>
    /// "connecté" becomes "Connecté". An empty string is returned unchanged.
    /// </summary>
    private static string Capitalize(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private static async Task<bool> IsListeningAsync(int port)
    {
        try
        {
            using var client = new TcpClient();
            // WaitAsync throws TimeoutException after 400 ms, which counts as not listening. Other
            // exception types propagate to the caller.
            await client.ConnectAsync("127.0.0.1", port).WaitAsync(TimeSpan.FromMilliseconds(400));
            return true;
        }
        catch (Exception e) when (e is SocketException or TimeoutException)
        {
            return false;
        }
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        // The three saves are separate calls. If a later one returns null, the earlier ones are
        // already applied, and the key fields keep their text.
        var a = await _ctx.TryAsync(() => _ctx.Agent.InvokeAsync("settings.set",
            new { _ctx.Pin, serverUrl = ServerUrl.Text, localUrl = LocalUrl.Text, useLocal = UseLocal.IsOn }));
        if (a is null) return;
        var r = await _ctx.TryAsync(() => _ctx.Agent.InvokeAsync("relay.configure",
            new { _ctx.Pin, url = RelayUrl.Text.Trim(), deviceId = DeviceId.Text.Trim(),
                  deviceKey = string.IsNullOrEmpty(DeviceKey.Password) ? null : DeviceKey.Password }));
        if (r is null) return;
        // Cleared only after relay.configure returned a value, so a failed save keeps the typed
        // key.
        DeviceKey.Password = "";
        var c = await _ctx.TryAsync(() => _ctx.Agent.InvokeAsync("claude.configure",
            new { _ctx.Pin, apiKey = string.IsNullOrEmpty(ClaudeKey.Password) ? null : ClaudeKey.Password,
                  limitEur = double.IsNaN(ClaudeLimit.Value) ? (double?)null : ClaudeLimit.Value,
                  model = ClaudeModel.SelectedItem as string }));
        if (c is null) return;
        ClaudeKey.Password = "";
        _ctx.Toast("Enregistré. Le relais se reconnecte ; l'adresse de l'interface s'applique au prochain lancement.",
            InfoBarSeverity.Success);
        await LoadAsync();
    }

    private async void OnRefresh(object sender, RoutedEventArgs e) => await LoadAsync();

    private void OnOpenWorkspace(object sender, RoutedEventArgs e)
    {
        // Returns silently when the path is empty or does not exist.
        if (!Directory.Exists(_workspace)) return;
        // Quotes the path so that folders containing spaces open correctly.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_workspace}\"") { UseShellExecute = false });
    }

    private void OnCopyMcp(object sender, RoutedEventArgs e)
    {
        // Resolves the MCP executable in a Mcp folder beside the application's base directory. For
        // example, base "C:\x\App\" gives "C:\x\Mcp\SolreRa.Mcp.exe".
        var mcp = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Mcp", "SolreRa.Mcp.exe"));
        var p = new DataPackage();
        p.SetText($"claude mcp add --scope user solrera -- \"{mcp}\" stdio");
        Clipboard.SetContent(p);
        _ctx.Toast("Commande copiée : colle-la dans un terminal (voir docs/MCP-CLIENTS.md pour les autres clients).",
            InfoBarSeverity.Informational);
    }

    private async void OnChangePin(object sender, RoutedEventArgs e)
    {
        var current = new PasswordBox { Header = "Code actuel" };
        var next = new PasswordBox { Header = "Nouveau code (4 caractères minimum)" };
        var confirm = new PasswordBox { Header = "Confirme le nouveau code" };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Changer le code parent",
            Content = new StackPanel { Spacing = 12, Children = { current, next, confirm } },
            PrimaryButtonText = "Changer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Only equality is checked here; the four-character minimum in the header is not enforced
        // in this method.
        if (next.Password != confirm.Password)
        {
            _ctx.Toast("Les deux nouveaux codes ne sont pas identiques.", InfoBarSeverity.Error);
            return;
        }
        var ok = await _ctx.TryAsync(() => _ctx.Agent.InvokeAsync("admin.setPin",
            new JsonObject { ["newPin"] = next.Password, ["currentPin"] = current.Password }));
        if (ok is not null)
            _ctx.Toast("Code parent changé. Verrouille puis déverrouille avec le nouveau code.",
                InfoBarSeverity.Success);
    }
}
