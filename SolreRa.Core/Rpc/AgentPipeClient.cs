using System.IO.Pipes;
using System.Security.Principal;
using SolreRa.Core.Configuration;

namespace SolreRa.Core.Rpc;

/// <summary>Client des pipes de l'Agent Torlafen : connexion + client.hello.</summary>
public static class AgentPipeClient
{
    /// <summary>Se connecte à un pipe de l'Agent, annonce le client (rôle) et retourne la connexion.</summary>
    public static async Task<JsonRpcConnection> ConnectAsync(
        string pipeName, string clientKind, Func<string, System.Text.Json.Nodes.JsonNode?, CancellationToken, Task<System.Text.Json.Nodes.JsonNode?>>? handler = null,
        int timeoutMs = 3000, CancellationToken ct = default)
    {
        // Identification level lets the agent check the client's identity without being able to
        // act as it.
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification);
        try
        {
            await pipe.ConnectAsync(timeoutMs, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw new RpcException(RpcError.ConnectionClosed, "L'Agent Torlafen n'est pas démarré (pipe introuvable).");
        }
        var connection = new JsonRpcConnection(pipe, handler);
        // The read loop must be running before the hello call, or its reply would never be read.
        connection.Start();
        // The hello announces the client role and process id; if it fails or times out after 5
        // seconds, the connection is disposed before the exception propagates.
        try
        {
            await connection.InvokeAsync("client.hello", new { kind = clientKind, pid = Environment.ProcessId },
                TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        return connection;
    }
}
