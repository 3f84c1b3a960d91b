/*
 * Runs the Claude Code CLI as child processes in three ways: long-lived sessions whose stream-json
 * output is relayed as claude.event notifications to the JSON-RPC connection that opened them,
 * one-shot runs limited to file tools that report which files changed, and the guard that rules on
 * each shell command the CLI's PreToolUse hook submits. Every launch goes through Refusal first,
 * then Start, which rewrites the settings file that wires the hook back to this Agent through
 * SOLRERA_PIPE. Sessions live in _sessions from StartSession until PumpAsync sees the process end.
 * Every result message records its cost in _budget. The guard classifies the command, may wait for
 * a parent's approval, then asks the child to explain it through a session's or the App's
 * connection.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolreRa.Core.Audit;
using SolreRa.Core.Claude;
using SolreRa.Core.Configuration;
using SolreRa.Core.Execution;
using SolreRa.Core.Rpc;
using SolreRa.Core.Security;
using Microsoft.Extensions.Logging;

namespace SolreRa.Agent;

/// <summary>
/// L'assistant intégré : Claude Code (le CLI) pour l'enfant, en sessions (terminal de l'App) ou
/// en une fois (outil claude.code), sous le budget mensuel, et le juge de ses commandes shell
/// (claude.guard, appelé par le hook PreToolUse « SolreRa.Mcp hook »).
/// </summary>
public sealed class ClaudeService : IClaudeRunner, IDisposable
{
    /// <summary>
    /// Shared Agent state: options, policy, audit log, approvals and connected clients.
    /// </summary>
    private readonly AgentState _state;
    private readonly ILogger<ClaudeService> _log;
    private readonly ClaudeBudget _budget;
    /// <summary>
    /// Keyed by a 12-character lowercase hex id; entries are added in StartSession and removed only
    /// in PumpAsync's finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    /// <summary>
    /// Empty when no install was attempted or the last one succeeded, otherwise a French message
    /// for the parent; written by InstallAsync, reported by StatusAsync.
    /// </summary>
    private string _installState = "";

    /// <summary>
    /// Dir holds the full path, so ConfirmConnection can match it against the hook's cwd.
    /// </summary>
    private sealed record Session(string Id, JsonRpcConnection Conn, string Dir, Process Process);

    public ClaudeService(AgentState state, ILogger<ClaudeService> log)
    {
        _state = state;
        _log = log;
        // The budget reads options through a delegate, so each check uses the limit current at
        // that moment, such as one just set by Configure.
        _budget = new ClaudeBudget(() => _state.Options);
        // L'outil claude.code passe par ce service.
        _state.Gateway.Claude = this;
    }

    /// <summary>
    /// Read and decrypted again on every access, so a key saved by Configure is used without a
    /// restart; Refusal and StatusAsync treat null as no key.
    /// </summary>
    private string? Key => Dpapi.Load(HostPaths.ClaudeKey, DataProtectionScope.LocalMachine);

    /// <summary>Le CLI : ClaudePath s'il est réglé, sinon « claude » dans le PATH.</summary>
    private string? Executable()
        => _state.Options.ClaudePath is { Length: > 0 } p
            ? (File.Exists(p) ? p : null)
            : ExecutableResolver.Resolve("claude", _state.Options.Workspace);

    /// <summary>
    /// installed is true only when `claude --version` exits 0 within 30 seconds; a launch failure
    /// is logged and reported as not installed, not thrown.
    /// </summary>
    public async Task<JsonNode?> StatusAsync()
    {
        string? version = null;
        if (Executable() is { } exe)
        {
            try
            {
                var r = await new ProcessRunner().RunAsync(exe, ["--version"], Path.GetTempPath(),
                    TimeSpan.FromSeconds(30), 4096, CancellationToken.None);
                if (r.ExitCode == 0 && !r.TimedOut) version = r.Stdout.Trim();
            }
            catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
            {
                _log.LogWarning("claude --version impossible : {Message}", ex.Message);
            }
        }
        return JsonRpcConnection.ToNode(new
        {
            installed = version is not null,
            version,
            installState = _installState,
            keyConfigured = Key is not null,
            model = _state.Options.ClaudeModel,
            enabled = _state.Options.ClaudeEnabled,
            budget = _budget.Status(),
        });
    }

    /// <summary>Chaque valeur donnée est enregistrée (la clé par DPAPI) ; les absentes gardent la leur.</summary>
    public void Configure(string? apiKey, decimal? limitEur, string? model)
    {
        // A blank key keeps the stored one; the key goes to its own DPAPI file, so it alone never
        // triggers Options.Save.
        if (!string.IsNullOrWhiteSpace(apiKey))
            Dpapi.Save(HostPaths.ClaudeKey, apiKey.Trim(), DataProtectionScope.LocalMachine);
        if (limitEur is { } limit) _state.Options.ClaudeMonthlyLimitEur = limit;
        if (!string.IsNullOrWhiteSpace(model)) _state.Options.ClaudeModel = model.Trim();
        // Options are written only when a limit or model was actually given.
        if (limitEur is not null || !string.IsNullOrWhiteSpace(model)) _state.Options.Save();
    }

    /// <summary>npm install -g du CLI ; installState dit où en est l'installation.</summary>
    public async Task InstallAsync()
    {
        // Each early return leaves a message in _installState for StatusAsync to show.
        if (!_state.Options.ClaudeAutoInstall)
        {
            _installState = "Installation automatique désactivée dans les réglages.";
            return;
        }
        var npm = ExecutableResolver.Resolve("npm", _state.Options.Workspace);
        if (npm is null)
        {
            _installState = "Échec de l'installation : npm est introuvable (installe d'abord Node.js).";
            return;
        }
        _installState = "Installation de Claude Code en cours…";
        try
        {
            var r = await new ProcessRunner().RunAsync(npm, ["install", "-g", "@anthropic-ai/claude-code"],
                Path.GetTempPath(), TimeSpan.FromMinutes(10), 65536, CancellationToken.None);
            // Example: exit code 1 with stderr ending in "npm ERR! code EACCES" gives "Échec de
            // l'installation (code 1) : npm ERR! code EACCES".
            _installState = r.ExitCode == 0 && !r.TimedOut ? ""
                : r.TimedOut ? "Échec de l'installation : trop long (plus de 10 minutes)."
                : $"Échec de l'installation (code {r.ExitCode}) : {LastLine(r.Stderr)}";
        }
        catch (Exception ex)
        {
            _installState = "Échec de l'installation : " + ex.Message;
        }
        // An empty state at this point means success and is logged as "terminée".
        _log.LogInformation("Installation de Claude Code : {State}", _installState.Length == 0 ? "terminée" : _installState);
    }

    /// <summary>Raison du refus, ou null si Claude peut partir.</summary>
    private string? Refusal(out string exe, out string key)
    {
        // Both out values are assigned before any check, as the language requires; the order of
        // the checks sets which message wins when several apply.
        exe = Executable() ?? "";
        key = Key ?? "";
        if (!_state.Options.ClaudeEnabled) return "L'assistant Claude est désactivé sur ce PC.";
        if (exe.Length == 0) return "Claude Code n'est pas installé sur ce PC (un parent peut l'installer dans l'espace parent).";
        if (key.Length == 0) return "Un parent doit d'abord configurer la clé de Claude dans l'espace parent.";
        if (!_budget.CanSpend()) return "Le budget Claude du mois est épuisé : rendez-vous le mois prochain.";
        return null;
    }

    /// <summary>Ouvre une session du CLI dans dir ; ses messages deviennent des claude.event pour conn, et la session finit avec conn.</summary>
    public string StartSession(JsonRpcConnection conn, string dir)
    {
        // Sessions surface the refusal as an exception, whereas RunOnceAsync returns it inside its
        // result.
        if (Refusal(out var exe, out var key) is { } why) throw new InvalidOperationException(why);
        var process = Start(exe, key, dir,
            ["--input-format", "stream-json", "--output-format", "stream-json", "--verbose"]);
        // stderr is drained asynchronously into the debug log, so the child never stalls on a full
        // error pipe.
        process.ErrorDataReceived += (_, e) => { if (e.Data is { Length: > 0 } d) _log.LogDebug("claude : {Line}", d); };
        process.BeginErrorReadLine();
        // Six random bytes give twelve hex characters.
        var session = new Session(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)), conn, Path.GetFullPath(dir), process);
        _sessions[session.Id] = session;
        // Closing the App's connection kills the CLI; PumpAsync then removes the entry and sends
        // "ended".
        conn.Closed += () => StopSession(session.Id);
        // Detached on purpose: all cleanup for the session lives in the pump's finally block.
        _ = Task.Run(() => PumpAsync(session));
        _log.LogInformation("Session Claude {Id} ouverte dans {Dir}", session.Id, dir);
        return session.Id;
    }

    public void Send(string session, string text)
    {
        // Unknown means either never created or already removed by PumpAsync after the process
        // ended.
        if (!_sessions.TryGetValue(session, out var s))
            throw new InvalidOperationException("Session Claude inconnue ou terminée.");
        // The budget is checked per message; when it is spent the text is not forwarded and only a
        // "budget" event comes back.
        if (!_budget.CanSpend())
        {
            Emit(s, "budget", new JsonObject { ["text"] = "Le budget Claude du mois est épuisé : rendez-vous le mois prochain." });
            return;
        }
        var line = new JsonObject
        {
            ["type"] = "user",
            ["message"] = new JsonObject { ["role"] = "user", ["content"] = text },
        }.ToJsonString(Json.Compact);
        // Locking on the session keeps two concurrent Send calls from interleaving their lines on
        // stdin.
        lock (s)
        {
            s.Process.StandardInput.WriteLine(line);
            s.Process.StandardInput.Flush();
        }
    }

    /// <summary>Arrête le CLI et tout ce qu'il a lancé ; l'événement « ended » suit.</summary>
    public void StopSession(string session)
    {
        // Only kills; removing the entry and sending "ended" happen in PumpAsync once stdout
        // closes. An unknown id is ignored.
        if (_sessions.TryGetValue(session, out var s)) Kill(s.Process);
    }

    /// <summary>Lit la sortie stream-json du CLI jusqu'à sa fin.</summary>
    private async Task PumpAsync(Session s)
    {
        try
        {
            string? line;
            // null means end of stream, that is, the CLI closed its stdout.
            while ((line = await s.Process.StandardOutput.ReadLineAsync()) is not null)
            {
                JsonObject? msg;
                // Lines that are not JSON, or not a JSON object, are skipped without ending the
                // session.
                try { msg = JsonNode.Parse(line) as JsonObject; } catch (JsonException) { continue; }
                if (msg is not null) OnMessage(s, msg);
            }
            // Waiting for exit here keeps Dispose in the finally block from running while the
            // process is still alive.
            await s.Process.WaitForExitAsync();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            _log.LogDebug("Session {Id} : lecture interrompue ({Message})", s.Id, ex.Message);
        }
        finally
        {
            // Removal comes first so Send rejects the id before "ended" reaches the App.
            _sessions.TryRemove(s.Id, out _);
            Emit(s, "ended", new JsonObject());
            s.Process.Dispose();
        }
    }

    private void OnMessage(Session s, JsonObject msg)
    {
        // Missing content, or content that is a plain string, gives an empty block list.
        var blocks = msg["message"]?["content"] as JsonArray ?? [];
        // Any other message type, such as "system", is ignored.
        switch (msg["type"]?.GetValue<string>())
        {
            case "assistant":
                foreach (var b in blocks)
                {
                    if (b?["type"]?.GetValue<string>() == "text")
                        Emit(s, "text", new JsonObject { ["text"] = b["text"]?.DeepClone() });
                    else if (b?["type"]?.GetValue<string>() == "tool_use")
                        Emit(s, "tool", new JsonObject { ["name"] = b["name"]?.DeepClone(), ["input"] = b["input"]?.DeepClone() });
                }
                break;
            case "user":
                // From user messages only tool results are relayed, each with its text and error
                // flag.
                foreach (var b in blocks.Where(b => b?["type"]?.GetValue<string>() == "tool_result"))
                    Emit(s, "tool_result", new JsonObject
                    {
                        ["text"] = Text(b!["content"]),
                        ["isError"] = b["is_error"]?.GetValue<bool>() ?? false,
                    });
                break;
            case "result":
                // Each result records its cost under "terminal", with the last segment of the
                // session folder as detail; a session in C:\Projets\jeu records "jeu".
                var cost = Cost(msg);
                _budget.Record(cost, "terminal", Path.GetFileName(s.Dir));
                Emit(s, "result", new JsonObject
                {
                    ["text"] = Text(msg["result"]),
                    ["isError"] = msg["is_error"]?.GetValue<bool>() ?? false,
                    ["costUsd"] = cost,
                    ["budget"] = JsonRpcConnection.ToNode(_budget.Status()),
                });
                break;
        }
    }

    private void Emit(Session s, string kind, JsonObject payload)
    {
        // Session and kind are added to the payload so the App can route the event to the right
        // terminal.
        payload["session"] = s.Id;
        payload["kind"] = kind;
        // Fire-and-forget: the continuation observes and drops any failure, such as a connection
        // that has already closed.
        _ = s.Conn.NotifyAsync(AgentMethods.ClaudeEvent, payload).ContinueWith(_ => { }, TaskScheduler.Default);
    }

    /// <summary>Le CLI une fois, outils de fichiers seulement (pas de shell) ; les fichiers changés sont relevés.</summary>
    public async Task<ClaudeRunResult> RunOnceAsync(string projectDir, string prompt, string origin, CancellationToken ct)
    {
        // Same checks as a session, but the reason is returned as a failed result with zero cost
        // and no files.
        if (Refusal(out var exe, out var key) is { } why) return new ClaudeRunResult(false, "", 0, [], why);
        // Relative path mapped to last write time (UTC) and size, compared after the run.
        var before = Snapshot(projectDir);
        using var process = Start(exe, key, projectDir,
            ["-p", prompt, "--output-format", "json",
             "--allowedTools", "Read,Write,Edit,MultiEdit,Glob,Grep,LS", "--disallowedTools", "Bash,PowerShell"]);
        // The prompt travels in -p, so stdin is closed at once.
        process.StandardInput.Close();
        // stderr is read concurrently and awaited only to build an error message; this read
        // ignores ct.
        var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
        string stdout;
        try
        {
            stdout = await process.StandardOutput.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation kills the CLI and its children and rethrows, so no cost is recorded.
            Kill(process);
            throw;
        }
        JsonObject? result = null;
        // Empty output is parsed as "null", which yields a null result rather than a
        // JsonException.
        try { result = JsonNode.Parse(stdout.Trim() is { Length: > 0 } t ? t : "null") as JsonObject; }
        catch (JsonException) { /* sortie illisible */ }

        // Without readable JSON the run is recorded at zero cost.
        var cost = result is null ? 0 : Cost(result);
        _budget.Record(cost, origin, prompt);
        var after = Snapshot(projectDir);
        // Only files present after the run are listed, new or with a changed time or size.
        // Example: before {a.txt}, after {a.txt edited, b.txt} gives [a.txt, b.txt]; a deleted
        // c.txt does not appear.
        var changed = after.Where(f => !before.TryGetValue(f.Key, out var old) || old != f.Value)
            .Select(f => f.Key).Order(StringComparer.Ordinal).ToList();
        var text = Text(result?["result"]);
        // Failure is any of: no JSON object, is_error true, or a non-zero exit code.
        var failed = result is null || (result["is_error"]?.GetValue<bool>() ?? false) || process.ExitCode != 0;
        return new ClaudeRunResult(!failed, text, cost, changed,
            failed ? (text.Length > 0 ? text : $"Claude Code a échoué (code {process.ExitCode}) : {LastLine(await stderr)}") : null);
    }

    /// <summary>
    /// Le juge du hook PreToolUse : une commande shell interdite est refusée ; celle qui demande un
    /// parent passe par une approbation ; l'enfant confirme ensuite en expliquant la commande.
    /// </summary>
    public async Task<JsonNode?> GuardAsync(JsonNode? p, CancellationToken ct)
    {
        // Missing fields become empty strings, so later checks never see null.
        var tool = p?["tool_name"]?.GetValue<string>() ?? "";
        var command = p?["tool_input"]?["command"]?.GetValue<string>() ?? "";
        var description = p?["tool_input"]?["description"]?.GetValue<string>() ?? "";
        var cwd = p?["cwd"]?.GetValue<string>() ?? "";

        // Every outcome, allow or deny, is written to the audit log with the tool, command,
        // decision label and reason before the hook's answer is built.
        JsonNode Verdict(bool allow, string decision, string reason)
        {
            _state.Audit.Append(new AuditEntry(DateTimeOffset.UtcNow, _state.Policy.Current.ActiveProfile, "claude",
                "claude.guard", new JsonObject { ["tool"] = tool, ["command"] = command }, decision, 0, null, reason));
            return new JsonObject { ["decision"] = allow ? "allow" : "deny", ["reason"] = reason };
        }

        // Only Bash and PowerShell are judged; any other tool is allowed at once and logged as
        // "auto".
        if (tool is not ("Bash" or "PowerShell"))
            return Verdict(true, "auto", "Outil sans shell.");

        var verdict = ShellGuard.Classify(command);
        if (verdict.Kind == ShellVerdictKind.Forbidden)
            return Verdict(false, "refus (règles)", $"Commande interdite : elle {verdict.Reason}.");

        var needsParent = verdict.Kind == ShellVerdictKind.NeedsParent;
        if (needsParent)
        {
            var doc = _state.Policy.Current;
            // Waits at most ApprovalTimeoutSeconds; a null answer means the parent did not answer
            // in time.
            var answer = await _state.Approvals.RequestAsync(doc.ActiveProfile, "claude", "claude.guard",
                new JsonObject { ["command"] = command, ["description"] = description },
                $"Claude veut lancer : {command} ({verdict.Reason})",
                TimeSpan.FromSeconds(doc.ApprovalTimeoutSeconds), ct);
            if (answer is null)
                return Verdict(false, "refus (délai)", "Pas de réponse du parent à temps : commande refusée.");
            if (!answer.Approved)
                return Verdict(false, "refus (parent)", "Refusé par le parent" +
                    (string.IsNullOrWhiteSpace(answer.Comment) ? "." : " : " + answer.Comment));
        }

        // Commands that need no parent still need the child's confirmation; with no connection
        // able to ask, the command is denied.
        var conn = ConfirmConnection(cwd);
        if (conn is null)
            return Verdict(false, "erreur", "Personne ne peut confirmer la commande (l'application SolreRa n'est pas ouverte).");

        string? feedback = null;
        // Each round sends the previous round's feedback and waits up to five minutes; only a good
        // enough explanation or any other action ends the loop.
        while (true)
        {
            JsonNode? reply;
            try
            {
                reply = await conn.InvokeAsync(AgentMethods.ClaudeConfirm,
                    new { command, description, feedback, needsParent }, TimeSpan.FromMinutes(5), ct);
            }
            catch (RpcException)
            {
                // A failed call counts as no reply, which falls to the default branch and cancels.
                reply = null;
            }
            switch (reply?["action"]?.GetValue<string>())
            {
                case "explain":
                    // Splitting with a null separator array splits on any whitespace. Example:
                    // "supprime le dossier" counts 3 and is accepted; "ok" counts 1 and the child
                    // is asked again.
                    var words = (reply["text"]?.GetValue<string>() ?? "")
                        .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
                    if (words >= 3)
                        return Verdict(true, needsParent ? "approuvé" : "auto", "Commande comprise et confirmée.");
                    feedback = "Explique un peu plus, avec au moins trois mots : qu'est-ce que cette commande va faire ?";
                    break;
                case "ask":
                    // "ask" builds an explanation from the rule's reason and Claude's own
                    // description, then loops to ask the child again.
                    feedback = $"« {command} » : {verdict.Reason}." +
                        (description.Length > 0 ? $" Claude dit qu'elle sert à : {description}." : "") +
                        " Maintenant, dis-le avec tes mots.";
                    break;
                default:
                    return Verdict(false, "annulé", "Commande annulée par l'enfant (ou pas de réponse à temps).");
            }
        }
    }

    /// <summary>La connexion de la session qui travaille dans cwd, sinon une App connectée.</summary>
    private JsonRpcConnection? ConfirmConnection(string cwd)
    {
        // Normalised to a full path without a trailing separator; an empty cwd stays empty.
        var full = cwd.Length > 0 ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(cwd)) : "";
        // The session whose folder contains cwd answers first; otherwise the first client
        // registered as "app", or null when there is none.
        return _sessions.Values.FirstOrDefault(s => new WorkspaceGuard(s.Dir).IsInside(full))?.Conn
               ?? _state.Clients.FirstOrDefault(c => c.Value == "app").Key;
    }

    /// <summary>Lance le CLI avec le modèle, les réglages (hook) et la clé ; SOLRERA_PIPE mène le hook à cet Agent.</summary>
    private Process Start(string exe, string key, string dir, IEnumerable<string> args)
    {
        // UTF-8 without a byte-order mark, so no BOM comes before the first stream-json line.
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardInputEncoding = new UTF8Encoding(false),
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Model and settings are appended after the caller's arguments, and the settings file is
        // rewritten on every start.
        foreach (var a in new[] { "--model", _state.Options.ClaudeModel, "--settings", WriteSettings() }) psi.ArgumentList.Add(a);
        // The key travels in the child's environment, not on its command line.
        psi.Environment["ANTHROPIC_API_KEY"] = key;
        // The hook process reads this pipe name to reach this Agent's claude.guard.
        psi.Environment["SOLRERA_PIPE"] = _state.Options.PipeName;
        return Process.Start(psi) ?? throw new InvalidOperationException("Claude Code n'a pas pu démarrer.");
    }

    /// <summary>Les réglages du CLI : le hook PreToolUse des shells est « SolreRa.Mcp hook » de l'installation.</summary>
    private static string WriteSettings()
    {
        // The hook binary is looked up in the Mcp folder beside the Agent's own folder, with .exe
        // on Windows.
        var mcp = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Mcp",
            OperatingSystem.IsWindows() ? "SolreRa.Mcp.exe" : "SolreRa.Mcp"));
        var settings = new JsonObject
        {
            ["hooks"] = new JsonObject
            {
                ["PreToolUse"] = new JsonArray(new JsonObject
                {
                    ["matcher"] = "Bash|PowerShell",
                    ["hooks"] = new JsonArray(new JsonObject
                    {
                        ["type"] = "command",
                        ["command"] = $"\"{mcp}\" hook",
                        // Le hook attend jusqu'à 19 minutes la réponse du parent et de l'enfant.
                        ["timeout"] = 1200,
                    }),
                }),
            },
        };
        // One shared file at HostPaths.ClaudeSettings, overwritten on each launch; its path is
        // passed to --settings.
        Directory.CreateDirectory(Path.GetDirectoryName(HostPaths.ClaudeSettings)!);
        File.WriteAllText(HostPaths.ClaudeSettings, settings.ToJsonString(Json.Options));
        return HostPaths.ClaudeSettings;
    }

    /// <summary>
    /// Keys are relative to dir; IgnoreInaccessible skips folders that cannot be read instead of
    /// throwing.
    /// </summary>
    private static Dictionary<string, (DateTime, long)> Snapshot(string dir)
        => Directory.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .ToDictionary(f => Path.GetRelativePath(dir, f), f => (File.GetLastWriteTimeUtc(f), new FileInfo(f).Length));

    /// <summary>
    /// total_cost_usd read as a decimal; a missing or non-numeric value counts as 0.
    /// </summary>
    private static decimal Cost(JsonObject result)
        => result["total_cost_usd"] is JsonValue v && v.TryGetValue<decimal>(out var c) ? c : 0;

    /// <summary>Texte d'un contenu : chaîne, ou blocs { type: text }.</summary>
    private static string Text(JsonNode? content) => content switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonArray a => string.Join("\n", a.Select(b => b?["text"]?.GetValue<string>()).Where(t => t is not null)),
        _ => "",
    };

    /// <summary>
    /// Last non-empty line, trimmed: "a\nb\n" gives "b"; empty text gives "".
    /// </summary>
    private static string LastLine(string text)
        => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";

    private static void Kill(Process process)
    {
        // The whole tree is killed, so tools the CLI started stop too; an already exited process
        // is ignored.
        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { /* déjà terminé */ }
    }

    public void Dispose()
    {
        // Kills every live session; each pump then removes its entry and sends "ended".
        foreach (var s in _sessions.Values) Kill(s.Process);
    }
}
