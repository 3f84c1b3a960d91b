using System.Text.Json.Nodes;

namespace SolreRa.Core.Protocol;

/// <summary>Demande d'exécution d'un composant.</summary>
public sealed record ToolCallRequest(string Id, string Tool, JsonObject? Arguments, string Profile);
