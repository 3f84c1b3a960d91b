/*
 * Immutable records for a device status report, which can optionally list tools along with their
 * JSON input schemas.
 */
using System.Text.Json;

namespace SolreRa.Core.Protocol;

public sealed record ToolInfo(
    string Name,
    string Description,
    System.Text.Json.JsonElement InputSchema,
    string Level);

/// <summary>
/// Tools defaults to null when the caller omits it.
/// </summary>
public sealed record HeartbeatMessage(
    string DeviceId,
    DateTimeOffset At,
    string AgentVersion,
    string ActiveProfile,
    int PendingApprovals,
    string Workspace,
    IReadOnlyList<ToolInfo>? Tools = null);
