/*
 * Keeps pending approval requests in a concurrent dictionary keyed by a short id. A caller of
 * RequestAsync waits until Decide supplies a decision, or gets null when the timeout elapses or
 * its token is cancelled. Requested fires after the entry is stored, and Closed fires after the
 * entry is removed, carrying the decision or null.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace SolreRa.Core.Approvals;

public sealed record ApprovalRequest(
    string Id,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    string Profile,
    string Origin,
    string Tool,
    JsonObject Arguments,
    string Summary);

public sealed record ApprovalDecision(string Id, bool Approved, string DecidedBy, string? Comment = null);

/// <summary>
/// Demandes d'approbation pour les actions au niveau "Approbation". Partagé entre le serveur
/// d'interface (decide) et le répartiteur d'outils (request). Déclenche un événement à chaque
/// nouvelle demande et à sa clôture.
/// </summary>
public sealed class ApprovalBroker
{
    private readonly ConcurrentDictionary<string, Pending> _pending = new();

    public event Action<ApprovalRequest>? Requested;
    public event Action<ApprovalRequest, ApprovalDecision?>? Closed;

    /// <summary>
    /// Returns a snapshot list ordered oldest first, so later additions or removals do not change a
    /// list already returned.
    /// </summary>
    public IReadOnlyList<ApprovalRequest> PendingRequests =>
        _pending.Values.Select(p => p.Request).OrderBy(r => r.CreatedAt).ToList();

    public async Task<ApprovalDecision?> RequestAsync(
        string profile, string origin, string tool, JsonObject args, string summary,
        TimeSpan timeout, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // The id is the first 12 of the 32 hex characters of a dashless GUID. Arguments are
        // deep-cloned so that later edits by the caller do not change the stored request.
        var req = new ApprovalRequest(
            Guid.NewGuid().ToString("n")[..12], now, now + timeout, profile, origin, tool,
            (JsonObject)args.DeepClone(), summary);

        // Continuations run asynchronously, so the thread calling Decide does not resume the
        // waiting requester inline.
        var p = new Pending(req, new TaskCompletionSource<ApprovalDecision?>(TaskCreationOptions.RunContinuationsAsynchronously));
        // The entry is stored before Requested fires, so a handler that decides at once can find
        // it.
        _pending[req.Id] = p;
        Requested?.Invoke(req);

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            // When the timeout or the caller's token fires, this sets a null result. With
            // TrySetResult, whichever of this or Decide comes first wins.
            await using var _ = cts.Token.Register(() => p.Tcs.TrySetResult(null));
            return await p.Tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            _pending.TryRemove(req.Id, out _);
            Closed?.Invoke(req, p.Tcs.Task.IsCompletedSuccessfully ? p.Tcs.Task.Result : null);
        }
    }

    public bool Decide(ApprovalDecision decision)
    {
        // Returns false for an unknown id, including a request already removed after closing.
        if (!_pending.TryGetValue(decision.Id, out var p)) return false;
        // This is also false if the timeout already completed the request but the finally block
        // has not yet removed it.
        return p.Tcs.TrySetResult(decision);
    }

    private sealed record Pending(ApprovalRequest Request, TaskCompletionSource<ApprovalDecision?> Tcs);
}
