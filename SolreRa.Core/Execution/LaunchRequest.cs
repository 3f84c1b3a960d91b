using System.Text.Json.Serialization;

namespace SolreRa.Core.Execution;

/// <summary>
/// Demande de lancement d'un programme.
/// </summary>
public sealed record LaunchRequest(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("program")] string Program,
    [property: JsonPropertyName("target")] string Target);
