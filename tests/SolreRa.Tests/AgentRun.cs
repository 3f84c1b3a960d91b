/*
 * Starts the real Agent host inside a fresh TestHome and hands out pipe connections to it.
 * StartAsync builds the home, starts the host, then by default sets the parent PIN through an
 * "app" connection, so most tests begin with a configured PIN. Every connection made through
 * ConnectAsync is recorded and closed in DisposeAsync before the host stops and the home is
 * removed.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using SolreRa.Core.Rpc;

namespace SolreRa.Tests;

/// <summary>L'Agent démarré par son propre code de démarrage, dans un SOLRERA_HOME de test.</summary>
public sealed class AgentRun : IAsyncDisposable
{
    public const string Pin = "4321";
    public TestHome Home { get; }
    public IHost Host { get; }
    private readonly List<JsonRpcConnection> _connections = [];

    private AgentRun(TestHome home)
    {
        Home = home;
        // The home is created first, so the host built here by the Agent's own startup code runs
        // inside that test home.
        Host = SolreRa.Agent.Program.BuildHost([]);
    }

    public static async Task<AgentRun> StartAsync(Action<JsonObject>? settings = null, bool withPin = true)
    {
        var run = new AgentRun(new TestHome(settings));
        await run.Host.StartAsync();
        // No currentPin is passed: setting the first PIN needs none. This "app" connection stays
        // open until disposal.
        if (withPin) await (await run.ConnectAsync("app")).InvokeAsync("admin.setPin", new { newPin = Pin });
        return run;
    }

    /// <summary>Un client du pipe, comme l'App, le MCP ou le hook se connectent.</summary>
    public async Task<JsonRpcConnection> ConnectAsync(string kind,
        Func<string, JsonNode?, CancellationToken, Task<JsonNode?>>? handler = null)
    {
        // The pipe may not be listening yet right after StartAsync. An RpcException is retried
        // after 100 ms while i < 50; at i = 50 the filter fails and the exception propagates, so
        // there are 51 attempts over about 5 s.
        for (var i = 0; ; i++)
        {
            try
            {
                var c = await AgentPipeClient.ConnectAsync(Home.Pipe, kind, handler);
                _connections.Add(c);
                return c;
            }
            catch (RpcException) when (i < 50) { await Task.Delay(100); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Clients are closed before the host stops, and the home goes last, once nothing uses it.
        foreach (var c in _connections) await c.DisposeAsync();
        await Host.StopAsync();
        Host.Dispose();
        Home.Dispose();
    }
}
