using System.Text.Json.Nodes;
using SolreRa.Core.Claude;
using SolreRa.Core.Configuration;
using SolreRa.Core.Rpc;
using Xunit;

namespace SolreRa.Tests;

/// <summary>L'assistant intégré par le pipe de l'Agent, ClaudePath sur le remplaçant stubs/claude.</summary>
public sealed class ClaudeTests
{
    private const string Pin = AgentRun.Pin;
    private static readonly string Cli = Path.Combine(TestHome.Stubs, "claude", "claude");

    /// <summary>Un client « app » qui note les claude.event et répond aux claude.confirm dans l'ordre donné.</summary>
    private sealed class Terminal
    {
        public readonly List<JsonNode> Events = [];
        public readonly List<JsonNode?> Confirms = [];
        public readonly Queue<JsonObject> Answers = new();
        public JsonRpcConnection Conn = null!;

        public static async Task<Terminal> OpenAsync(AgentRun agent)
        {
            var t = new Terminal();
            t.Conn = await agent.ConnectAsync("app", (method, p, ct) =>
            {
                lock (t) t.Confirms.Add(p);
                // Answers are used in order; once the queue is empty, every confirmation is
                // cancelled.
                lock (t) return Task.FromResult<JsonNode?>(t.Answers.Count > 0 ? t.Answers.Dequeue() : new JsonObject { ["action"] = "cancel" });
            });
            t.Conn.Notification += (m, p) => { if (m == AgentMethods.ClaudeEvent) lock (t) t.Events.Add(p!); };
            return t;
        }

        public JsonNode[] Of(string kind) { lock (this) return Events.Where(e => e["kind"]!.GetValue<string>() == kind).ToArray(); }

        public async Task<string> SayAsync(string session, string text)
        {
            // Counts the results before sending, so the wait is for a new one, for up to 60 s.
            var results = Of("result").Length;
            await Conn.InvokeAsync("claude.send", new { session, text });
            await TestHome.Until(() => Of("result").Length > results, 60);
            return session;
        }
    }

    private static async Task<AgentRun> WithClaude(string? cli = null, bool key = true)
    {
        var agent = await AgentRun.StartAsync(h => h["claudePath"] = cli ?? Cli);
        // The test API key needs the PIN, as any claude.configure does.
        if (key) await (await agent.ConnectAsync("app")).InvokeAsync("claude.configure", new { apiKey = "sk-test", pin = Pin });
        return agent;
    }

    private static async Task<int> Code(Func<Task> call) => (await Assert.ThrowsAsync<RpcException>(call)).Code;

    [Fact]
    public async Task Status_tells_install_and_key_and_configure_keeps_each_value()
    {
        // A path with no executable gives installed false, and a start fails with "pas installé".
        await using (var missing = await WithClaude("/nulle/part/claude", key: false))
        {
            var app = await missing.ConnectAsync("app");
            Assert.False((await app.InvokeAsync("claude.status"))!["installed"]!.GetValue<bool>());
            Assert.Contains("pas installé", (await Assert.ThrowsAsync<RpcException>(() => app.InvokeAsync("claude.start", new { project = "p" }))).Message);
        }
        await using var agent = await WithClaude(key: false);
        var c = await agent.ConnectAsync("app");
        var status = (await c.InvokeAsync("claude.status"))!;
        Assert.Equal((true, "1.0.0 (Claude Code)", false), (status["installed"]!.GetValue<bool>(), status["version"]!.GetValue<string>(), status["keyConfigured"]!.GetValue<bool>()));
        // With no API key configured, start fails with 4003.
        Assert.Equal(4003, await Code(() => c.InvokeAsync("claude.start", new { project = "p" })));

        Assert.Equal(4001, await Code(() => c.InvokeAsync("claude.configure", new { apiKey = "sk" })));
        await c.InvokeAsync("claude.configure", new { apiKey = "sk-x", limitEur = 5, model = "opus", pin = Pin });
        // Configuring only the model keeps the key and the limit set just before.
        await c.InvokeAsync("claude.configure", new { model = "sonnet", pin = Pin });
        status = (await c.InvokeAsync("claude.status"))!;
        Assert.Equal((true, "sonnet", 5m), (status["keyConfigured"]!.GetValue<bool>(), status["model"]!.GetValue<string>(), status["budget"]!["limitEur"]!.GetValue<decimal>()));
        Assert.Equal(5m, JsonNode.Parse(File.ReadAllText(HostPaths.HostConfig))!["claudeMonthlyLimitEur"]!.GetValue<decimal>());

        // With a monthly limit of 0, a start is refused with a message about the budget.
        await c.InvokeAsync("claude.configure", new { limitEur = 0, pin = Pin });
        Assert.Contains("budget", (await Assert.ThrowsAsync<RpcException>(() => c.InvokeAsync("claude.start", new { project = "p" }))).Message);
    }

