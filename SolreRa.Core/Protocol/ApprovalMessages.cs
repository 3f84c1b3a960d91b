/*
 * Immutable records for an approval exchange: a request with tool arguments and an expiry time, a
 * decision, and a closing outcome.
 */
using System.Text.Json.Nodes;

namespace SolreRa.Core.Protocol;

public sealed record ApprovalRequestMessage(
    string Id,
    string DeviceId,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    string Profile,
    string Origin,
    string Tool,
    string Summary,
    JsonObject Arguments);

/// <summary>
/// DecidedBy and Comment are nullable, so Approved alone always carries the verdict.
/// </summary>
public sealed record ApprovalDecisionMessage(
    string Id,
    bool Approved,
    string? DecidedBy,
    string? Comment);

public sealed record ApprovalClosedMessage(string Id, string Outcome);
