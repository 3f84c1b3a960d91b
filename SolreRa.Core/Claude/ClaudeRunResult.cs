namespace SolreRa.Core.Claude;

public sealed record ClaudeRunResult(bool Success, string Text, decimal CostUsd,
    IReadOnlyList<string> ChangedFiles, string? Error = null);
