/*
 * Runs one named program with an argument array inside the workspace and reports what it printed.
 * The input passes a fixed order of checks before anything starts: the executable name is
 * normalised and checked against the always-forbidden list, then the arguments are bounded, then
 * the working folder is resolved and must exist, and only then is the program located. The runner
 * then starts it with a time limit and an output cap. The outcome becomes both a readable message
 * and a JSON object, and the call counts as a success only with exit code zero and no timeout.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SolreRa.Core.Execution;
using SolreRa.Core.Policy;

namespace SolreRa.Core.Tools;

public sealed class CommandRunTool : ITool
{
    public string Name => "command.run";
    public string Description =>
        "Lance un programme autorisé (ex. python, node, git) avec un tableau d'arguments, dans l'atelier. " +
        "Jamais de shell (cmd, powershell). Délai et taille de sortie limités.";
    public RiskLevel Risk => RiskLevel.High;

    public JsonElement InputSchema { get; } = Args.Schema("""
{"type":"object","required":["executable"],"properties":{
  "executable":{"type":"string","description":"Nom du programme, sans chemin (ex. python)"},
  "args":{"type":"array","items":{"type":"string"},"description":"Arguments, un par case (ex. [\"exercice.py\"])"},
  "cwd":{"type":"string","description":"Dossier de travail relatif à l'atelier (défaut : racine)"},
  "timeoutSeconds":{"type":"integer","minimum":1,"maximum":600}},"additionalProperties":false}
""");

    public async Task<ToolResult> ExecuteAsync(JsonObject args, ToolContext context, CancellationToken ct)
    {
        // A null from NormalizeExecutable is turned into an argument error, so nothing after this
        // line sees a null name.
        string? executable = PolicyEngine.NormalizeExecutable(Args.RequireString(args, "executable"))
            ?? throw new ToolArgumentException("Donne seulement le nom du programme, sans chemin.");
        // The forbidden list is checked against the normalised name, not the raw input.
        if (PolicyEngine.AlwaysForbidden.Contains(executable))
            throw new ToolArgumentException($"« {executable} » est interdit.");

        IReadOnlyList<string> arguments = Args.StringArray(args, "args");
        // The limits are at most 64 arguments and 2000 characters per argument, and no NUL
        // character in any of them.
        if (arguments.Count > 64 || arguments.Any(a => a.Length > 2000 || a.Contains('\0')))
            throw new ToolArgumentException("Trop d'arguments, ou argument trop long.");

        string cwd = context.Workspace.Resolve(Args.OptionalString(args, "cwd"));
        if (!Directory.Exists(cwd)) throw new ToolArgumentException("Le dossier de travail n'existe pas.");

        // The name is resolved only after the working folder is known to exist; a null result is
        // reported as a missing file rather than an argument error.
        string? resolved = ExecutableResolver.Resolve(executable, context.Workspace.Root);
        if (resolved is null)
            throw new FileNotFoundException($"Le programme « {executable} » n'est pas installé (introuvable dans le PATH).");

        // The configured default is used when the caller gives no value, with the bounds 1 to 600
        // matching the schema.
        int timeout = Args.OptionalInt(args, "timeoutSeconds", context.Options.CommandTimeoutSeconds, 1, 600);
        ProcessOutcome outcome = await context.Runner.RunAsync(
            resolved, arguments, cwd, System.TimeSpan.FromSeconds(timeout), context.Options.MaxOutputBytes, ct);

        var message = new StringBuilder();
        // On a timeout this line takes the place of the exit-code line.
        if (outcome.TimedOut) message.AppendLine($"⏱ Arrêté après {timeout} s (trop long).");
        else message.AppendLine($"Code de sortie : {outcome.ExitCode}");
        if (outcome.Stdout.Length > 0) message.AppendLine(outcome.Stdout.TrimEnd());
        if (outcome.Stderr.Length > 0) message.AppendLine("[erreurs]\n" + outcome.Stderr.TrimEnd());

        // The data holds the untrimmed output, while the message above holds trimmed copies.
        var data = new JsonObject
        {
            ["exitCode"] = outcome.ExitCode,
            ["timedOut"] = outcome.TimedOut,
            ["truncated"] = outcome.Truncated,
            ["stdout"] = outcome.Stdout,
            ["stderr"] = outcome.Stderr,
            ["durationMs"] = (long)outcome.Duration.TotalMilliseconds
        };
        bool ok = !outcome.TimedOut && outcome.ExitCode == 0;
        return new ToolResult(ok, message.ToString().TrimEnd(), data, outcome.ExitCode);
    }
}
