// Stand-in for the Windows identity types PipeServer uses (WindowsIdentity, NTAccount,
// SecurityIdentifier, IdentityReference, IdentityNotMappedException of
// System.Security.Principal) on non-Windows builds, where the framework's throw
// PlatformNotSupportedException. Compiled into the Agent on non-Windows builds only; they shadow
// the framework's types (NoWarn CS0436). Unix users and groups map to SIDs in the
// "S-1-22-1-<uid>" / "S-1-22-2-<gid>" style; accounts are looked up in /etc/passwd and
// /etc/group. WellKnownSidType is shadowed too: the framework's is marked Windows-only, which
// raises CA1416 at every use.

using System.Text.RegularExpressions;

namespace System.Security.Principal;

public enum WellKnownSidType
{
    NetworkSid
}

public abstract class IdentityReference
{
    private protected IdentityReference() { }

    public abstract string Value { get; }

    public override string ToString() => Value;
}

public sealed partial class SecurityIdentifier : IdentityReference
{
    public SecurityIdentifier(string sddlForm)
    {
        ArgumentNullException.ThrowIfNull(sddlForm);
        if (!SidForm().IsMatch(sddlForm))
            throw new ArgumentException("The value is not a valid security identifier.", nameof(sddlForm));
        Value = sddlForm.ToUpperInvariant();
    }

    public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier? domainSid)
    {
        Value = sidType switch
        {
            WellKnownSidType.NetworkSid => "S-1-5-2",
            _ => throw new ArgumentException($"The well-known SID type {sidType} is not supported here.", nameof(sidType))
        };
    }

    public override string Value { get; }

    [GeneratedRegex(@"^[Ss]-1(-\d+)+$")]
    private static partial Regex SidForm();
}

public sealed class NTAccount : IdentityReference
{
    public NTAccount(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        Value = name;
    }

    public override string Value { get; }

    /// <summary>
    /// A local user (/etc/passwd) becomes S-1-22-1-uid, else a local group (/etc/group)
    /// S-1-22-2-gid. "name", ".\name" and "MACHINE\name" are local; another domain, or a name
    /// found in neither file, raises <see cref="IdentityNotMappedException"/>.
    /// </summary>
    public IdentityReference Translate(Type targetType)
    {
        ArgumentNullException.ThrowIfNull(targetType);
        if (targetType == typeof(NTAccount))
            return this;
        if (targetType != typeof(SecurityIdentifier))
            throw new ArgumentException("Only SecurityIdentifier and NTAccount are supported.", nameof(targetType));

        string name = Value;
        int slash = name.IndexOf('\\');
        if (slash >= 0)
        {
            string domain = name[..slash];
            if (domain != "." && !domain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new IdentityNotMappedException("Some or all identity references could not be translated.");
            name = name[(slash + 1)..];
        }
        if (FindId("/etc/passwd", name) is { } uid)
            return new SecurityIdentifier("S-1-22-1-" + uid);
        if (FindId("/etc/group", name) is { } gid)
            return new SecurityIdentifier("S-1-22-2-" + gid);
        throw new IdentityNotMappedException("Some or all identity references could not be translated.");
    }

    // "name:password:id:..." lines: the id (third field) of the entry called name.
    private static string? FindId(string file, string name)
    {
        if (!File.Exists(file))
            return null;
        foreach (var line in File.ReadLines(file))
        {
            var fields = line.Split(':');
            if (fields.Length > 2 && fields[0] == name && uint.TryParse(fields[2], out _))
                return fields[2];
        }
        return null;
    }
}

public sealed class WindowsIdentity : IDisposable
{
    private WindowsIdentity(SecurityIdentifier user) => User = user;

    /// <summary>The identity of this process's effective uid, read from /proc/self/status.</summary>
    public static WindowsIdentity GetCurrent()
    {
        foreach (var line in File.ReadLines("/proc/self/status"))
        {
            // "Uid:" real, effective, saved, filesystem.
            if (line.StartsWith("Uid:", StringComparison.Ordinal))
                return new WindowsIdentity(new SecurityIdentifier(
                    "S-1-22-1-" + line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[2]));
        }
        throw new InvalidOperationException("Cannot read the current user id from /proc/self/status.");
    }

    public SecurityIdentifier? User { get; }

    public void Dispose() { }
}

public sealed class IdentityNotMappedException : SystemException
{
    public IdentityNotMappedException() : base("Some or all identity references could not be translated.") { }

    public IdentityNotMappedException(string? message) : base(message) { }

    public IdentityNotMappedException(string? message, Exception? inner) : base(message, inner) { }
}
