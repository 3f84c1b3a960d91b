using System.Text.Json.Nodes;
using SolreRa.Core.Approvals;
using SolreRa.Core.Audit;
using SolreRa.Core.Policy;
using SolreRa.Core.Tools;
using Xunit;

namespace SolreRa.Tests;

/// <summary>Chaque outil appelé par la passerelle, montée comme l'Agent la monte.</summary>
public sealed class CoreToolTests : IDisposable
{
    private readonly TestHome _home = new();

    private static JsonObject Args(string json) => JsonNode.Parse(json)!.AsObject();

    [Fact]
    public async Task Files_write_list_read_and_a_path_out_of_the_atelier_is_refused()
    {
        var (gw, _, _, _) = _home.Gateway();
        var write = await gw.CallAsync("1", "files.write", Args("""{"path":"jeux/a.txt","content":"salut"}"""), null, "test", default);
        Assert.Equal("ok", write.Status);
        var list = await gw.CallAsync("2", "files.list", Args("""{"recursive":true}"""), null, "test", default);
        Assert.Contains(Path.Combine("jeux", "a.txt"), list.Message);
        var read = await gw.CallAsync("3", "files.read", Args("""{"path":"jeux/a.txt"}"""), null, "test", default);
        Assert.Equal(("ok", "salut"), (read.Status, read.Message));

        var outside = await gw.CallAsync("4", "files.write", Args("""{"path":"../dehors.txt","content":"x"}"""), null, "test", default);
        Assert.Equal("error", outside.Status);
        Assert.False(File.Exists(Path.Combine(_home.Home, "dehors.txt")));
    }

    [Fact]
    public async Task Command_run_runs_an_allowed_program_and_refuses_a_shell()
    {
        var (gw, _, _, audit) = _home.Gateway();
        var r = await gw.CallAsync("1", "command.run", Args("""{"executable":"whoami"}"""), null, "test", default);
        Assert.Equal(("ok", 0), (r.Status, r.ExitCode));
        Assert.Contains(Environment.UserName, r.Message);

        var shell = await gw.CallAsync("2", "command.run", Args("""{"executable":"bash","args":["-c","id"]}"""), null, "test", default);
        Assert.Equal("denied", shell.Status);
        Assert.Equal("refus (règles)", audit.Query(new AuditQuery(Limit: 1))[0].Decision);
    }

    [Fact]
    public async Task Machine_tools_read_the_machine()
    {
        var (gw, _, _, _) = _home.Gateway();
        var info = await gw.CallAsync("1", "system.info", new JsonObject(), null, "test", default);
        Assert.True(info.Data!["memory"]!["totalGb"]!.GetValue<double>() > 0);
        Assert.NotEmpty(info.Data["cpu"]!.AsArray());
        var processes = await gw.CallAsync("2", "process.list", Args("""{"limit":5}"""), null, "test", default);
        Assert.Equal(5, processes.Data!.AsArray().Count);
        var devices = await gw.CallAsync("3", "devices.list", new JsonObject(), null, "test", default);
        Assert.Equal("ok", devices.Status);
        Assert.Contains("appareils", devices.Message);
        var sensors = await gw.CallAsync("4", "hardware.sensors", new JsonObject(), null, "test", default);
        Assert.Contains(sensors.Data!.AsArray(), s => s!["type"]!.GetValue<string>() == "load");
    }

