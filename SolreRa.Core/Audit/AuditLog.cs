/*
 * Records each action as one compact JSON line appended to a file, and reads the lines back newest
 * first with optional filters. Append first passes the arguments through Summarize, which keeps
 * the labels but drops large payloads. It then writes under a lock and flushes the write to disk.
 * Query reads the whole file, walks it from the end, skips lines that do not parse, and stops once
 * the clamped limit is reached.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolreRa.Core.Configuration;

namespace SolreRa.Core.Audit;

public sealed record AuditEntry(
    DateTimeOffset Timestamp,
    string Profile,
    string Origin,
    string Tool,
    JsonNode Arguments,
    string Decision,
    long DurationMs,
    int? ExitCode,
    string Detail);

public sealed record AuditQuery(
    string? Tool = null,
    string? Decision = null,
    string? Origin = null,
    DateTimeOffset? Since = null,
    int Limit = 200);

/// <summary>
/// Journal des actions. Jamais effaçable. JSON Lines, une entrée par geste.
/// </summary>
public sealed class AuditLog
{
    private readonly string _path;
    private readonly object _gate = new();

    public AuditLog(string? path = null)
    {
        _path = path ?? HostPaths.Audit;
        // The directory must exist so that FileMode.Append in Append can create the file on first
        // use.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public string FilePath => _path;

    public void Append(AuditEntry entry)
    {
        // On ne garde pas les contenus intégraux (leur taille suffit) —
        // le journal doit pouvoir être lu sans tout déclencher.
        var line = JsonSerializer.Serialize(entry with
        {
            Arguments = Summarize(entry.Arguments)
        }, Json.Compact) + "\n";

        var bytes = Encoding.UTF8.GetBytes(line);
        // The gate belongs to this instance, so it serialises writes only through the same
        // AuditLog object.
        lock (_gate)
        {
            using var fs = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read);
            fs.Write(bytes);
            // Passing flushToDisk asks the OS to persist the line before Append returns.
            fs.Flush(flushToDisk: true);
        }
    }

    public IReadOnlyList<AuditEntry> Query(AuditQuery q)
    {
        if (!File.Exists(_path)) return Array.Empty<AuditEntry>();

        var results = new List<AuditEntry>();
        string[] lines;
        using (var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var sr = new StreamReader(fs, Encoding.UTF8))
            lines = sr.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);

        // The limit is clamped on every pass, so 0 becomes 1 and 10000 becomes 5000. Walking
        // backwards yields newest entries first.
        for (var i = lines.Length - 1; i >= 0 && results.Count < Math.Clamp(q.Limit, 1, 5000); i--)
        {
            AuditEntry? e;
            // Malformed or half-written lines are skipped rather than failing the whole query.
            try { e = JsonSerializer.Deserialize<AuditEntry>(lines[i], Json.Options); }
            catch (JsonException) { continue; }
            if (e is null) continue;

            if (q.Tool is { Length: > 0 } && !e.Tool.Equals(q.Tool, StringComparison.OrdinalIgnoreCase)) continue;
            if (q.Decision is { Length: > 0 } && !e.Decision.Equals(q.Decision, StringComparison.OrdinalIgnoreCase)) continue;
            if (q.Origin is { Length: > 0 } && !e.Origin.Equals(q.Origin, StringComparison.OrdinalIgnoreCase)) continue;
            // Since is inclusive, so an entry stamped exactly at t is kept.
            if (q.Since is { } t && e.Timestamp < t) continue;

            results.Add(e);
        }
        return results;
    }

    /// <summary>
    /// Le journal n'a pas besoin de contenir les octets d'un fichier pour
    /// garder trace qu'il a été écrit : sa taille y suffit. On conserve les
    /// libellés, pas les charges ; le journal reste lisible et ne se remplit
    /// pas au rythme des transferts.
    /// </summary>
    internal static JsonNode? Summarize(JsonNode? node, int depth = 0)
    {
        if (node is null) return null;

        switch (node)
        {
            case JsonObject o:
                var clone = new JsonObject();
                foreach (var (k, v) in o)
                {
                    // Example: "content":"héllo" becomes "<6 octets>" because é takes two UTF-8
                    // bytes.
                    if (k.Equals("content", StringComparison.OrdinalIgnoreCase) &&
                        v is JsonValue jv && jv.TryGetValue<string>(out var s))
                        clone[k] = $"<{Encoding.UTF8.GetByteCount(s)} octets>";
                    else
                        clone[k] = depth > 4 ? "…" : Summarize(v, depth + 1);
                }
                return clone;
            case JsonArray a:
                var ca = new JsonArray();
                foreach (var v in a.Take(50)) ca.Add(Summarize(v, depth + 1));
                // Example: a 53-item array keeps 50 summarised items plus "… (+3)".
                if (a.Count > 50) ca.Add($"… (+{a.Count - 50})");
                return ca;
            // Length counts UTF-16 units, so the cut falls at 300 chars, not bytes.
            case JsonValue jv when jv.TryGetValue<string>(out var s) && s.Length > 300:
                return s[..300] + "…";
            default:
                // A JsonNode can have only one parent, so leaves are cloned before being attached
                // to the new tree.
                return node.DeepClone();
        }
    }
}
