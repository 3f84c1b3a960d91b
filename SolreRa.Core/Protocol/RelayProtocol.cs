namespace SolreRa.Core.Protocol;

public static class RelayMethods
{
    // Chemin du hub côté relais.
    public const string HubPath = "/hubs/device";
    // En-têtes utilisés par l'appareil pour s'authentifier auprès du relais.
    public const string DeviceIdHeader = "X-Device-Id";
    /// <summary>
    /// Sent with DeviceIdHeader; both are needed to authenticate against HubPath.
    /// </summary>
    public const string DeviceKeyHeader = "X-Device-Key";

    // relais -> appareil
    public const string ToolCallRequest = "ToolCallRequest";
    /// <summary>
    /// Carries the Id of a request announced earlier through ApprovalRequest.
    /// </summary>
    public const string ApprovalDecision = "ApprovalDecision";

    // appareil -> relais
    public const string ToolCallResult = "ToolCallResult";
    public const string ApprovalRequest = "ApprovalRequest";
    public const string ApprovalClosed = "ApprovalClosed";
    public const string Heartbeat = "Heartbeat";
}

/// <summary>
/// Lower-case status strings sent in ToolCallResult; the relay reads them as they are written.
/// </summary>
public static class ToolStatus
{
    public const string Ok = "ok";
    public const string Denied = "denied";
    public const string Error = "error";
    public const string Unavailable = "unavailable";
}