    [Fact]
    public async Task A_session_writes_a_file_runs_a_confirmed_command_and_ends_when_stopped()
    {
        await using var agent = await WithClaude();
        var t = await Terminal.OpenAsync(agent);
        t.Answers.Enqueue(new JsonObject { ["action"] = "explain", ["text"] = "ça écrit bonjour" });
        var start = (await t.Conn.InvokeAsync("claude.start", new { project = "jeu" }))!;
        var session = start["session"]!.GetValue<string>();
        Assert.Equal("jeu", start["project"]!.GetValue<string>());

        // One message yields a text event, a Write tool for main.py and a Bash tool for the echo,
        // which is confirmed by the queued explanation.
        await t.SayAsync(session, "Salut !\nwrite main.py: print('hi')\n$ echo bonjour");
        Assert.Equal("Salut !", t.Of("text")[0]["text"]!.GetValue<string>());
        Assert.Equal(new[] { "Write", "Bash" }, t.Of("tool").Select(e => e["name"]!.GetValue<string>()));
        Assert.Contains(t.Of("tool_result"), e => e["text"]!.GetValue<string>().Contains("bonjour") && !e["isError"]!.GetValue<bool>());
        Assert.True(t.Of("result")[0]["budget"]!["spentEur"] is not null);
        Assert.True(File.Exists(Path.Combine(agent.Home.Workspace, "jeu", "main.py")));
        Assert.False(t.Confirms[0]!["needsParent"]!.GetValue<bool>());

        await t.Conn.InvokeAsync("claude.stop", new { session });
        await TestHome.Until(() => t.Of("ended").Length == 1);
        // Once stopped, the session id is unknown and a send fails with InvalidParams.
        Assert.Equal(RpcError.InvalidParams, await Code(() => t.Conn.InvokeAsync("claude.send", new { session, text = "encore" })));
    }

    [Fact]
    public async Task A_closed_connection_ends_its_session_and_the_next_one_gets_the_confirmations()
    {
        await using var agent = await WithClaude();
        var ended = new List<string>();
        // Sessions whose connection closed are ended, and only the terminal opened afterwards is
        // asked to confirm.
        for (var i = 0; i < 3; i++)
        {
            var gone = await AgentPipeClient.ConnectAsync(agent.Home.Pipe, "app");
            ended.Add((await gone.InvokeAsync("claude.start", new { project = "p" }))!["session"]!.GetValue<string>());
            await gone.DisposeAsync();
        }
        var t = await Terminal.OpenAsync(agent);
        t.Answers.Enqueue(new JsonObject { ["action"] = "explain", ["text"] = "ça liste les fichiers" });
        var session = (await t.Conn.InvokeAsync("claude.start", new { project = "p" }))!["session"]!.GetValue<string>();
        await t.SayAsync(session, "$ ls");
        Assert.Single(t.Confirms);
        foreach (var id in ended)
            Assert.Equal(RpcError.InvalidParams, await Code(() => t.Conn.InvokeAsync("claude.send", new { session = id, text = "encore" })));
    }

