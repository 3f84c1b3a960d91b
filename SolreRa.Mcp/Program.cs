/*
 * Runs the MCP server process. Main takes the mode from the first argument that does not start
 * with "--", refuses to run elevated, and then does one of four things: prints the stored token,
 * answers one PreToolUse hook request, or hosts the MCP server over stdio or loopback HTTP. Both
 * server transports go through Wire, which turns the chosen IToolBackend's tool list and call
 * results into MCP responses. HTTP requests must pass an Origin filter and a Bearer comparison
 * before reaching /mcp, using the token that McpToken creates once and then reuses. The hook path
 * asks the Agent's claude.guard method and writes a deny verdict whenever that fails.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SolreRa.Core.Configuration;
using SolreRa.Core.Execution;
using SolreRa.Core.Security;
using SolreRa.Mcp;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

/// <summary>
/// Serveur MCP SolreRa : expose les outils sanctionnés à Claude Code.
///
/// Deux transports :
///   - stdio  : point d'entrée conforme MCP, utilisé par `claude mcp add` ;
///   - http   : sur 127.0.0.1:port, avec Bearer vérifié ET filtrage de Origin
///              (défense contre DNS rebinding).
///
/// Par défaut le serveur relaie au service Agent (souverain : état partagé,
/// garde centralisée, audit unique). `--local` exécute en processus avec un
/// catalogue local — utile quand l'Agent est arrêté (diagnostic).
/// </summary>
public class Program
{
    static async Task<int> Main(string[] args)
    {
        // Flags may come before the mode, so "--local HTTP" gives mode "http" with local true;
        // with no plain argument the mode is "stdio".
        var mode = args.FirstOrDefault(a => !a.StartsWith("--"))?.ToLowerInvariant() ?? "stdio";
        var local = args.Contains("--local");
        var options = HostSettings.Load();
        // This check runs before any mode is handled, so even the token command exits with code 3
        // when elevated.
        if (Elevation.IsElevated())
        {
            Console.Error.WriteLine("SolreRa.Mcp refuse de tourner avec des droits administrateur.");
            return 3;
        }

        switch (mode)
        {
            case "token":
                // The token goes to stdout alone, so a script can capture it; it is the same value
                // the http mode checks.
                Console.WriteLine(McpToken.GetOrCreate());
                return 0;
            case "http":
                await RunHttpAsync(options, local);
                return 0;
            case "hook":
                // The exit code is always 0 here; the allow or deny verdict travels in the JSON
                // written to stdout.
                return await GuardHookAsync(options);
            case "stdio":
                await RunStdioAsync(options, local);
                return 0;
            default:
                Console.Error.WriteLine("Usage : SolreRa.Mcp [stdio|http|token|hook] [--local]");
                return 2;
        }
    }

    /// <summary>
    /// Hook PreToolUse de Claude Code. Claude envoie sur stdin
    /// { tool_name, tool_input, ... } ; on interroge la garde de l'Agent
    /// (claude.guard) et on rend un verdict JSON. Fail-closed : si l'Agent est
    /// injoignable ou ne répond pas, la commande est refusée.
    /// </summary>
    static async Task<int> GuardHookAsync(HostSettings options)
    {
        string reason;
        // Starting at false means every exception path below ends in a deny.
        bool allow = false;
        try
        {
            var stdin = await Console.In.ReadToEndAsync();
            var hook = JsonNode.Parse(stdin);
            // SOLRERA_PIPE overrides the configured pipe name when set and non-empty.
            var pipe = Environment.GetEnvironmentVariable("SOLRERA_PIPE");
            await using var conn = await SolreRa.Core.Rpc.AgentPipeClient.ConnectAsync(
                string.IsNullOrEmpty(pipe) ? options.PipeName : pipe, "hook");
            // Any exception from connecting or invoking falls into the catch, which denies the
            // command.
            var verdict = await conn.InvokeAsync("claude.guard", hook,
                TimeSpan.FromMinutes(19));
            // Only an exact "allow" string permits the call; a null verdict, a missing field or
            // any other value denies it.
            allow = verdict?["decision"]?.GetValue<string>() == "allow";
            reason = verdict?["reason"]?.GetValue<string>() ?? "Décision inconnue.";
        }
        catch (Exception ex)
        {
            reason = "La garde de SolreRa est injoignable : commande refusée par sécurité (" + ex.Message + ").";
        }

        var output = new JsonObject
        {
            ["hookSpecificOutput"] = new JsonObject
            {
                ["hookEventName"] = "PreToolUse",
                ["permissionDecision"] = allow ? "allow" : "deny",
                ["permissionDecisionReason"] = reason,
            },
        };
        // UTF8Encoding(false) writes no byte-order mark, so stdout starts directly with the JSON
        // object.
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        Console.Out.Write(output.ToJsonString());
        return 0;
    }

    const string Instructions =
        "Outils de l'ordinateur de Sacha (9 ans), via SolreRa. Les fichiers et " +
        "commandes sont confinés à son dossier atelier. Certaines actions demandent " +
        "l'accord du parent ; un refus est normal : explique-le simplement, sans " +
        "chercher à le contourner.";

    /// <summary>
    /// The default path relays to the Agent over its named pipe; --local builds a whole ToolGateway
    /// in this process.
    /// </summary>
    static IToolBackend MakeBackend(HostSettings options, bool local)
        => local ? new LocalBackend() : new AgentBackend(options.PipeName);

    static async Task RunStdioAsync(HostSettings options, bool local)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        // A Trace threshold sends every console log line to stderr, which keeps stdout free for
        // the stdio MCP protocol stream.
        builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var backend = MakeBackend(options, local);

        Wire(builder.Services
            .AddMcpServer(o =>
            {
                o.ServerInfo = new Implementation { Name = "solrera", Version = "0.1.0" };
                o.ServerInstructions = Instructions;
            })
            .WithStdioServerTransport(), backend);

        await builder.Build().RunAsync();
    }

    static async Task RunHttpAsync(HostSettings options, bool local)
    {
        var token = McpToken.GetOrCreate();
        // The token is read or created before the server starts, so each request is compared
        // against one fixed value.
        var builder = WebApplication.CreateBuilder();
        // Loopback uniquement (127.0.0.1) : aucun accès depuis le LAN.
        builder.WebHost.ConfigureKestrel(k => k.Listen(
            System.Net.IPAddress.Loopback, options.McpHttpPort));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var backend = MakeBackend(options, local);

        Wire(builder.Services
            .AddMcpServer(o =>
            {
                o.ServerInfo = new Implementation { Name = "solrera", Version = "0.1.0" };
                o.ServerInstructions = Instructions;
            })
            .WithHttpTransport(o => o.Stateless = true), backend);

        var app = builder.Build();
        // Garde-plateforme : Bearer obligatoire + Origin vérifié (anti DNS
        // rebinding).
        var expected = System.Text.Encoding.UTF8.GetBytes("Bearer " + token);
        // The Origin check runs before the Authorization check, and both run before MapMcp, so a
        // rejected request never reaches the MCP handlers.
        app.Use(async (HttpContext ctx, Func<Task> next) =>
        {
            var origin = ctx.Request.Headers.Origin.ToString();
            if (origin.Length > 0 &&
                (!Uri.TryCreate(origin, UriKind.Absolute, out var u) ||
                 (!u.IsLoopback && u.Host != "localhost")))
            {
                ctx.Response.StatusCode = 403;
                return;
            }
            // The whole header must equal "Bearer " plus the token. A missing header gives zero
            // bytes, and FixedTimeEquals returns false when the lengths differ, which yields 401.
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(ctx.Request.Headers.Authorization.ToString()), expected))
            {
                ctx.Response.StatusCode = 401;
                return;
            }
            await next();
        });
        app.MapMcp("/mcp");
        // The banner goes to stderr and gives only where the token comes from, never the token
        // itself.
        Console.Error.WriteLine($"MCP SolreRa sur http://127.0.0.1:{options.McpHttpPort}/mcp (jeton : SolreRa.Mcp token)");
        await app.RunAsync();
    }

    /// <summary>Branche les handlers liste/appel.</summary>
    internal static void Wire(IMcpServerBuilder mcp, IToolBackend backend)
    {
        mcp.WithListToolsHandler(async (RequestContext<ListToolsRequestParams> ctx, CancellationToken ct) =>
        {
            var tools = await backend.ListAsync(ct);
            // Tools at the Approbation level get a suffix on their description, warning that the
            // reply can be slow while the parent decides.
            return new ListToolsResult
            {
                Tools = tools.Select(d => new ModelContextProtocol.Protocol.Tool
                {
                    Name = d.Name,
                    Description = d.Description +
                        (d.Level == SolreRa.Core.Policy.PolicyLevel.Approbation
                            ? " (Demande l'accord du parent : la réponse peut prendre du temps.)"
                            : ""),
                    InputSchema = d.InputSchema,
                }).ToList(),
            };
        });
        mcp.WithCallToolHandler(async (RequestContext<CallToolRequestParams> ctx, CancellationToken ct) =>
        {
            // A call without parameters throws instead of reaching the backend.
            var p = ctx.Params ?? throw new ArgumentException("Paramètres manquants.");
            var result = await backend.CallAsync(p.Name, McpArguments.ToObject(p.Arguments), ct);
            // The backend's message is always the first content block, including for errors such
            // as the "unavailable" result AgentBackend builds from an RpcException.
            var content = new List<ContentBlock> { new TextContentBlock { Text = result.Message } };
            if (result.Data is not null)
            {
                var json = result.Data.ToJsonString(Json.Compact);
                // Compact JSON up to 16,000 characters is added as a second block; longer data is
                // dropped and only the message remains.
                if (json.Length <= 16_000) content.Add(new TextContentBlock { Text = json });
            }
            // Any status other than "ok", for example "error" or "unavailable", sets IsError.
            return new CallToolResult
            {
                Content = content,
                IsError = result.Status != "ok",
            };
        });
    }
}

/// <summary>Jeton du serveur MCP (DPAPI utilisateur).</summary>
public static class McpToken
{
    static string PathFile => Path.Combine(HostPaths.UserData, "mcp-token.bin");

    public static string GetOrCreate()
    {
        // When Load yields null, a new token is generated and saved under the current user's DPAPI
        // scope. Later runs load that file, so the token command and http mode agree.
        var token = Dpapi.Load(PathFile, DataProtectionScope.CurrentUser);
        if (token is not null) return token;
        token = Dpapi.NewToken();
        Dpapi.Save(PathFile, token, DataProtectionScope.CurrentUser);
        return token;
    }
}
