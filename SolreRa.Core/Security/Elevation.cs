namespace SolreRa.Core.Security;

public static class Elevation
{
    /// <summary>Vrai sous des droits administrateur (root ailleurs que sous Windows).</summary>
    public static bool IsElevated() => Environment.IsPrivilegedProcess;
}
