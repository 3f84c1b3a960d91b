using System.Diagnostics;

namespace SolreRa.Core.Execution;

/// <summary>Ouvre le programme lui-même, dans la session de ce processus : l'éditeur, ou Windows Sandbox.</summary>
public sealed class DirectLauncher : IDesktopLauncher
{
    public Task<string> LaunchAsync(LaunchRequest request, CancellationToken ct)
    {
        switch (request.Kind)
        {
            case "ide":
                var editor = ExecutableResolver.Resolve(request.Program, null)
                    ?? throw new FileNotFoundException($"L'éditeur « {request.Program} » n'est pas installé sur ce PC.");
                Start(editor, request.Target);
                return Task.FromResult($"Ouvert dans {request.Program} : {Path.GetFileName(request.Target)}.");
            case "sandbox":
                Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsSandbox.exe"), request.Target);
                return Task.FromResult("Windows Sandbox démarre.");
            default:
                throw new ArgumentException($"Lancement inconnu : « {request.Kind} ».");
        }
    }

    private static void Start(string file, string target)
    {
        var psi = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            // Les sorties du programme ouvert ne doivent jamais se mêler à celles de l'hôte (MCP stdio).
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(target);
        // Pas de Dispose : le programme vit sa vie, ses sorties sont lues (et jetées) jusqu'à sa fin.
        var process = Process.Start(psi) ?? throw new InvalidOperationException($"Impossible de lancer « {file} ».");
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }
}
