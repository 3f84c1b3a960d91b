/*
 * Forwards a window launch to the first connection registered as "app" through a "host.launch"
 * call limited to 20 seconds, returning its string reply or "Ouvert." when the reply is null.
 */
using System.Text.Json.Nodes;
using SolreRa.Core.Execution;
using SolreRa.Core.Rpc;

namespace SolreRa.Agent;

/// <summary>Demande à l'App qui possède la session visible d'ouvrir la fenêtre.</summary>
public sealed class AppDelegatingLauncher : IDesktopLauncher
{
    private readonly AgentState _state;

    public AppDelegatingLauncher(AgentState state) => _state = state;

    public async Task<string> LaunchAsync(LaunchRequest request, CancellationToken ct)
    {
        // With several app connections, enumeration order of the client table decides which one is
        // used.
        var app = _state.Clients.FirstOrDefault(c => c.Value == "app").Key
                  ?? throw new IOException("L'application Torlafen n'est pas ouverte : impossible d'ouvrir une fenêtre.");
        var result = await app.InvokeAsync("host.launch", request, TimeSpan.FromSeconds(20), ct);
        return result?.GetValue<string>() ?? "Ouvert.";
    }
}
