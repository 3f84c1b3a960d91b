/*
 * Holds the string method names of the local interface API. They are grouped by dotted prefix:
 * tools, approvals, policy, audit, admin, relay, settings, claude and host, plus the bare status
 * and client.hello names.
 */
namespace SolreRa.Core.Rpc;

// Méthodes exposées par l'API locale d'interface (client d'interface -> SolreRa).
public static class AgentMethods
{
    /// <summary>
    /// These strings are what goes over the wire, so renaming a value breaks clients that still
    /// send the old string.
    /// </summary>
    public const string Hello = "client.hello";
    public const string Status = "status";
    public const string ToolsList = "tools.list";
    public const string ToolsCall = "tools.call";
    public const string ApprovalsList = "approvals.list";
    public const string ApprovalsDecide = "approvals.decide";
    public const string PolicyGet = "policy.get";
    public const string PolicySet = "policy.set";
    public const string AuditQuery = "audit.query";
    /// <summary>
    /// The constant names differ from their strings (PinVerify is admin.verifyPin, PinSet is
    /// admin.setPin), so callers should reference the constants and not rebuild the strings.
    /// </summary>
    public const string PinStatus = "admin.pinStatus";
    public const string PinVerify = "admin.verifyPin";
    public const string PinSet = "admin.setPin";
    public const string RelayConfigure = "relay.configure";
    public const string SettingsGet = "settings.get";
    public const string SettingsSet = "settings.set";
    public const string ClaudeStatus = "claude.status";
    public const string ClaudeConfigure = "claude.configure";
    public const string ClaudeInstall = "claude.install";
    public const string ClaudeStart = "claude.start";
    public const string ClaudeSend = "claude.send";
    public const string ClaudeStop = "claude.stop";
    public const string ClaudeGuard = "claude.guard";
    /// <summary>
    /// ClaudeEvent and ApprovalsChanged are pushed by SolreRa rather than called by the client.
    /// </summary>
    public const string ClaudeEvent = "claude.event";
    /// <summary>
    /// The summary above names only ClaudeEvent and ApprovalsChanged as pushed, so it says nothing
    /// about this entry or Launch.
    /// </summary>
    public const string ClaudeConfirm = "claude.confirm";
    public const string ApprovalsChanged = "approvals.changed";
    /// <summary>
    /// This is the only method under the host prefix.
    /// </summary>
    public const string Launch = "host.launch";
}
