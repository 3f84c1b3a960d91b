using System.Diagnostics;
using System.Text;

namespace SolreRa.Core.Execution;

public sealed record ProcessOutcome(int ExitCode, bool TimedOut, bool Truncated, string Stdout, string Stderr, TimeSpan Duration);

/// <summary>
/// Lance un programme sans shell, arguments en liste. Chaque sortie est gardée jusqu'à
/// maxOutputBytes (Truncated au-delà) ; au délai ou à l'annulation, tout l'arbre de processus est tué.
/// </summary>
public sealed class ProcessRunner
{
    public async Task<ProcessOutcome> RunAsync(string file, IReadOnlyList<string> args, string cwd,
        TimeSpan timeout, int maxOutputBytes, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = cwd,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        var watch = Stopwatch.StartNew();
        using var process = Process.Start(psi) ?? throw new InvalidOperationException($"Impossible de lancer « {file} ».");
        // Pas de saisie interactive : un programme qui lit l'entrée reçoit tout de suite la fin.
        process.StandardInput.Close();
        using var readers = new CancellationTokenSource();
        var stdout = ReadBoundedAsync(process.StandardOutput.BaseStream, maxOutputBytes, readers.Token);
        var stderr = ReadBoundedAsync(process.StandardError.BaseStream, maxOutputBytes, readers.Token);

        bool timedOut = false;
        using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            limit.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                timedOut = !ct.IsCancellationRequested;
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { /* déjà fini */ }
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        // Un petit-enfant resté en vie peut garder les sorties ouvertes : on n'attend pas au-delà d'un instant.
        readers.CancelAfter(TimeSpan.FromSeconds(2));
        var (outText, outCut) = await stdout.ConfigureAwait(false);
        var (errText, errCut) = await stderr.ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return new ProcessOutcome(process.ExitCode, timedOut, outCut || errCut, outText, errText, watch.Elapsed);
    }

    /// <summary>Lit tout le flux (pour ne pas bloquer le programme) mais n'en garde que max octets.</summary>
    private static async Task<(string Text, bool Truncated)> ReadBoundedAsync(Stream stream, int max, CancellationToken ct)
    {
        var kept = new MemoryStream();
        var buffer = new byte[8192];
        bool truncated = false;
        try
        {
            int n;
            while ((n = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                var room = Math.Max(0, max - (int)kept.Length);
                if (n > room) truncated = true;
                kept.Write(buffer, 0, Math.Min(n, room));
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException) { /* sortie abandonnée */ }
        return (Encoding.UTF8.GetString(kept.GetBuffer(), 0, (int)kept.Length), truncated);
    }
}
