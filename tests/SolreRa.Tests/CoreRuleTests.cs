using System.IO.Pipes;
using System.Text.Json.Nodes;
using SolreRa.Core.Execution;
using SolreRa.Core.Policy;
using SolreRa.Core.Rpc;
using SolreRa.Core.Security;
using Xunit;

namespace SolreRa.Tests;

public sealed class CoreRuleTests
{
    private static readonly ProfilePolicy Enfant = PolicyDocument.CreateDefault().Profiles["enfant"];

    private static PolicyLevel Command(string exe, params string[] args) => PolicyEngine.EvaluateCommand(Enfant, exe, args).Level;

    [Fact]
    public void Command_rules_check_denied_prefixes_exact_arguments_subcommands_and_names()
    {
        Assert.Equal(PolicyLevel.Auto, Command("git", "status"));
        Assert.Equal(PolicyLevel.Interdit, Command("git", "push"));
        Assert.Equal(PolicyLevel.Interdit, Command("git"));
        Assert.Equal(PolicyLevel.Interdit, Command("git", "status", "-ccore.pager=x"));
        Assert.Equal(PolicyLevel.Interdit, Command("git", "log", "--exec-path=/tmp"));
        Assert.Equal(PolicyLevel.Auto, Command("ipconfig", "/ALL"));
        Assert.Equal(PolicyLevel.Interdit, Command("ipconfig", "/release"));
        Assert.Equal(PolicyLevel.Auto, Command("python.exe", "jeu.py"));
        Assert.Equal(PolicyLevel.Interdit, Command("/usr/bin/python", "jeu.py"));
        Assert.Equal(PolicyLevel.Interdit, Command("cmd.exe", "/c", "dir"));
        Assert.Equal(PolicyLevel.Interdit, Command("cargo", "build"));
        // command.run prend le pire de l'outil et du programme.
        var doc = PolicyDocument.CreateDefault();
        doc.Profiles["enfant"].Tools["command.run"] = PolicyLevel.Approbation;
        Assert.Equal(PolicyLevel.Approbation, PolicyEngine.Evaluate(doc, "enfant", "command.run",
            new JsonObject { ["executable"] = "node", ["args"] = new JsonArray("a.js") }).Level);
    }

    [Fact]
    public void Workspace_guard_refuses_paths_that_lead_out()
    {
        var root = Directory.CreateTempSubdirectory("solrera-ws-").FullName;
        var outside = Directory.CreateTempSubdirectory("solrera-out-").FullName;
        try
        {
            var guard = new WorkspaceGuard(root);
            Assert.Equal(root, guard.Resolve(null));
            Assert.Equal(root, guard.Resolve("."));
            Assert.Equal(".", guard.Relative(root));
            Assert.Equal(Path.Combine(root, "a", "b.txt"), guard.Resolve("a/./b.txt"));
            Assert.Throws<UnauthorizedAccessException>(() => guard.Resolve("../x"));
            Assert.Throws<UnauthorizedAccessException>(() => guard.Resolve(Path.Combine(outside, "x")));
            Directory.CreateSymbolicLink(Path.Combine(root, "lien"), outside);
            Assert.Throws<UnauthorizedAccessException>(() => guard.Resolve("lien/secret.txt"));
            Directory.CreateDirectory(Path.Combine(root, "vrai"));
            Directory.CreateSymbolicLink(Path.Combine(root, "dedans"), Path.Combine(root, "vrai"));
            Assert.Equal(Path.Combine(root, "dedans", "x"), guard.Resolve("dedans/x"));
        }
        finally
        {
            Directory.Delete(root, true);
            Directory.Delete(outside, true);
        }
    }

    [Fact]
    public async Task Process_runner_kills_at_the_timeout_and_truncates_long_output()
    {
        var runner = new ProcessRunner();
        var slow = await runner.RunAsync(ExecutableResolver.Resolve("sleep", null)!, ["30"], Path.GetTempPath(),
            TimeSpan.FromMilliseconds(500), 1000, default);
        Assert.True(slow.TimedOut);
        Assert.True(slow.Duration < TimeSpan.FromSeconds(10));

        var loud = await runner.RunAsync(ExecutableResolver.Resolve("seq", null)!, ["100000"], Path.GetTempPath(),
            TimeSpan.FromSeconds(20), 1000, default);
        Assert.Equal((0, false, true, 1000), (loud.ExitCode, loud.TimedOut, loud.Truncated, loud.Stdout.Length));
        Assert.StartsWith("1\n2\n3\n", loud.Stdout);
    }

    [Fact]
    public async Task Json_rpc_carries_requests_notifications_and_errors_both_ways()
    {
        var name = "solrera-rpc-" + Guid.NewGuid().ToString("n")[..8];
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());

        await using var a = new JsonRpcConnection(server, (method, p, ct) => method switch
        {
            "add" => Task.FromResult<JsonNode?>(p!["x"]!.GetValue<int>() + p["y"]!.GetValue<int>()),
            "fail" => throw new RpcException(4001, "non"),
            _ => throw new RpcException(RpcError.MethodNotFound, "inconnue"),
        });
        await using var b = new JsonRpcConnection(client);
        var notified = new TaskCompletionSource<JsonNode?>();
        a.Notification += (m, p) => notified.TrySetResult(p);
        a.Start();
        b.Start();

        Assert.Equal(5, (await b.InvokeAsync("add", new { x = 2, y = 3 }))!.GetValue<int>());
        Assert.Equal(4001, (await Assert.ThrowsAsync<RpcException>(() => b.InvokeAsync("fail"))).Code);
        Assert.Equal(RpcError.MethodNotFound, (await Assert.ThrowsAsync<RpcException>(() => b.InvokeAsync("zut"))).Code);
        // Sans gestionnaire, b répond « méthode inconnue » à son tour.
        Assert.Equal(RpcError.MethodNotFound, (await Assert.ThrowsAsync<RpcException>(() => a.InvokeAsync("add"))).Code);
        await b.NotifyAsync("coucou", new { texte = "é\nà" });
        Assert.Equal("é\nà", (await notified.Task.WaitAsync(TimeSpan.FromSeconds(5)))!["texte"]!.GetValue<string>());
    }
}
