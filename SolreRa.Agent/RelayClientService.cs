using System.Text.Json.Nodes;
using SolreRa.Core.Approvals;
using SolreRa.Core.Protocol;
using SolreRa.Core.Policy;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SolreRa.Agent;

/// <summary>
/// Connexion sortante vers le relais : SignalR, clé d'appareil en en-tête
/// HTTP. Le relais transmet des appels d'outils, puis des décisions d'approbation quand
/// <c>RelayCanApprove</c> l'autorise. Les événements locaux (demandes, clôtures,
/// politique) partent dès qu'une connexion est ouverte. Les appels passent par la
/// <c>Gateway</c> locale.
///
/// <para>Reconnexion avec backoff plafonné. Une URL non HTTPS (hors boucle
/// locale) est refusée : la clé d'appareil ne doit jamais circuler en clair.</para>
/// </summary>
public sealed class RelayClientService : BackgroundService
{
    /// <summary>Backoff de reconnexion : 1, 2, 5, 10, 30, 60 s, plafonné à 60 s.</summary>
    private static readonly int[] BackoffSeconds = [1, 2, 5, 10, 30, 60];

    private readonly AgentState _state;
    private readonly ILogger<RelayClientService> _log;
    private readonly ILoggerFactory _loggers;
    private HubConnection? _conn;
    /// <summary>
    /// This is replaced on each reconnect turn; the config event completes whichever signal is
    /// current.
    /// </summary>
    private TaskCompletionSource _configChanged;

    public RelayClientService(AgentState state, ILogger<RelayClientService> log, ILoggerFactory loggers)
    {
        _state = state;
        _log = log;
        _loggers = loggers;
        _configChanged = NewSignal();
    }

