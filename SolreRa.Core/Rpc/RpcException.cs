namespace SolreRa.Core.Rpc;

/// <summary>Codes d'erreur JSON-RPC utilisés entre l'Agent et ses clients.</summary>
public static class RpcError
{
    /// <summary>Pipe rompu, Agent absent ou pas de réponse à temps.</summary>
    public const int ConnectionClosed = -32000;
    public const int InvalidParams = -32602;
    public const int MethodNotFound = -32601;
    public const int Internal = -32603;
}

/// <summary>Erreur JSON-RPC : reçue d'un pair, ou à lui renvoyer avec son code.</summary>
public sealed class RpcException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
