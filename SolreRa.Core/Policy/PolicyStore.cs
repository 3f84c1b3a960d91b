/*
 * Keeps the current policy document in memory and reloads it when the file changes. If the file is
 * missing, the constructor writes the default document to disk, then reads the file. Watcher
 * events restart a short timer, so a burst of writes leads to a single Reload. TryRead and
 * Validate gate every replacement, so an unreadable or invalid file leaves the previous document
 * in place and raises LoadFailed. Save validates, writes and swaps the document. Changed fires
 * after each swap.
 */
using System.Text.Json;
using JsonOptions = SolreRa.Core.Configuration.Json;

namespace SolreRa.Core.Policy;

/// <summary>
/// Politique en mémoire + recharge à chaud (FS watcher). Fichier invalide →
/// on garde l'ancienne version et on signale, jamais de perte de politique
/// en cours.
/// </summary>
public sealed class PolicyStore : IDisposable
{
    private readonly string _path;
    private readonly FileSystemWatcher? _watcher;
    private readonly Timer _debounce;
    private PolicyDocument _current;

    public event Action<PolicyDocument>? Changed;
    public event Action<string>? LoadFailed;

    /// <summary>
    /// Chemin explicite = portable/tests. null = chemin par défaut. loadFailed est abonné à
    /// LoadFailed avant la première lecture, dont il reçoit aussi l'erreur.
    /// </summary>
    public PolicyStore(string? path = null, bool watch = true, Action<string>? loadFailed = null)
    {
        LoadFailed += loadFailed;
        _path = path ?? Configuration.HostPaths.Policy;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        if (!File.Exists(_path))
        {
            Write(PolicyDocument.CreateDefault());
        }

        // An invalid file at startup falls back to the built-in default, held in memory only,
        // without overwriting the file.
        _current = TryRead(out var doc, out var error) ? doc! : PolicyDocument.CreateDefault();
        if (error is not null)
        {
            LoadFailed?.Invoke(error);
        }

        _debounce = new Timer(_ => Reload(), null, Timeout.Infinite, Timeout.Infinite);
        if (watch)
        {
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(_path)!, Path.GetFileName(_path))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            // Each event pushes the single timer shot 300 ms ahead, so Reload runs once, 300 ms
            // after the last event, on a timer thread. Changed and LoadFailed may therefore fire
            // off the constructing thread.
            _watcher.Changed += (_, _) => _debounce.Change(300, Timeout.Infinite);
            _watcher.Created += (_, _) => _debounce.Change(300, Timeout.Infinite);
            _watcher.Renamed += (_, _) => _debounce.Change(300, Timeout.Infinite);
        }
    }

    /// <summary>
    /// The document is replaced as a whole, never changed in place. Volatile makes the new
    /// reference visible to other threads.
    /// </summary>
    public PolicyDocument Current => Volatile.Read(ref _current);
    public string FilePath => _path;

    public void Reload()
    {
        if (TryRead(out var doc, out var error))
        {
            Volatile.Write(ref _current, doc!);
            Changed?.Invoke(doc!);
        }
        else if (error is not null)
        {
            LoadFailed?.Invoke(error);
        }
    }

    /// <summary>
    /// Sauver = valider puis écrire puis remplacer la politique en mémoire
    /// (la politique de l'hôte local reflète toujours ce qui est sur disque).
    /// </summary>
    public void Save(PolicyDocument doc)
    {
        // Validate throws before anything is written, so an invalid document reaches neither disk
        // nor memory. When watching is on, the write also leads to a later Reload that may raise
        // Changed again.
        Validate(doc);
        Write(doc);
        Volatile.Write(ref _current, doc);
        Changed?.Invoke(doc);
    }

    public static void Validate(PolicyDocument doc)
    {
        if (doc.Profiles.Count == 0)
        {
            throw new InvalidDataException("Aucun profil défini.");
        }

        if (!doc.Profiles.ContainsKey(doc.ActiveProfile))
        {
            throw new InvalidDataException("Le profil actif « " + doc.ActiveProfile + " » n'existe pas.");
        }

        // Both bounds are inclusive: 5 and 3600 are accepted.
        if (doc.ApprovalTimeoutSeconds is < 5 or > 3600)
        {
            throw new InvalidDataException("Le délai d'approbation doit être entre 5 et 3600 secondes.");
        }

        foreach (var (name, p) in doc.Profiles)
        {
            foreach (var exe in p.Commands.Keys)
            {
                // Keys must already be bare names. "python.exe" is rejected because it normalizes
                // to "python", as is "python3.11", which normalizes to null.
                if (PolicyEngine.NormalizeExecutable(exe) != exe)
                {
                    throw new InvalidDataException($"Profil {name} : « {exe} » n'est pas un nom de programme valide.");
                }
            }
        }
    }

    private bool TryRead(out PolicyDocument? doc, out string? error)
    {
        doc = null;
        error = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                doc = JsonSerializer.Deserialize<PolicyDocument>(File.ReadAllText(_path), JsonOptions.Options);
                // Reached when the file holds the JSON literal null. An empty file throws
                // JsonException instead.
                if (doc is null)
                {
                    error = "policy.json vide";
                    return false;
                }

                // The dictionaries are rebuilt with case-insensitive keys, whatever comparer
                // deserialization left them with, because the engine's lookups depend on it.
                doc.Profiles = new(doc.Profiles, StringComparer.OrdinalIgnoreCase);
                foreach (var p in doc.Profiles.Values)
                {
                    p.Tools = new(p.Tools, StringComparer.OrdinalIgnoreCase);
                    p.Commands = new(p.Commands, StringComparer.OrdinalIgnoreCase);
                }

                Validate(doc);
                return true;
            }
            catch (IOException)
            {
                // IOException is retried up to three times, 100 ms apart. A file deleted after
                // startup also lands here and ends with the "verrouillé" message.
                Thread.Sleep(100); // éditeur qui écrit encore
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or NotSupportedException)
            {
                error = "policy.json invalide, ancienne version conservée : " + ex.Message;
                return false;
            }
        }
        error = "policy.json illisible (verrouillé)";
        return false;
    }

    private void Write(PolicyDocument doc)
    {
        // Writing to a temporary file and then moving it over the target means a read sees either
        // the old content or the complete new content.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(doc, JsonOptions.Options));
        File.Move(tmp, _path, overwrite: true);
    }

    public void Dispose()
    {
        // The watcher is disposed first so that no new event reaches the timer after the timer is
        // gone.
        _watcher?.Dispose();
        _debounce.Dispose();
    }
}
