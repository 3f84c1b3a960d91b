using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using SolreRa.Core.Rpc;

namespace SolreRa.App.Services;

/// <summary>
/// Le pont entre l'interface web et l'Agent. La page reçoit <c>window.torlafen</c> : <c>status()</c>,
/// <c>tools()</c>, <c>call(tool, arguments)</c> et <c>approvals()</c>, des promesses (rejetées avec le
/// message et le code de l'Agent), et <c>on(name, handler)</c> pour les évènements de <see cref="Emit"/>
/// (« approval », « ptt »). Ces quatre appels seulement, et seulement depuis l'origine de l'interface ;
/// les outils partent avec l'origine « web » (journal : « app:web »), sans autre paramètre que l'outil et
/// ses arguments.
/// </summary>
public sealed class WebBridge
{
    private static readonly HashSet<string> Allowed =
        [AgentMethods.Status, AgentMethods.ToolsList, AgentMethods.ToolsCall, AgentMethods.ApprovalsList];

    // Messages : page → hôte { id, method, params } ; hôte → page { id, result } ou { id, error: { code, message } },
    // et { event, payload } pour les évènements.
    private const string Script = """
        (() => {
          if (window !== window.top || !window.chrome || !window.chrome.webview || window.torlafen) return;
          const webview = window.chrome.webview;
          const waiting = new Map();
          const listeners = new EventTarget();
          let next = 0;
          const call = (method, params) => new Promise((resolve, reject) => {
            const id = ++next;
            waiting.set(id, { resolve, reject });
            webview.postMessage({ id, method, params });
          });
          webview.addEventListener('message', e => {
            const m = e.data;
            if (!m || typeof m !== 'object') return;
            if (typeof m.event === 'string') {
              listeners.dispatchEvent(new CustomEvent(m.event, { detail: m.payload }));
              return;
            }
            const w = waiting.get(m.id);
            if (!w) return;
            waiting.delete(m.id);
            if (m.error) w.reject(Object.assign(new Error(m.error.message), { code: m.error.code }));
            else w.resolve(m.result);
          });
          Object.defineProperty(window, 'torlafen', {
            value: Object.freeze({
              status: () => call('status'),
              tools: () => call('tools.list'),
              call: (tool, args) => call('tools.call', { tool, arguments: args || {} }),
              approvals: () => call('approvals.list'),
              on: (name, handler) => listeners.addEventListener(name, e => handler(e.detail)),
            }),
          });
        })();
        """;

    private readonly CoreWebView2 _core;
    private readonly AgentLink _agent;

    public WebBridge(CoreWebView2 core, AgentLink agent, string url)
    {
        _core = core;
        _agent = agent;
        Origin = OriginOf(url);
    }

    /// <summary>L'origine de l'interface (HostSettings.ActiveUrl), ex. « https://server.example ».</summary>
    public string Origin { get; }

    /// <summary>« schéma://hôte[:port] » d'une adresse http(s) ; « null », l'origine opaque, pour toute autre.</summary>
    public static string OriginOf(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
            ? u.GetLeftPart(UriPartial.Authority)
            : "null";

    /// <summary>Installe le script dans chaque page chargée ensuite, et écoute ses messages.</summary>
    public async Task InstallAsync()
    {
        await _core.AddScriptToExecuteOnDocumentCreatedAsync(Script);
        _core.WebMessageReceived += OnMessage;
    }

    /// <summary>Pousse un évènement à la page, si c'est bien l'interface qui est affichée.</summary>
    public void Emit(string name, object payload)
    {
        if (!IsInterface(_core.Source)) return;
        _core.PostWebMessageAsJson(new JsonObject
        {
            ["event"] = name,
            ["payload"] = JsonRpcConnection.ToNode(payload),
        }.ToJsonString());
    }

    private bool IsInterface(string uri) => Origin != "null" && OriginOf(uri) == Origin;

    private async void OnMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Un message d'une autre origine n'obtient aucune réponse.
        if (!IsInterface(e.Source)) return;
        JsonObject? message;
        try { message = JsonNode.Parse(e.WebMessageAsJson) as JsonObject; }
        catch (JsonException) { return; }
        if (message?["id"] is not JsonValue id
            || message["method"] is not JsonValue m || !m.TryGetValue<string>(out var method)) return;

        var reply = new JsonObject { ["id"] = id.DeepClone() };
        try
        {
            if (!Allowed.Contains(method))
                throw new RpcException(RpcError.MethodNotFound, $"« {method} » n'est pas permis à l'interface.");
            reply["result"] = await _agent.InvokeAsync(method, Parameters(method, message["params"] as JsonObject));
        }
        catch (RpcException ex)
        {
            reply["error"] = new JsonObject { ["code"] = ex.Code, ["message"] = ex.Message };
        }
        // La page a pu changer pendant l'appel (un outil peut attendre l'accord d'un parent) : la réponse ne
        // part que vers l'interface.
        if (IsInterface(_core.Source)) _core.PostWebMessageAsJson(reply.ToJsonString());
    }

    /// <summary>tools.call : l'outil et ses arguments, avec l'origine « web » ; les trois autres appels sont sans paramètre.</summary>
    private static JsonObject? Parameters(string method, JsonObject? p) => method == AgentMethods.ToolsCall
        ? new JsonObject
        {
            ["tool"] = p?["tool"]?.DeepClone(),
            ["arguments"] = p?["arguments"]?.DeepClone(),
            ["origin"] = "web",
        }
        : null;
}