    [Fact]
    public async Task Ide_open_starts_the_editor_found_on_path()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(TestHome.Stubs, "bin") + Path.PathSeparator + path);
        try
        {
            var (gw, _, _, _) = _home.Gateway();
            var r = await gw.CallAsync("1", "ide.open", new JsonObject(), null, "test", default);
            Assert.Equal("ok", r.Status);
            var log = Path.Combine(_home.Home, "code-opened.log");
            await TestHome.Until(() => File.Exists(log));
            Assert.Equal(_home.Workspace, File.ReadAllText(log).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task Sandbox_says_it_is_not_enabled_and_its_config_mounts_the_atelier_read_only()
    {
        var (gw, _, _, _) = _home.Gateway();
        var r = await gw.CallAsync("1", "sandbox.launch", new JsonObject(), "admin", "test", default);
        Assert.Equal("error", r.Status);
        Assert.Contains("n'est pas activé", r.Message);

        var wsb = File.ReadAllText(SandboxLaunchTool.WriteConfig("/tmp/a&b", networking: false, folder: _home.Home));
        Assert.Contains("<HostFolder>/tmp/a&amp;b</HostFolder>", wsb);
        Assert.Contains("<ReadOnly>true</ReadOnly>", wsb);
        Assert.Contains("<Networking>Disable</Networking>", wsb);
    }

    [Fact]
    public async Task Claude_code_without_a_runner_says_it_is_not_available()
    {
        var (gw, _, _, _) = _home.Gateway();
        var r = await gw.CallAsync("1", "claude.code", Args("""{"prompt":"un jeu"}"""), null, "test", default);
        Assert.Equal(("error", "Claude Code n'est pas disponible sur ce PC."), (r.Status, r.Message));
    }

    public void Dispose() => _home.Dispose();
}

/// <summary>Les règles sur lesquelles reposent les appels : interdits, approbations, audit.</summary>
public sealed class GatewayRuleTests : IDisposable
{
    private readonly TestHome _home = new();

    /// <summary>files.write sous approbation pour « enfant », délai minimal.</summary>
    private (SolreRa.Core.Execution.ToolGateway, ApprovalBroker, AuditLog) WithApproval()
    {
        var (gw, policy, broker, audit) = _home.Gateway();
        var doc = policy.Current;
        doc.ApprovalTimeoutSeconds = 5;
        doc.Profiles["enfant"].Tools["files.write"] = PolicyLevel.Approbation;
        doc.Profiles["enfant"].Tools.Remove("process.list");
        policy.Save(doc);
        return (gw, broker, audit);
    }

    private static JsonObject Write(string name) => new() { ["path"] = name, ["content"] = "x" };

    [Fact]
    public async Task A_tool_the_profile_forbids_is_refused_and_hidden_and_an_unknown_tool_is_an_error()
    {
        var (gw, _, audit) = WithApproval();
        var r = await gw.CallAsync("1", "process.list", new JsonObject(), null, "test", default);
        Assert.Equal("denied", r.Status);
        Assert.DoesNotContain(gw.Describe(), d => d.Name == "process.list");
        Assert.Equal(PolicyLevel.Approbation, gw.Describe().Single(d => d.Name == "files.write").Level);
        Assert.Equal("error", (await gw.CallAsync("2", "nope", null, null, "test", default)).Status);
        Assert.Equal(new[] { "erreur", "refus (règles)" }, audit.Query(new AuditQuery()).Select(e => e.Decision));
    }

    [Fact]
    public async Task An_approval_granted_runs_the_tool_refused_or_expired_does_not()
    {
        var (gw, broker, audit) = WithApproval();
        var answers = new Queue<bool>([true, false]);
        broker.Requested += r =>
        {
            Assert.StartsWith("Utiliser « files.write »", r.Summary);
            if (answers.Count > 0) broker.Decide(new ApprovalDecision(r.Id, answers.Dequeue(), "test", "pas maintenant"));
        };

        Assert.Equal("ok", (await gw.CallAsync("1", "files.write", Write("oui.txt"), null, "test", default)).Status);
        var refused = await gw.CallAsync("2", "files.write", Write("non.txt"), null, "test", default);
        Assert.Equal(("denied", "Refusé par le parent : pas maintenant"), (refused.Status, refused.Message));
        var expired = await gw.CallAsync("3", "files.write", Write("tard.txt"), null, "test", default);
        Assert.Equal("denied", expired.Status);

        Assert.True(File.Exists(Path.Combine(_home.Workspace, "oui.txt")));
        Assert.False(File.Exists(Path.Combine(_home.Workspace, "non.txt")) || File.Exists(Path.Combine(_home.Workspace, "tard.txt")));
        Assert.Equal(new[] { "refus (délai)", "refus (parent)", "approuvé" }, audit.Query(new AuditQuery()).Select(e => e.Decision));
        Assert.Empty(broker.PendingRequests);
    }

    [Fact]
    public async Task Audit_query_filters_by_tool_decision_origin_time_and_limit()
    {
        var (gw, _, audit) = WithApproval();
        await gw.CallAsync("1", "files.list", new JsonObject(), null, "app", default);
        var since = DateTimeOffset.UtcNow;
        await gw.CallAsync("2", "process.list", new JsonObject(), null, "mcp", default);
        await gw.CallAsync("3", "files.read", new JsonObject { ["path"] = "absent.txt" }, null, "mcp", default);

        Assert.Equal("files.list", audit.Query(new AuditQuery(Origin: "APP")).Single().Tool);
        Assert.Equal("process.list", audit.Query(new AuditQuery(Decision: "refus (règles)")).Single().Tool);
        Assert.Single(audit.Query(new AuditQuery(Tool: "files.read")));
        Assert.Equal(2, audit.Query(new AuditQuery(Since: since)).Count);
        Assert.Equal("files.read", audit.Query(new AuditQuery(Limit: 1)).Single().Tool);
    }

    public void Dispose() => _home.Dispose();
}
