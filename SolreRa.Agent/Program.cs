using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SolreRa.Agent;

/// <summary>
/// Démarrage de l'Agent : hôte console (lancé par la tâche planifiée « SolreRa Agent », pas un
/// service Windows), l'état partagé et ses méthodes, le pipe et le relais en services.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        using var host = BuildHost(args);
        // Un service en échec (le pipe est déjà pris par un autre Agent) arrête l'hôte, donc l'Agent.
        await host.RunAsync();
    }

    public static IHost BuildHost(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
        builder.Services.AddSingleton<AgentState>();
        builder.Services.AddSingleton<ClaudeService>();
        builder.Services.AddSingleton<AgentRpcHandler>();
        builder.Services.AddHostedService<PipeServer>();
        builder.Services.AddHostedService<RelayClientService>();
        return builder.Build();
    }
}
