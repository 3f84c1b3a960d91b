/*
 * Defines the tool contract: a name, a description, a JSON input schema and a risk level, plus
 * asynchronous execution on JSON arguments with a context.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolreRa.Core.Tools;

public enum RiskLevel
{
    Low,
    Medium,
    High
}

/// <summary>Un outil exposé à l'IA.</summary>
public interface ITool
{
    string Name { get; }
    string Description { get; }
    JsonElement InputSchema { get; }
    RiskLevel Risk { get; }

    Task<ToolResult> ExecuteAsync(JsonObject args, ToolContext context, CancellationToken ct);
}
