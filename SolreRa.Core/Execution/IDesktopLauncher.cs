/*
 * Contract for launching a request and returning a string result.
 */
namespace SolreRa.Core.Execution;

public interface IDesktopLauncher
{
    Task<string> LaunchAsync(LaunchRequest request, CancellationToken ct);
}
