using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolreRa.Core.Configuration;

namespace SolreRa.Core.Security;

/// <summary>
/// Code parent : gardé en empreinte salée et lente (PBKDF2), jamais en clair. Après 5 codes
/// faux, toute vérification échoue pendant une minute.
/// </summary>
public sealed class AdminPin
{
    private const int Iterations = 210_000;
    private const int MaxFailures = 5;
    private static readonly TimeSpan Lockout = TimeSpan.FromMinutes(1);

    private readonly string _path;
    private readonly object _gate = new();
    private int _failures;
    private DateTimeOffset _lockedUntil;

    public AdminPin(string? path = null) => _path = path ?? HostPaths.Admin;

    private sealed record Stored(string Salt, string Hash, int Iterations);

    public bool IsConfigured => Read() is not null;

    /// <summary>Vrai si le code est le bon ; un code faux compte un échec. Pendant le blocage, tout
    /// code est refusé sans compter d'échec.</summary>
    public bool Verify(string? pin)
    {
        lock (_gate)
        {
            // An empty code, a missing file or an unreadable file gives false without counting a
            // failure.
            if (string.IsNullOrEmpty(pin) || Read() is not { } stored) return false;
            // The lock is checked before hashing, so during a lockout no PBKDF2 runs and no
            // failure is counted.
            if (DateTimeOffset.UtcNow < _lockedUntil) return false;
            if (Matches(stored, pin))
            {
                _failures = 0;
                return true;
            }
            // The fifth failure starts a one-minute lock and resets the count, so five more tries
            // follow it.
            if (++_failures >= MaxFailures)
            {
                _failures = 0;
                _lockedUntil = DateTimeOffset.UtcNow + Lockout;
            }
            return false;
        }
    }

    /// <summary>Pose le code ; s'il en existe un, currentPin doit le vérifier.</summary>
    public void Set(string newPin, string? currentPin)
    {
        lock (_gate)
        {
            // Monitor locks are re-entrant, so Verify can take _gate again. A wrong current code
            // counts as a failure.
            if (IsConfigured && !Verify(currentPin))
                throw new UnauthorizedAccessException("Code parent actuel incorrect (ou trop d'essais : attends une minute).");
            if (newPin.Length < 4)
                throw new ArgumentException("Le code parent doit avoir au moins 4 caractères.");
            var salt = RandomNumberGenerator.GetBytes(16);
            // The iteration count is stored with the hash, so Matches checks older codes with
            // their own count.
            var stored = new Stored(Convert.ToBase64String(salt), Convert.ToBase64String(Derive(newPin, salt, Iterations)), Iterations);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // Writing a temp file and then moving it avoids leaving a partial file, which Read
            // would treat as no code at all.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(stored, Json.Options));
            File.Move(tmp, _path, true);
        }
    }

    private Stored? Read()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path), Json.Options) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }

    private static bool Matches(Stored stored, string pin)
        => CryptographicOperations.FixedTimeEquals(
            Derive(pin, Convert.FromBase64String(stored.Salt), stored.Iterations), Convert.FromBase64String(stored.Hash));

    private static byte[] Derive(string pin, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, iterations, HashAlgorithmName.SHA256, 32);
}