    [Fact]
    public async Task The_guard_denies_forbidden_commands_asks_the_child_and_the_parent()
    {
        await using var agent = await WithClaude();
        var t = await Terminal.OpenAsync(agent);
        var session = (await t.Conn.InvokeAsync("claude.start", new { project = "g" }))!["session"]!.GetValue<string>();

        // A forbidden command is refused by the rules without asking anyone.
        await t.SayAsync(session, "$ shutdown now");
        Assert.Contains("interdite", t.Of("tool_result").Last()["text"]!.GetValue<string>());
        Assert.Empty(t.Confirms);

        // "ask" brings a second confirmation with feedback. The explanation "affiche" is judged
        // too short, which brings a third, and the empty queue then cancels it.
        t.Answers.Enqueue(new JsonObject { ["action"] = "ask" });
        t.Answers.Enqueue(new JsonObject { ["action"] = "explain", ["text"] = "affiche" });
        await t.SayAsync(session, "$ echo un");
        Assert.True(t.Of("tool_result").Last()["isError"]!.GetValue<bool>());
        Assert.Equal(3, t.Confirms.Count);
        Assert.Null(t.Confirms[0]!["feedback"]);
        Assert.Contains("commande ordinaire", t.Confirms[1]!["feedback"]!.GetValue<string>());
        Assert.Contains("trois mots", t.Confirms[2]!["feedback"]!.GetValue<string>());

        var parent = await agent.ConnectAsync("app");
        // Stands in for the parent by approving every approval as soon as it is added.
        parent.Notification += (m, p) =>
        {
            if (m == AgentMethods.ApprovalsChanged && p?["added"]?["id"]?.GetValue<string>() is { } id)
                _ = parent.InvokeAsync("approvals.decide", new { id, approved = true, pin = Pin });
        };
        t.Answers.Enqueue(new JsonObject { ["action"] = "explain", ["text"] = "ça renomme le fichier" });
        await t.SayAsync(session, "write a.txt: x\n$ mv a.txt b.txt");
        // mv needs the parent's approval on top of the child's explanation.
        Assert.True(t.Confirms[3]!["needsParent"]!.GetValue<bool>());
        Assert.True(File.Exists(Path.Combine(agent.Home.Workspace, "g", "b.txt")));

        var audit = (await parent.InvokeAsync("audit.query", new { pin = Pin, tool = "claude.guard" }))!.AsArray();
        // Newest entry first: the approved mv, the cancelled echo, the refused shutdown.
        Assert.Equal(new[] { "approuvé", "annulé", "refus (règles)" }, audit.Select(e => e!["decision"]!.GetValue<string>()));
        Assert.Equal("mv a.txt b.txt", audit[0]!["arguments"]!["command"]!.GetValue<string>());
    }

    [Fact]
    public async Task Claude_code_tool_reports_the_changed_files_and_records_the_cost()
    {
        await using var agent = await WithClaude();
        var mcp = await agent.ConnectAsync("mcp");
        var r = (await mcp.InvokeAsync("tools.call", new
        {
            tool = "claude.code",
            arguments = new { prompt = "write serpent/jeu.py: print(1)\nC'est prêt.", project = "jeux" },
        }, TimeSpan.FromSeconds(60)))!;
        Assert.Equal("ok", r["status"]!.GetValue<string>());
        Assert.Equal(Path.Combine("serpent", "jeu.py"), r["data"]!["changedFiles"]!.AsArray().Single()!.GetValue<string>());
        Assert.StartsWith("C'est prêt.", r["message"]!.GetValue<string>());
        var budget = new ClaudeBudget(() => HostSettings.Load());
        // The only spending in this home is this call, so the remainder is the limit minus its
        // cost.
        Assert.Equal(budget.LimitUsd - r["data"]!["costUsd"]!.GetValue<decimal>(), budget.RemainingUsd());
    }
}
