using System.Text.Json;
using System.Text.Json.Nodes;
using SolreRa.Core.Configuration;
using SolreRa.Core.Execution;
using SolreRa.Core.Rpc;

namespace SolreRa.App.Services;

/// <summary>
/// Le lien avec l'Agent : son pipe (HostSettings.PipeName), en client « app », rouvert quelques secondes
/// après chaque coupure. Relaie ses notifications et répond à ses demandes : host.launch (ouvrir l'éditeur
/// ou la Sandbox dans la session de l'enfant) et claude.confirm (la confirmation du terminal Claude).
/// Les évènements arrivent hors du fil de l'interface.
/// </summary>
public sealed class AgentLink
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);
    private readonly string _pipeName;
    private readonly DirectLauncher _launcher = new();
    private volatile JsonRpcConnection? _connection;

    public AgentLink(string pipeName) => _pipeName = pipeName;

    public bool IsConnected => _connection is not null;

    /// <summary>Vrai à la connexion (après client.hello), faux à la coupure.</summary>
    public event Action<bool>? ConnectionChanged;

    /// <summary>Les claude.event des sessions ouvertes par cette application.</summary>
    public event Action<JsonNode>? ClaudeEvent;

    /// <summary>Toutes les notifications de l'Agent (approvals.changed…), avec leurs paramètres.</summary>
    public event Action<string, JsonNode?>? Notification;

    /// <summary>Répond à claude.confirm ; sans lui (terminal fermé), la commande est annulée.</summary>
    public Func<JsonNode, Task<JsonNode?>>? ConfirmHandler { get; set; }

    /// <summary>Lance la boucle de connexion ; elle dure autant que l'application.</summary>
    public void Start() => _ = Task.Run(RunAsync);

    /// <summary>Appel à l'Agent ; RpcException s'il n'est pas connecté, si la connexion tombe ou si timeout passe.</summary>
    public async Task<JsonNode?> InvokeAsync(string method, object? parameters = null, TimeSpan? timeout = null)
    {
        var connection = _connection
            ?? throw new RpcException(RpcError.ConnectionClosed, "L'Agent Torlafen n'est pas démarré.");
        try
        {
            return await connection.InvokeAsync(method, parameters, timeout);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
            // Connexion fermée pendant l'appel, au moment où la boucle la remplace.
            throw new RpcException(RpcError.ConnectionClosed, "Connexion à l'Agent perdue.");
        }
    }

    private async Task RunAsync()
    {
        while (true)
        {
            JsonRpcConnection connection;
            try
            {
                connection = await AgentPipeClient.ConnectAsync(_pipeName, "app", HandleAsync, 3000);
            }
            catch (Exception)
            {
                // Agent arrêté, pipe occupé, client.hello sans réponse : on réessaie plus tard.
                await Task.Delay(RetryDelay);
                continue;
            }
            connection.Notification += OnNotification;
            _connection = connection;
            ConnectionChanged?.Invoke(true);
            try
            {
                await connection.Completion;
            }
            catch (Exception)
            {
                // Une boucle de lecture arrêtée sur une erreur compte comme une coupure.
            }
            _connection = null;
            ConnectionChanged?.Invoke(false);
            try { await connection.DisposeAsync(); } catch (Exception) { /* déjà rompue */ }
            await Task.Delay(RetryDelay);
        }
    }

    private void OnNotification(string method, JsonNode? p)
    {
        if (method == AgentMethods.ClaudeEvent && p is not null) ClaudeEvent?.Invoke(p);
        Notification?.Invoke(method, p);
    }

    /// <summary>Les demandes de l'Agent à l'application.</summary>
    private async Task<JsonNode?> HandleAsync(string method, JsonNode? p, CancellationToken ct)
    {
        switch (method)
        {
            case AgentMethods.Launch:
            {
                var request = p.Deserialize<LaunchRequest>(Json.Options)
                    ?? throw new RpcException(RpcError.InvalidParams, "Demande d'ouverture vide.");
                try
                {
                    return JsonValue.Create(await _launcher.LaunchAsync(request, ct));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Le message (éditeur introuvable…) revient tel quel à l'Agent, qui le rend à l'appelant de l'outil.
                    throw new RpcException(RpcError.Internal, ex.Message);
                }
            }

            case AgentMethods.ClaudeConfirm:
            {
                var cancel = new JsonObject { ["action"] = "cancel" };
                if (ConfirmHandler is not { } confirm || p is null) return cancel;
                try
                {
                    return await confirm(p) ?? cancel;
                }
                catch (Exception)
                {
                    // Dialogue impossible (fenêtre fermée, autre dialogue ouvert) : la commande n'est pas lancée.
                    return cancel;
                }
            }

            default:
                throw new RpcException(RpcError.MethodNotFound, "Méthode inconnue : " + method);
        }
    }
}