    /// <summary>
    /// <c>RunContinuationsAsynchronously</c> : le signal est complété depuis les handlers
    /// du store (synchrones, sous son verrou). Sans cette option, la boucle de reconnexion
    /// reprendrait en ligne dans le handler et rappellerait le store — verrou réentrant.
    /// </summary>
    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Réveille la boucle de reconnexion quand l'URL ou la clé changent (menu de l'icône).
        _state.RelayConfigChanged += () => _configChanged.TrySetResult();

        // Profil actif changé → mise à jour immédiate du serveur sans attendre un événement du relais.
        _state.Policy.Changed += d => _ = SendHeartbeatAsync();

        // Fire and forget: the store raises these synchronously, and the send must not hold it.
        _state.Approvals.Requested += r => _ = SendAsync("ApprovalRequest", ToMessage(r));
        _state.Approvals.Closed += (r, d) => _ = SendAsync("ApprovalClosed",
            new ApprovalClosedMessage(r.Id, d is null ? "expirée" : d.Approved ? "approuvée" : "refusée"));

        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            // Signal créé avant les gardes : un
            // changement qui arriverait après le test ferait un tour de boucle superflu, plus
            // jamais une attente sur un signal devenu inatteignable.
            var signal = _configChanged = NewSignal();

            // Configuration lue à chaque tour : l'URL et la clé changent depuis l'icône
            // de barre des tâches sans redémarrer l'Agent.
            var url = _state.Options.RelayUrl;
            var key = _state.DeviceKey;
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrEmpty(key))
            {
                _state.RelayState = "non configuré";
                // Task.WhenAny does not throw on cancellation, so the loop condition ends the wait
                // at shutdown.
                await Task.WhenAny(signal.Task, Task.Delay(Timeout.Infinite, ct));
                continue;
            }
            if (!IsAllowedUrl(url))
            {
                _state.RelayState = "refusé : HTTPS obligatoire (sauf 127.0.0.1)";
                _log.LogError("URL de relais refusée (la clé d'appareil passerait en clair) : {Url}", url);
                await Task.WhenAny(signal.Task, Task.Delay(Timeout.Infinite, ct));
                continue;
            }

            var conn = Build(url, key);
            var closed = NewSignal();
            conn.Closed += _ =>
            {
                closed.TrySetResult();
                return Task.CompletedTask;
            };

            try
            {
                _state.RelayState = "connexion…";
                await conn.StartAsync(ct);
                // _conn is set only after StartAsync, so events raised while disconnected are
                // dropped, not queued. Pending approvals are resent below on every connect.
                _conn = conn;
                // The backoff resets only after a successful start.
                attempt = 0;
                _state.RelayState = "connecté";
                _log.LogInformation("Relais connecté : {Url}", url);

                // Rattrapage : les approbations déjà en attente partent dès l'ouverture.
                foreach (var r in _state.Approvals.PendingRequests)
                    await SendAsync("ApprovalRequest", ToMessage(r));
                await SendHeartbeatAsync();

                // Battement à 30 s, jusqu'à la fermeture ou un changement de configuration.
                while (!ct.IsCancellationRequested)
                {
                    var tick = Task.Delay(TimeSpan.FromSeconds(30), ct);
                    // The loop ends on close or config change. On shutdown, the tick throws and
                    // the cancellation catch ends the service.
                    if (await Task.WhenAny(tick, closed.Task, signal.Task) != tick) break;
                    await SendHeartbeatAsync();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                _state.RelayState = "hors ligne : " + e.Message;
                _log.LogWarning("Relais injoignable ({Message})", e.Message);
            }
            finally
            {
                // Cleared before disposal so later sends find no connection and return.
                _conn = null;
                await conn.DisposeAsync();
            }
            if (ct.IsCancellationRequested) break;

            // Si la configuration a changé pendant la session : reconnexion immédiate.
            if (!signal.Task.IsCompleted)
            {
                // Attempt 0 gives 1 s, which the jitter turns into 0.8–1.2 s. From attempt 5 on,
                // it stays at 60 s, or 48–72 s.
                double delay = BackoffSeconds[Math.Min(attempt++, BackoffSeconds.Length - 1)];
                delay *= 0.8 + Random.Shared.NextDouble() * 0.4; // jitter ±20 %
                _state.RelayState = $"reconnexion dans {delay:0} s";
                try { await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(delay), ct), signal.Task); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private HubConnection Build(string url, string key)
    {
        var conn = new HubConnectionBuilder()
            .WithUrl(url, o =>
            {
                // The headers are built from the key read on this turn, so a new key takes effect
                // only through a rebuild.
                o.Headers["X-Device-Id"] = _state.Options.DeviceId;
                o.Headers["X-Device-Key"] = key;
            })
            .ConfigureLogging(l =>
            {
                l.AddProvider(new ForwardingLoggerProvider(_loggers));
                l.SetMinimumLevel(LogLevel.Debug);
            })
            .Build();
        // ServerTimeout 60 s / KeepAliveInterval 15 s : la détection de panne
        // ne doit pas dépendre de l'arrêt du relais.
        conn.ServerTimeout = TimeSpan.FromSeconds(60);
        conn.KeepAliveInterval = TimeSpan.FromSeconds(15);

        // The hub callback returns at once; the result goes back through a separate InvokeAsync.
        conn.On<ToolCallRequest>("ToolCallRequest", req => { _ = HandleCallAsync(conn, req); });
        conn.On<ApprovalDecisionMessage>("ApprovalDecision", d =>
        {
            // The option is read per decision, so a change applies without reconnecting.
            if (!_state.Options.RelayCanApprove)
            {
                _log.LogWarning("Décision d'approbation reçue du relais mais RelayCanApprove = false : ignorée");
                return;
            }
            // Decide returns false for an unknown or expired id. The "relais : " prefix records
            // where the decision came from.
            var applied = _state.Approvals.Decide(new ApprovalDecision(d.Id, d.Approved, "relais : " + d.DecidedBy, d.Comment));
            _log.LogInformation("Décision du relais pour {Id} : {Decision} ({Applied})",
                d.Id, d.Approved ? "approuvé" : "refusé", applied ? "appliquée" : "demande inconnue ou expirée");
        });
        return conn;
    }

    private async Task HandleCallAsync(HubConnection conn, ToolCallRequest req)
    {
        // Plafond du profil par appel : le relais n'obtient jamais plus que
        // RelayMaxProfile ; seul un plafond admin laisse choisir le profil.
        var max = _state.Options.RelayMaxProfile;
        // With an "admin" cap, a request without a profile gets the active one. With any other
        // cap, the requested profile is ignored.
        var profile = max.Equals("admin", StringComparison.OrdinalIgnoreCase)
            ? req.Profile ?? _state.Policy.Current.ActiveProfile
            : max; // sinon on prend le plafond

        ToolCallResult result;
        try
        {
            // The call is not tied to service shutdown or to the connection's lifetime.
            result = await _state.Gateway.CallAsync(req.Id, req.Tool, req.Arguments, profile, "relais", CancellationToken.None);
        }
        catch (Exception e)
        {
            _log.LogError(e, "Appel relais {Tool} en échec", req.Tool);
            // A generic message goes to the relay; exception details stay in the local log.
            result = new ToolCallResult(req.Id, "error", "Erreur interne de l'Agent.", null, null, 0);
        }
        // The result uses the connection that carried the request, not _conn. If that connection
        // closed, the result is lost and only logged.
        try { await conn.InvokeAsync("ToolCallResult", result); }
        catch (Exception e) { _log.LogWarning("Résultat {Id} non renvoyé au relais : {Message}", req.Id, e.Message); }
    }

    private Task SendHeartbeatAsync()
    {
        // Profil de la liste d'outils : le profil actif si le plafond est admin, sinon le plafond.
        var profile = _state.Options.RelayMaxProfile.Equals("admin", StringComparison.OrdinalIgnoreCase)
            ? _state.Policy.Current.ActiveProfile : _state.Options.RelayMaxProfile;
        // Liste d'outils pour le serveur MCP générique : tout ce que
        // le profil autorise, pas seulement ce qui est appelable maintenant — un outil
        // d'écriture en attente d'approbation doit apparaître pour qu'on puisse le déclencher.
        var tools = _state.Gateway.Describe(profile)
            .Select(t => new ToolInfo(t.Name, t.Description, t.InputSchema, t.Level.ToString().ToLowerInvariant()))
            .ToList();
        return SendAsync("Heartbeat", new HeartbeatMessage(
            _state.Options.DeviceId, DateTimeOffset.UtcNow, AgentState.Version,
            _state.Policy.Current.ActiveProfile, _state.Approvals.PendingRequests.Count, _state.Options.Workspace, tools));
    }

    private async Task SendAsync(string method, object payload)
    {
        var c = _conn;
        // Nothing is sent, and nothing is kept, unless a connection is fully open.
        if (c is not { State: HubConnectionState.Connected }) return;
        try { await c.InvokeAsync(method, payload); }
        catch (Exception e) { _log.LogDebug("Envoi {Method} au relais impossible : {Message}", method, e.Message); }
    }

    private ApprovalRequestMessage ToMessage(ApprovalRequest r) => new(r.Id,
        _state.Options.DeviceId, r.CreatedAt, r.ExpiresAt, r.Profile, r.Origin, r.Tool, r.Summary, r.Arguments);

    /// <summary>HTTPS exigé, sauf boucle locale (la clé d'appareil ne doit jamais circuler en clair).</summary>
    internal static bool IsAllowedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback));
}

/// <summary>Relaie les logs SignalR internes dans <see cref="ILoggerFactory"/>.</summary>
internal sealed class ForwardingLoggerProvider(ILoggerFactory factory) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => factory.CreateLogger(categoryName);
    /// <summary>
    /// The factory belongs to the host and is not disposed here.
    /// </summary>
    public void Dispose() { }
}
