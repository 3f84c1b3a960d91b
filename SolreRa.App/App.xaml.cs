using System.Text.Json.Nodes;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using SolreRa.App.Admin;
using SolreRa.App.Services;
using SolreRa.App.Terminal;
using SolreRa.Core.Configuration;
using SolreRa.Core.Rpc;
using WinRT.Interop;

namespace SolreRa.App;

/// <summary>
/// Le démarrage : les réglages du poste, le lien avec l'Agent, la fenêtre Torlafen, l'icône de la zone
/// de notification (clic : montrer ou cacher Torlafen ; clic droit : le menu), le raccourci global
/// HostSettings.Hotkey, qui ouvre l'atelier, et la touche de parole (espace, Torlafen au premier plan).
/// </summary>
public partial class App : Application
{
    private const int HotkeyId = 1;
    private const uint TrayMessage = Native.WM_APP + 1;
    private const int MenuMain = 1, MenuTerminal = 2, MenuAdmin = 3, MenuQuit = 4;
    private static readonly string Icon = Path.Combine(AppContext.BaseDirectory, "Assets", "torlafen.ico");

    private AgentLink _agent = null!;
    private MainWindow _main = null!;
    private IntPtr _hwnd;
    private AdminWindow? _admin;
    private TerminalWindow? _terminal;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        var settings = HostSettings.Load();
        _agent = new AgentLink(settings.PipeName);
        _agent.Notification += OnNotification;

        _main = new MainWindow(_agent, settings);
        _main.Activate();
        // La fenêtre principale n'est jamais fermée (elle se cache), ses messages servent à l'icône et au raccourci.
        _hwnd = WindowNative.GetWindowHandle(_main);
        Native.HookMessages(_hwnd, OnWindowMessage);
        Native.AddTrayIcon(_hwnd, TrayMessage, Icon, "Torlafen");
        Native.RegisterHotKey(_hwnd, HotkeyId, settings.Hotkey);
        // Espace enfoncée, même quand la page a le focus ; le relâchement est suivi par OnTalkTick.
        Native.HookKeyDown(_hwnd, 0x20, () => _main.DispatcherQueue.TryEnqueue(_main.TalkPressed));

        _agent.Start();
    }

    /// <summary>Ouvre l'espace parent, ou ramène au premier plan celui qui est déjà ouvert.</summary>
    public void OpenAdmin()
    {
        if (_admin is null)
        {
            _admin = new AdminWindow(_agent);
            _admin.Closed += (_, _) => _admin = null;
        }
        Bring(_admin);
    }

    /// <summary>Ouvre le terminal Claude, ou ramène au premier plan celui qui est déjà ouvert.</summary>
    private void OpenTerminal()
    {
        if (_terminal is null)
        {
            _terminal = new TerminalWindow(_agent);
            _terminal.Closed += (_, _) => _terminal = null;
        }
        Bring(_terminal);
    }

    private static void Bring(Window window)
    {
        if (window.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        window.Activate();
        Native.SetForegroundWindow(WindowNative.GetWindowHandle(window));
    }

    /// <summary>approvals.changed va au bandeau de Torlafen (et à la page) et à l'espace parent s'il est ouvert.</summary>
    private void OnNotification(string method, JsonNode? p)
    {
        if (method != AgentMethods.ApprovalsChanged) return;
        _main.DispatcherQueue.TryEnqueue(() =>
        {
            _main.OnApprovalsChanged(p);
            _admin?.OnApprovalsChanged();
        });
    }

    private bool OnWindowMessage(uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == Native.WM_HOTKEY && wParam == HotkeyId)
        {
            _main.OpenAtelier();
            return true;
        }
        if (msg != TrayMessage) return false;
        switch ((uint)lParam)
        {
            case Native.WM_LBUTTONUP:
                _main.Toggle();
                break;
            case Native.WM_RBUTTONUP:
                ShowTrayMenu();
                break;
        }
        return true;
    }

    private void ShowTrayMenu()
    {
        switch (Native.ShowMenu(_hwnd,
                    (MenuMain, "Ouvrir Torlafen"),
                    (MenuTerminal, "Terminal Claude"),
                    (MenuAdmin, "Espace parent"),
                    (0, null),
                    (MenuQuit, "Quitter")))
        {
            case MenuMain:
                _main.ShowAndFocus();
                break;
            case MenuTerminal:
                OpenTerminal();
                break;
            case MenuAdmin:
                OpenAdmin();
                break;
            case MenuQuit:
                Quit();
                break;
        }
    }

    /// <summary>Le seul vrai arrêt : la fenêtre principale se laisse fermer, l'icône, le raccourci et le crochet clavier sont rendus.</summary>
    private void Quit()
    {
        Native.UnregisterHotKey(_hwnd, HotkeyId);
        Native.UnhookKeyDown();
        Native.RemoveTrayIcon(_hwnd);
        _main.AllowClose = true;
        Exit();
    }
}
