/*
 * Carries newline-delimited JSON-RPC 2.0 messages in both directions over one stream. Outgoing
 * requests get an increasing numeric id and a pending completion source, which the read loop
 * completes when the matching reply arrives. Incoming requests go to the optional handler on the
 * thread pool and are answered through the same write path. Writes from any thread are serialized
 * by a semaphore so frames never interleave. When the read loop ends, the shared cancellation
 * source is cancelled, every pending call is cancelled and Closed is raised. Start must be called
 * before any reply can be received.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolreRa.Core.Configuration;

namespace SolreRa.Core.Rpc;

/// <summary>
/// Transport JSON-RPC 2.0 over Named Pipe (framing ligne, client-serveur symétrique) :
/// requêtes, notifications, timeouts et déconnexion.
/// </summary>
public sealed class JsonRpcConnection : IAsyncDisposable
{
    /// <summary>
    /// The limit counts decoded characters, not bytes; a longer line makes ReadLineBoundedAsync
    /// return null, which ends the read loop and closes the connection.
    /// </summary>
    private const int MaxLine = 8 * 1024 * 1024; // frame de 8 Mo max
    private readonly Stream _stream;
    private readonly StreamReader _reader;
    /// <summary>
    /// These buffer fields persist across ReadLineBoundedAsync calls, so characters read past one
    /// newline stay available for the next frame. _skipLf records that the previous line ended in
    /// \r, so a following \n is dropped even when it arrives in the next chunk.
    /// </summary>
    private readonly char[] _lineBuffer = new char[4096];
    private int _lineBufferPos;
    private int _lineBufferLen;
    private bool _skipLf;
    private readonly Func<string, JsonNode?, CancellationToken, Task<JsonNode?>>? _handler;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// InvokeAsync adds an entry per call and removes it in its finally, whatever the outcome.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonNode?>> _pending = new();
    /// <summary>
    /// Cancelled by the end of the read loop or by DisposeAsync; it aborts reads, writes and every
    /// waiting call.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private long _nextId;
    private Task? _loop;

    /// <summary>Contexte libre attaché à la connexion (lu par le handler, ex. rôle du client).</summary>
    public ConcurrentDictionary<string, object> Items { get; } = new();

    public JsonRpcConnection(Stream stream, Func<string, JsonNode?, CancellationToken, Task<JsonNode?>>? handler = null)
    {
        _stream = stream; _handler = handler;
        // Byte order mark detection is off, so input is always decoded as UTF-8. leaveOpen keeps
        // the stream alive after the reader is disposed, because DisposeAsync closes the stream
        // itself.
        _reader = new StreamReader(stream, new UTF8Encoding(false), false, 64 * 1024, leaveOpen: true);
    }

    /// <summary>Notification reçue (méthode, paramètres).</summary>
    public event Action<string, JsonNode?>? Notification;

    /// <summary>La connexion s'est fermée (pipe rompu ou Close).</summary>
    public event Action? Closed;

    /// <summary>Démarre la boucle de lecture.</summary>
    public void Start() => _loop ??= Task.Run(ReadLoopAsync);

    /// <summary>Complétion de la boucle de lecture (se termine quand la connexion se ferme).</summary>
    public Task Completion => _loop ?? Task.CompletedTask;

    /// <summary>Appel RPC ; retourne le résultat brut (null si absent).</summary>
    public async Task<JsonNode?> InvokeAsync(string method, object? parameters = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // The id is registered before sending, so a reply that arrives right after the write still
        // finds its completion source. Asynchronous continuations keep the caller's code off the
        // read loop thread.
        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        try
        {
            var request = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["method"] = method,
                ["params"] = ToNode(parameters),
            };
            await SendAsync(request).ConfigureAwait(false);
            // The caller token, the connection token and the optional timeout all cancel through
            // one linked source. The timeout starts only after the send has completed.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
            if (timeout is not null) linked.CancelAfter(timeout.Value);
            await using var reg = linked.Token.Register(() => tcs.TrySetCanceled());
            return await tcs.Task.ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the caller's own token was not cancelled. Otherwise the original
            // exception propagates unchanged. A cancelled _cts means the connection closed; if it
            // is not cancelled, the timeout fired.
            throw new RpcException(RpcError.ConnectionClosed, _cts.IsCancellationRequested ? "Connexion fermée." : "Pas de réponse à temps.");
        }
        finally
        {
            // Replies that arrive after removal, for example after a timeout, find no entry and
            // are ignored by the read loop.
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>Appel RPC avec désérialisation du résultat.</summary>
    public async Task<T?> InvokeAsync<T>(string method, object? parameters = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var node = await InvokeAsync(method, parameters, timeout, ct).ConfigureAwait(false);
        // A missing or JSON null result yields default(T).
        return node is null ? default : node.Deserialize<T>(Json.Options);
    }

    /// <summary>Envoie une notification (sans réponse attendue).</summary>
    public Task NotifyAsync(string method, object? parameters = null) => SendAsync(new JsonObject
    {
        ["jsonrpc"] = "2.0",
        ["method"] = method,
        ["params"] = ToNode(parameters),
    });

    /// <summary>Sérialise un paramètre en arbre JSON (tolère un JsonNode brut, ex. pass-through d'un args de tool).</summary>
    public static JsonNode? ToNode(object? value) => value switch
    {
        null => null,
        JsonNode node => node.DeepClone(),
        _ => JsonSerializer.SerializeToNode(value, value.GetType(), Json.Options),
    };

    private async Task SendAsync(JsonObject message)
    {
        // Each message becomes exactly one compact line ending in \n, matching the peer's line
        // framing. The bytes are built before taking the lock, so only the write and flush are
        // serialized.
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString(Json.Compact) + "\n");
        await _writeLock.WaitAsync(_cts.Token).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(bytes, _cts.Token).ConfigureAwait(false);
            await _stream.FlushAsync(_cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            throw new RpcException(RpcError.ConnectionClosed, "Connexion fermée.");
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// The loop runs until end of stream, an oversized frame, cancellation or an I/O error. Blank
    /// lines, malformed JSON and non-object values are skipped without closing the connection.
    /// </summary>
    private async Task ReadLoopAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var line = await ReadLineBoundedAsync(_cts.Token).ConfigureAwait(false);
                if (line is null) break; // fin de flux (pipe rompu) ou frame abusive
                if (line.Length == 0) continue;
                JsonObject? msg;
                try { msg = JsonNode.Parse(line) as JsonObject; } catch (JsonException) { continue; }
                if (msg is null) continue;

                // A message with "method" comes from the peer. Without "method", it is a reply
                // only if its id is numeric and matches a pending call; any other message is
                // dropped.
                if (msg.ContainsKey("method"))
                {
                    var method = msg["method"]!.GetValue<string>();
                    var parameters = msg["params"];
                    // Without an id, the message is a notification, raised synchronously on the
                    // read loop. The id is deep-cloned because it will be attached to the reply
                    // object. The request runs on the thread pool, so a slow handler does not
                    // block replies to this side's own calls.
                    var idNode = msg["id"];
                    if (idNode is null)
                        Notification?.Invoke(method, parameters);
                    else
                        _ = Task.Run(() => HandleRequestAsync(idNode.DeepClone(), method, parameters));
                }
                else if (msg["id"] is JsonValue idValue
                         && idValue.TryGetValue<long>(out var replyId)
                         && _pending.TryGetValue(replyId, out var tcs))
                {
                    // An error object fails the call with an RpcException, using RpcError.Internal
                    // when the code is missing.
                    if (msg["error"] is JsonObject error)
                        tcs.TrySetException(new RpcException(error["code"]?.GetValue<int>() ?? RpcError.Internal,
                            error["message"]?.GetValue<string>() ?? "Erreur"));
                    else
                        tcs.TrySetResult(msg["result"]?.DeepClone());
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // fermeture normale
        }
        finally
        {
            // Cancelling first makes InvokeAsync report the cancelled calls as "Connexion fermée."
            // rather than as a timeout.
            _cts.Cancel();
            foreach (var p in _pending.Values) p.TrySetCanceled();
            Closed?.Invoke();
        }
    }

    /// <summary>Lit une ligne (\n, \r ou \r\n) ; null en fin de flux ou si la ligne dépasse MaxLine.</summary>
    private async Task<string?> ReadLineBoundedAsync(CancellationToken ct)
    {
        // Example: the chunk "ab\r" returns "ab" and sets _skipLf. If the next chunk is "\ncd\n",
        // the \n is skipped and "cd" is returned. At end of stream, text without a trailing
        // newline is still returned as a last line.
        var sb = new StringBuilder();
        while (true)
        {
            if (_lineBufferPos == _lineBufferLen)
            {
                _lineBufferPos = 0;
                _lineBufferLen = await _reader.ReadAsync(_lineBuffer.AsMemory(), ct).ConfigureAwait(false);
                if (_lineBufferLen == 0) return sb.Length > 0 ? sb.ToString() : null;
            }
            if (_skipLf)
            {
                _skipLf = false;
                if (_lineBuffer[_lineBufferPos] == '\n') { _lineBufferPos++; continue; }
            }
            var end = _lineBufferPos;
            while (end < _lineBufferLen && _lineBuffer[end] != '\n' && _lineBuffer[end] != '\r') end++;
            var count = end - _lineBufferPos;
            // The size is checked before appending, so a line of exactly MaxLine characters is
            // still accepted.
            if (sb.Length + count > MaxLine) return null;
            sb.Append(_lineBuffer, _lineBufferPos, count);
            if (end < _lineBufferLen)
            {
                _skipLf = _lineBuffer[end] == '\r';
                _lineBufferPos = end + 1;
                return sb.ToString();
            }
            _lineBufferPos = _lineBufferLen;
        }
    }

    private async Task HandleRequestAsync(JsonNode? id, string method, JsonNode? parameters)
    {
        var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id };
        try
        {
            // RpcException keeps its code and message. JSON, format, argument and
            // invalid-operation errors become InvalidParams carrying the exception message. Any
            // other exception becomes Internal with a fixed message.
            if (_handler is null) throw new RpcException(RpcError.MethodNotFound, "Méthode inconnue : " + method);
            reply["result"] = await _handler(method, parameters, _cts.Token).ConfigureAwait(false);
        }
        catch (RpcException rpc)
        {
            reply["error"] = new JsonObject { ["code"] = rpc.Code, ["message"] = rpc.Message };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or ArgumentException)
        {
            // erreurs liées aux données client (paramètres malformés) = InvalidParams
            reply["error"] = new JsonObject { ["code"] = RpcError.InvalidParams, ["message"] = "Paramètres invalides : " + ex.Message };
        }
        catch (Exception)
        {
            reply["error"] = new JsonObject { ["code"] = RpcError.Internal, ["message"] = "Erreur interne." };
        }
        // When the connection closes before the reply is sent, the reply is silently dropped.
        try { await SendAsync(reply).ConfigureAwait(false); }
        catch (RpcException) { /* connexion fermée entre-temps */ }
    }

    /// <summary>Ferme la connexion.</summary>
    public async ValueTask DisposeAsync()
    {
        // The read loop is stopped and awaited before the reader is disposed, so no read is still
        // using the reader or buffer when it is released.
        _cts.Cancel();
        if (_loop is not null)
            await _loop.ConfigureAwait(false);
        _reader.Dispose();
        await _stream.DisposeAsync().ConfigureAwait(false);
        _writeLock.Dispose();
        _cts.Dispose();
    }
}
