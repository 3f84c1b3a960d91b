/*
 * A chat-style terminal window that sends typed prompts to an agent session over RPC through the
 * shared AgentLink and appends the streamed replies to a scrolling log. The first send starts a
 * session with "claude.start", and each prompt after that goes out with "claude.send". Replies
 * arrive as pushed events and are marshalled onto the window's dispatcher queue, filtered to the
 * current session, and rendered as coloured lines. Command confirmations requested by the agent
 * are answered through a modal dialog. The shared _session and _busy fields tie these paths
 * together, and closing the window detaches both handlers and stops any running session.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SolreRa.App.Services;
using SolreRa.Core.Rpc;
using Windows.System;

namespace SolreRa.App.Terminal;

public sealed partial class TerminalWindow : Window
{
    /// <summary>
    /// Shared by log lines and the confirmation dialog's command block.
    /// </summary>
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas");
    /// <summary>
    /// Holds the current session id; it stays null until the first send and is reset when a session
    /// ends or a new one is requested.
    /// </summary>
    private readonly AgentLink _agent;
    private string? _session;
    private bool _busy;

    public TerminalWindow(AgentLink agent)
    {
        _agent = agent;
        InitializeComponent();
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "torlafen.ico"));
        WindowTheme.Apply(AppWindow);
        AppWindow.Resize(new(1100, 780));

        // Both hooks are attached to the shared agent link, so the Closed handler must detach
        // them, or a closed window would keep receiving events and confirmation requests.
        _agent.ClaudeEvent += OnEvent;
        _agent.ConfirmHandler = ConfirmAsync;
        Closed += (_, _) =>
        {
            _agent.ClaudeEvent -= OnEvent;
            _agent.ConfirmHandler = null;
            if (_session is not null)
                _ = _agent.InvokeAsync("claude.stop", new { session = _session });
        };
        ((FrameworkElement)Content).Loaded += async (_, _) =>
        {
            await RefreshBudgetAsync();
            Input.Focus(FocusState.Programmatic);
        };
    }

    /// <summary>
    /// Colors are "#AARRGGBB" strings read by fixed slices, and the alpha pair is ignored (always
    /// 255); for "#FFFFD23F" the slices give R=0xFF, G=0xD2, B=0x3F, and a shorter string would
    /// throw.
    /// </summary>
    private void Line(string text, string color = "#FFE9EBF5", bool bold = false, bool mono = true, double size = 14)
    {
        Log.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            FontSize = size,
            FontFamily = mono ? Mono : new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = new SolidColorBrush(
                ColorHelper.FromArgb(255, Convert.ToByte(color[3..5], 16), Convert.ToByte(color[5..7], 16), Convert.ToByte(color[7..9], 16))),
        });
        // Keeps the log at 600 entries at most by dropping the oldest one each time a line pushes
        // it over.
        if (Log.Children.Count > 600) Log.Children.RemoveAt(0);
        // Layout is forced first so ScrollableHeight already includes the new block; the view then
        // scrolls to the bottom.
        Scroll.UpdateLayout();
        Scroll.ChangeView(null, Scroll.ScrollableHeight, null);
    }

    private async Task RefreshBudgetAsync()
    {
        try
        {
            // The status call gets a longer 40-second timeout than the 30 seconds used for
            // starting a session.
            var status = await _agent.InvokeAsync("claude.status", timeout: TimeSpan.FromSeconds(40));
            ShowBudget(status?["budget"]);
            // A missing or false "installed" counts as not installed, and the key check is reached
            // only once installation is confirmed, so at most one warning is shown.
            if (status?["installed"]?.GetValue<bool>() != true)
                Line(
                    "⚠ Claude Code n'est pas encore installé sur ce PC (un parent peut l'installer dans l'espace parent).",
                    color: "#FFFFD23F", mono: false, size: 14);
            else if (status["keyConfigured"]?.GetValue<bool>() != true)
                Line("⚠ Un parent doit d'abord configurer la clé de Claude dans l'espace parent.",
                    color: "#FFFFD23F", mono: false, size: 14);
        }
        catch (RpcException ex) { Line("⚠ " + ex.Message, color: "#FFFF8AA0", mono: false, size: 14); }
    }

    private void ShowBudget(JsonNode? b)
    {
        // Leaves the label and bar unchanged when no budget object was sent.
        if (b is null) return;
        BudgetLabel.Text = b["label"]?.GetValue<string>() ?? "";
        var pct = b["percent"]?.GetValue<int>() ?? 0;
        BudgetBar.Value = pct;
        // Bar colour switches at 85 percent: 84 stays green and 85 turns red, and a missing
        // percent shows as 0 and green.
        BudgetBar.Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[
            pct >= 85 ? "MhRedBrush" : "MhGreenDeepBrush"];
    }

    private void OnEvent(JsonNode e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // Events for other sessions are dropped; while _session is null, only events without a
            // session field pass this check.
            if (e?["session"]?.GetValue<string>() != _session) return;
            switch (e?["kind"]?.GetValue<string>())
            {
                case "text":
                    Line(e["text"]?.GetValue<string>() ?? "", mono: false, size: 15);
                    break;
                case "tool":
                    Line(ToolLine(e["name"]?.GetValue<string>(), e["input"]), color: "#FFFFD23F");
                    break;
                case "tool_result":
                    var t = e["text"]?.GetValue<string>() ?? "";
                    // Empty tool results are skipped, and long ones are cut to 1500 characters
                    // plus an ellipsis.
                    if (t.Length > 0)
                        Line(t.Length > 1500 ? t[..1500] + "…" : t,
                            color: e["isError"]?.GetValue<bool>() == true ? "#FFFF8AA0" : "#FF8F97BE",
                            size: 12.5);
                    break;
                // The result, budget and ended events are where the send button is unlocked again
                // after a successful send.
                case "result":
                    ShowBudget(e["budget"]);
                    SetBusy(false);
                    break;
                case "budget":
                    Line("⛔ " + e["text"]?.GetValue<string>(), color: "#FFFF8AA0", mono: false);
                    SetBusy(false);
                    break;
                case "ended":
                    // Clearing the session makes the next prompt start a fresh one.
                    _session = null;
                    SetBusy(false);
                    Line("— session terminée —", color: "#FF7C84A8");
                    break;
            }
        });
    }

    /// <summary>
    /// When the input lacks the expected field, the null value adds nothing, so only the icon and
    /// verb are shown.
    /// </summary>
    private static string ToolLine(string? name, JsonNode? input) => name switch
    {
        "Write" => "✏️  crée " + input?["file_path"]?.GetValue<string>(),
        "Edit" or "MultiEdit" => "✏️  modifie " + input?["file_path"]?.GetValue<string>(),
        "Read" => "📖 lit " + input?["file_path"]?.GetValue<string>(),
        "Bash" or "PowerShell" => "▶  " + input?["command"]?.GetValue<string>(),
        "Glob" or "Grep" => "🔎 cherche " + input?["pattern"]?.GetValue<string>(),
        _ => "⚙  " + name,
    };

    /// <summary>
    /// Only the send button is disabled; the Enter key path is held back by the _busy check in
    /// OnSend.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        SendButton.IsEnabled = !busy;
    }

    private void OnInputKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            // Marking the key handled keeps the Enter from reaching the input box itself.
            e.Handled = true;
            OnSend(sender, e);
        }
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        var text = Input.Text.Trim();
        // Blank prompts and prompts typed while a reply is pending are ignored, and the input text
        // is kept in that case.
        if (text.Length == 0 || _busy) return;
        Input.Text = "";
        Line("› " + text, color: "#FFFFFFFF", bold: true, mono: false, size: 15);
        // Busy stays set after a successful send; only the session's later events or an RPC
        // failure below clear it.
        SetBusy(true);
        try
        {
            if (_session is null)
            {
                // The project path is read only when a session starts, so editing it later has no
                // effect on the running session.
                var r = await _agent.InvokeAsync("claude.start",
                    new { project = ProjectBox.Text.Trim() },
                    timeout: TimeSpan.FromSeconds(30));
                _session = r?["session"]?.GetValue<string>();
                Line($"📁 projet : {r?["project"]}", color: "#FF8F97BE");
            }
            await _agent.InvokeAsync("claude.send", new { session = _session, text });
        }
        catch (RpcException ex)
        {
            // On failure the session id is kept, so a retry reuses it if one was already open.
            Line("⚠ " + ex.Message, color: "#FFFF8AA0", mono: false);
            SetBusy(false);
        }
    }

    private async void OnNewSession(object sender, RoutedEventArgs e)
    {
        // The log is cleared and the UI unlocked even when no session was running, or when the stop
        // call fails.
        if (_session is not null)
        {
            try { await _agent.InvokeAsync("claude.stop", new { session = _session }); }
            catch (RpcException) { /* lien perdu : la session s'est arrêtée avec sa connexion */ }
        }
        _session = null;
        Log.Children.Clear();
        Line(">_ Nouvelle session. Que veux-tu créer ?", color: "#FF39FF88");
        SetBusy(false);
    }

    /// <summary>
    /// Stopping leaves _session and the busy state as they are; they are reset when the session's
    /// "ended" event comes back.
    /// </summary>
    private async void OnStop(object sender, RoutedEventArgs e)
    {
        if (_session is null) return;
        try { await _agent.InvokeAsync("claude.stop", new { session = _session }); }
        catch (RpcException ex) { Line("⚠ " + ex.Message, color: "#FFFF8AA0", mono: false); }
    }

    private async void OnOpenIde(object sender, RoutedEventArgs e)
    {
        JsonNode? r;
        try
        {
            // The IDE is opened through the generic tool-call RPC with a terminal origin, using
            // the current project box text as the path.
            r = await _agent.InvokeAsync("tools.call", new JsonObject
            {
                ["tool"] = "ide.open",
                ["arguments"] = new JsonObject { ["path"] = ProjectBox.Text.Trim() },
                ["origin"] = "terminal",
            });
        }
        catch (RpcException ex)
        {
            Line("⚠ " + ex.Message, color: "#FFFF8AA0", mono: false);
            return;
        }
        // Any status other than "ok", including a null reply, is reported with the reply's
        // message.
        if (r?["status"]?.GetValue<string>() != "ok")
            Line("⚠ " + r?["message"], color: "#FFFF8AA0", mono: false);
    }

    /// <summary>
    /// Lets the agent link await the user's answer: the dialog is run on the dispatcher queue, and
    /// its result or exception is passed back through the TaskCompletionSource.
    /// </summary>
    private Task<JsonNode?> ConfirmAsync(JsonNode p)
    {
        var tcs = new TaskCompletionSource<JsonNode?>();
        DispatcherQueue.TryEnqueue(async () =>
        {
            try { tcs.SetResult(await ShowConfirmAsync(p)); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    private async Task<JsonNode?> ShowConfirmAsync(JsonNode p)
    {
        Activate(); // remonte la fenêtre au premier plan
        var command = p?["command"]?.GetValue<string>() ?? "";
        var description = p?["description"]?.GetValue<string>() ?? "";
        var feedback = p?["feedback"]?.GetValue<string>();
        // The parent note is shown when the request carries needsParent set to true.
        var parentApproved = p?["needsParent"]?.GetValue<bool>() == true;

        var reason = new TextBox
        {
            PlaceholderText = "Avec tes mots : qu'est-ce que cette commande va faire ?",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 70,
            FontSize = 15,
        };

        var panel = new StackPanel { Spacing = 12, MinWidth = 520 };
        panel.Children.Add(new TextBlock
        {
            Text = "Claude veut lancer cette commande :",
            FontWeight = FontWeights.SemiBold,
        });
        panel.Children.Add(new Border
        {
            Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["MhNightDeepBrush"],
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Child = new TextBlock
            {
                Text = command,
                FontFamily = Mono,
                Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["MhGreenBrush"],
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            },
        });
        if (description.Length > 0)
            panel.Children.Add(new TextBlock
            {
                Text = "Ce qu'en dit Claude : " + description,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["MhSubtleBrush"],
            });
        if (parentApproved)
            panel.Children.Add(new TextBlock
            {
                Text = "✔ Un parent a autorisé cette commande.",
                Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["MhGreenDeepBrush"],
            });
        if (!string.IsNullOrWhiteSpace(feedback))
            panel.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Warning,
                Title = "Indice",
                Message = feedback,
            });
        panel.Children.Add(reason);

        // ContentDialog needs the window's XamlRoot to be shown in a WinUI 3 window.
        var dlg = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Avant de lancer cette commande…",
            Content = panel,
            PrimaryButtonText = "Vérifier",
            SecondaryButtonText = "Explique-moi d'abord",
            CloseButtonText = "Annuler la commande",
            DefaultButton = ContentDialogButton.Primary,
        };
        var result = await dlg.ShowAsync();

        // The primary "Vérifier" button answers "explain" with the typed reason, the secondary one
        // answers "ask", and closing or cancelling answers "cancel".
        return result switch
        {
            ContentDialogResult.Primary => new JsonObject
            {
                ["action"] = "explain",
                ["text"] = reason.Text,
            },
            ContentDialogResult.Secondary => new JsonObject
            {
                ["action"] = "ask",
            },
            _ => new JsonObject { ["action"] = "cancel" },
        };
    }
}
