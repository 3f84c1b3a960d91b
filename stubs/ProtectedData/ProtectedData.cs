// Stand-in for System.Security.Cryptography.ProtectedData (DPAPI) on non-Windows builds:
// AES-GCM with a key derived (HKDF/SHA-256) from /etc/machine-id (LocalMachine), or from it
// plus the current user id (CurrentUser). The optional entropy is authenticated as associated
// data. Output = nonce (12) | tag (16) | ciphertext. A wrong key, wrong entropy or tampered
// data throws CryptographicException, as DPAPI does.

using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(DeriveKey(scope), TagSize);
        aes.Encrypt(nonce, userData,
                    output.AsSpan(NonceSize + TagSize),
                    output.AsSpan(NonceSize, TagSize),
                    optionalEntropy);
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(DeriveKey(scope), TagSize);
        // A tag mismatch throws AuthenticationTagMismatchException, a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize),
                    encryptedData.AsSpan(NonceSize + TagSize),
                    encryptedData.AsSpan(NonceSize, TagSize),
                    plain,
                    optionalEntropy);
        return plain;
    }

    private static byte[] DeriveKey(DataProtectionScope scope)
    {
        byte[] machineId = Encoding.UTF8.GetBytes(ReadMachineId());
        string info = scope switch
        {
            DataProtectionScope.LocalMachine => "SolreRa DPAPI stand-in: LocalMachine",
            DataProtectionScope.CurrentUser => "SolreRa DPAPI stand-in: CurrentUser " + CurrentUid(),
            _ => throw new ArgumentOutOfRangeException(nameof(scope))
        };
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, machineId, 32, salt: null, info: Encoding.UTF8.GetBytes(info));
    }

    private static string ReadMachineId()
    {
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id)
                return id;
        }
        throw new CryptographicException("No machine id (/etc/machine-id) to derive the key from.");
    }

    // Effective uid of this process, from the "Uid:" line of /proc/self/status
    // (real, effective, saved, filesystem).
    private static string CurrentUid()
    {
        foreach (var line in File.ReadLines("/proc/self/status"))
        {
            if (line.StartsWith("Uid:", StringComparison.Ordinal))
                return line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[2];
        }
        throw new CryptographicException("Cannot read the current user id from /proc/self/status.");
    }
}
