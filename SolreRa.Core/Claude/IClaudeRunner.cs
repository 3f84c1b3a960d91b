/*
 * Contract for running one prompt in a project directory.
 */
namespace SolreRa.Core.Claude;

public interface IClaudeRunner
{
    Task<ClaudeRunResult> RunOnceAsync(string projectDir, string prompt, string origin, CancellationToken ct);
}
