using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace SolreRa.Core.Security;

/// <summary>Secrets sur disque chiffrés par DPAPI (poste ou utilisateur), jamais en clair.</summary>
public static class Dpapi
{
    /// <summary>Le texte déchiffré, ou null si le fichier manque ou ne se déchiffre pas.</summary>
    public static string? Load(string path, DataProtectionScope scope)
    {
        try
        {
            return File.Exists(path)
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, scope))
                : null;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Chiffre et remplace le fichier d'un coup (jamais à moitié écrit).</summary>
    public static void Save(string path, string text, DataProtectionScope scope)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, scope));
        File.Move(tmp, path, true);
    }

    /// <summary>Jeton aléatoire de 256 bits, utilisable tel quel dans une URL ou un en-tête.</summary>
    public static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
}
