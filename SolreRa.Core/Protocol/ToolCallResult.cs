using System.Text.Json.Nodes;

namespace SolreRa.Core.Protocol;

/// <summary>Résultat d'exécution ; Data est la charge rendue au client.</summary>
public sealed record ToolCallResult(string Id, string Status, string? Message, JsonNode? Data, int? ExitCode = null, long DurationMs = 0);
