// Stand-in for the Windows pipe ACL types (PipeSecurity, PipeAccessRule, NamedPipeServerStreamAcl
// of System.IO.Pipes.AccessControl) on non-Windows builds, where the framework's throw
// PlatformNotSupportedException. Compiled into the Agent on non-Windows builds only; they shadow
// the framework's types (NoWarn CS0436). The ACL is not applied: the pipe is an ordinary pipe of
// the current user (a Unix domain socket). PipeAccessRights is the framework's, which works on
// Linux; AccessControlType is in AccessControl.cs.

using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.IO.Pipes;

public sealed class PipeAccessRule
{
    public PipeAccessRule(IdentityReference identity, PipeAccessRights rights, AccessControlType type)
    {
        IdentityReference = identity ?? throw new ArgumentNullException(nameof(identity));
        PipeAccessRights = rights;
        AccessControlType = type;
    }

    public IdentityReference IdentityReference { get; }
    public PipeAccessRights PipeAccessRights { get; }
    public AccessControlType AccessControlType { get; }
}

public class PipeSecurity
{
    private readonly List<PipeAccessRule> _rules = [];

    public void AddAccessRule(PipeAccessRule rule) => _rules.Add(rule ?? throw new ArgumentNullException(nameof(rule)));
}

public static class NamedPipeServerStreamAcl
{
    /// <summary>
    /// Creates an ordinary <see cref="NamedPipeServerStream"/>; <paramref name="pipeSecurity"/> is
    /// not applied. With <see cref="PipeOptions.FirstPipeInstance"/>, a pipe someone is listening
    /// on raises <see cref="UnauthorizedAccessException"/> as on Windows, while the socket file a
    /// crashed server left behind is removed (the runtime alone would refuse it too).
    /// </summary>
    public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
        PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
        PipeSecurity? pipeSecurity)
    {
        ArgumentException.ThrowIfNullOrEmpty(pipeName);
        if ((options & PipeOptions.FirstPipeInstance) != 0)
        {
            // Where the runtime puts the socket of a named pipe: a rooted name is the path itself.
            string path = Path.IsPathRooted(pipeName) ? pipeName : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
            if (File.Exists(path))
            {
                string denied = $"Access to the path '{path}' is denied.";
                using var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try
                {
                    // Someone listens there (the connection reaches them, and closes at once).
                    probe.Connect(new UnixDomainSocketEndPoint(path));
                    throw new UnauthorizedAccessException(denied);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionRefused)
                {
                    // Nobody listens: the socket file of a server that crashed.
                    File.Delete(path);
                }
                catch (SocketException e)
                {
                    // Another user's socket we may not even probe.
                    throw new UnauthorizedAccessException(denied, e);
                }
            }
        }
        return new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options,
                                         inBufferSize, outBufferSize);
    }
}
