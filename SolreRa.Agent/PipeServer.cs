using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using SolreRa.Core.Rpc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SolreRa.Agent;

/// <summary>
/// Expose les outils aux processus locaux : un pipe nommé
/// (<c>PipeName</c> des options) où chaque connexion envoie des trames JSON-RPC. Le pipe
/// est protégé par une DACL explicite : l'utilisateur du service dispose du contrôle
/// total, les comptes de PipeClients obtiennent l'accès en lecture/écriture,
/// les accès réseau sont refusés.
/// </summary>
public sealed class PipeServer : BackgroundService
{
    private readonly AgentState _state;
    private readonly AgentRpcHandler _handler;
    private readonly ILogger<PipeServer> _log;

    public PipeServer(AgentState state, AgentRpcHandler handler, ILogger<PipeServer> log)
    {
        _state = state;
        _handler = handler;
        _log = log;
    }

    /// <summary>
    /// The approval handlers are subscribed once per service run, not per connection; every open
    /// client gets the same broadcast.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Le stockage des approbations signale ajouts/retraits : on push vers toutes les
        // connexions.
        _state.Approvals.Requested += r => _state.Broadcast("approvals.changed",
            new { pending = _state.Approvals.PendingRequests, added = r });
        // A null decision means the request closed without one, so approved is sent as null.
        _state.Approvals.Closed += (r, d) => _state.Broadcast("approvals.changed",
            new { pending = _state.Approvals.PendingRequests, removed = r.Id, approved = d?.Approved });

        bool first = true;
        _log.LogInformation("Pipe \\\\.\\pipe\\{Name} prêt", _state.Options.PipeName);

        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream server;
            try
            {
                // Only the first instance asks for FirstPipeInstance. Later turns add instances to
                // the pipe this service already owns, and with the flag they would fail.
                server = CreatePipe(first);
            }
            catch (UnauthorizedAccessException)
            {
                _log.LogCritical("Le pipe {Name} existe déjà (autre Agent, ou usurpation) : arrêt.", _state.Options.PipeName);
                // Rethrowing stops the service instead of serving clients on a pipe another
                // process created.
                throw;
            }
            first = false;

            try
            {
                await server.WaitForConnectionAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // This instance was never handed to a connection, so it is disposed here. Once
                // connected, the connection owns it.
                await server.DisposeAsync();
                break;
            }

            // Le compte appelant est lu pendant l'impersonation ; le handler le réclame
            // à chaque appel, donc seule la première lecture interroge le pipe.
            JsonRpcConnection? conn = null;
            string? user = null;
            // conn is captured before it is assigned. The handler runs only after Start, when conn
            // is set.
            conn = new JsonRpcConnection(server, (m, p, c) => _handler.HandleAsync(
                conn!,
                () => user ??= SafeGetUser(server),
                m, p, c));

            // The client is registered and Closed is subscribed before Start, so a connection that
            // ends at once is still removed.
            _state.Clients[conn] = "inconnu";
            conn.Closed += () => _state.Clients.TryRemove(conn, out _);
            conn.Start();
        }
    }

    private static string SafeGetUser(NamedPipeServerStream server)
    {
        try
        {
            return server.GetImpersonationUserName();
        }
        catch (IOException)
        {
            // A name that cannot be read becomes "?", and the ??= above keeps it for every later
            // call.
            return "?";
        }
    }

    private NamedPipeServerStream CreatePipe(bool first)
    {
        var sec = new PipeSecurity();
        using var identity = WindowsIdentity.GetCurrent();
        sec.AddAccessRule(new PipeAccessRule(identity.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        foreach (var account in _state.Options.PipeClients)
        {
            try
            {
                var sid = (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier));
                sec.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            }
            catch (IdentityNotMappedException)
            {
                // An unmapped account is skipped; the pipe is still created with the remaining
                // rules.
                _log.LogWarning("Compte inconnu dans PipeClients : {Account}", account);
            }
        }
        // Le réseau ne parle pas au pipe, même s'il est dans le groupe du service.
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));

        // MaxAllowedServerInstances lets each loop turn open a fresh instance while earlier ones
        // stay connected.
        return NamedPipeServerStreamAcl.Create(
            _state.Options.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : 0),
            0, 0, sec);
    }
}
