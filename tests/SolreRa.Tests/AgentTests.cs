/*
 * Drives the Agent over its real pipe, as its clients do, through the JSON-RPC methods: status and
 * tools, tool calls and the audit, approvals, policy, the parent PIN, settings and relay, a second
 * agent, IDE delegation and the MCP stdio path. Each test starts its own AgentRun and disposes it
 * with await using. Errors arrive as RpcException, and code 4001 marks a missing or wrong PIN.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using ModelContextProtocol.Client;
using SolreRa.Core.Configuration;
using SolreRa.Core.Rpc;
using Xunit;

namespace SolreRa.Tests;

/// <summary>L'Agent par son vrai pipe, comme ses clients lui parlent (AgentPipeClient).</summary>
public sealed class AgentTests
{
    private const string Pin = AgentRun.Pin;

    /// <summary>
    /// Asserts that the call fails with an RpcException and returns its code, for comparison with
    /// 4001 or an RpcError constant.
    /// </summary>
    private static async Task<int> Code(Func<Task> call) => (await Assert.ThrowsAsync<RpcException>(call)).Code;

    [Fact]
    public async Task Hello_status_and_tools_list()
    {
        await using var agent = await AgentRun.StartAsync();
        // An unknown client kind is still accepted and is counted under "inconnu" in status.
        var odd = await agent.ConnectAsync("bizarre");
        var status = await odd.InvokeAsync("status");
        Assert.Equal("enfant", status!["profile"]!.GetValue<string>());
        Assert.Equal(1, status["clients"]!["inconnu"]!.GetValue<int>());
        Assert.True(status["pinConfigured"]!.GetValue<bool>());
        var tools = (await odd.InvokeAsync("tools.list"))!.AsArray();
        Assert.Equal("approbation", tools.Single(t => t!["name"]!.GetValue<string>() == "sandbox.launch")!["level"]!.GetValue<string>());
        // An unknown method name fails with MethodNotFound instead of returning null.
        Assert.Equal(RpcError.MethodNotFound, await Code(() => odd.InvokeAsync("zut")));
    }

    [Fact]
    public async Task Tools_call_records_the_origin_and_another_profile_needs_the_pin()
    {
        await using var agent = await AgentRun.StartAsync();
        var mcp = await agent.ConnectAsync("mcp");
        // The origin "atelier" sent by an "mcp" client is recorded as "mcp:atelier", as the audit
        // query below shows.
        var r = await mcp.InvokeAsync("tools.call", new { tool = "files.write", arguments = new { path = "a.txt", content = "x" }, origin = "atelier" });
        Assert.Equal("ok", r!["status"]!.GetValue<string>());
        // Asking for another profile without the PIN is refused with 4001.
        Assert.Equal(4001, await Code(() => mcp.InvokeAsync("tools.call", new { tool = "files.list", profile = "admin" })));
        var admin = await mcp.InvokeAsync("tools.call", new { tool = "sandbox.launch", profile = "admin", pin = Pin });
        // With the PIN the admin call goes through; the sandbox then replies that it is not
        // activated.
        Assert.Contains("n'est pas activé", admin!["message"]!.GetValue<string>());

        // Reading the audit needs the PIN too.
        Assert.Equal(4001, await Code(() => mcp.InvokeAsync("audit.query", new { origin = "mcp:atelier" })));
        var audit = (await mcp.InvokeAsync("audit.query", new { pin = Pin, origin = "mcp:atelier" }))!.AsArray();
        Assert.Equal("files.write", audit.Single()!["tool"]!.GetValue<string>());
        var byTool = (await mcp.InvokeAsync("audit.query", new { pin = Pin, tool = "sandbox.launch", limit = 5 }))!.AsArray();
        // The audit entry for sandbox.launch carries the profile it ran under, "admin".
        Assert.Equal("admin", byTool.Single()!["profile"]!.GetValue<string>());
    }

    [Fact]
    public async Task Approvals_are_listed_pushed_and_decided_with_the_pin()
    {
        await using var agent = await AgentRun.StartAsync();
        var app = await agent.ConnectAsync("app");
        var changes = new List<JsonNode?>();
        // Notifications may arrive on another thread, so the list is locked on every access.
        app.Notification += (m, p) => { if (m == AgentMethods.ApprovalsChanged) lock (changes) changes.Add(p); };

        // Not awaited: the call stays pending until the approval is decided. The 60 s timeout
        // keeps it waiting while the test acts.
        var call = app.InvokeAsync("tools.call", new { tool = "sandbox.launch" }, TimeSpan.FromSeconds(60));
        // The first ApprovalsChanged notification signals that the request is pending.
        await TestHome.Until(() => { lock (changes) return changes.Count == 1; });
        var pending = (await app.InvokeAsync("approvals.list"))!.AsArray().Single()!;
        Assert.Equal("sandbox.launch", pending["tool"]!.GetValue<string>());
        Assert.Equal("app", pending["origin"]!.GetValue<string>());
        var id = pending["id"]!.GetValue<string>();

        // Deciding without the PIN is refused with 4001.
        Assert.Equal(4001, await Code(() => app.InvokeAsync("approvals.decide", new { id, approved = true })));
        Assert.True((await app.InvokeAsync("approvals.decide", new { id, approved = true, pin = Pin }))!.GetValue<bool>());
        // Once approved, the pending call completes with the sandbox's "not activated" message.
        Assert.Contains("n'est pas activé", (await call)!["message"]!.GetValue<string>());
        await TestHome.Until(() => { lock (changes) return changes.Count == 2; });
        // The second notification carries the removed id and the decision.
        Assert.Equal(id, changes[1]!["removed"]!.GetValue<string>());
        Assert.True(changes[1]!["approved"]!.GetValue<bool>());
        Assert.Empty((await app.InvokeAsync("approvals.list"))!.AsArray());
    }

    [Fact]
    public async Task Policy_is_read_saved_with_the_pin_validated_and_reloaded_from_disk()
    {
        await using var agent = await AgentRun.StartAsync();
        var app = await agent.ConnectAsync("app");
        var doc = (await app.InvokeAsync("policy.get"))!.AsObject();
        doc["approvalTimeoutSeconds"] = 60;
        // Saving the policy without the PIN is refused with 4001.
        Assert.Equal(4001, await Code(() => app.InvokeAsync("policy.set", new { document = doc })));
        var bad = doc.DeepClone();
        bad["activeProfile"] = "personne";
        // A document whose activeProfile names the unknown profile "personne" fails with
        // InvalidParams, even with the PIN.
        Assert.Equal(RpcError.InvalidParams, await Code(() => app.InvokeAsync("policy.set", new { document = bad, pin = Pin })));

        Assert.True((await app.InvokeAsync("policy.set", new { document = doc, pin = Pin }))!.GetValue<bool>());
        // The saved document is on disk at HostPaths.Policy.
        Assert.Equal(60, JsonNode.Parse(File.ReadAllText(HostPaths.Policy))!["approvalTimeoutSeconds"]!.GetValue<int>());
        var audit = (await app.InvokeAsync("audit.query", new { pin = Pin, tool = "policy.set" }))!.AsArray();
        // A policy change is audited with the decision "modifié".
        Assert.Equal("modifié", audit.Single()!["decision"]!.GetValue<string>());

        doc["activeProfile"] = "admin";
        // Editing the file directly, not through RPC, must also be picked up; the loop below polls
        // for up to 100 × 100 ms.
        File.WriteAllText(HostPaths.Policy, doc.ToJsonString());
        for (var i = 0; i < 100 && (await app.InvokeAsync("policy.get"))!["activeProfile"]!.GetValue<string>() != "admin"; i++)
            await Task.Delay(100);
        // status reports the profile from the reloaded policy.
        Assert.Equal("admin", (await app.InvokeAsync("status"))!["profile"]!.GetValue<string>());
    }

    [Fact]
    public async Task Parent_pin_is_set_changed_verified_and_locked_after_five_wrong_codes()
    {
        await using var agent = await AgentRun.StartAsync(withPin: false);
        var app = await agent.ConnectAsync("app");
        Assert.False((await app.InvokeAsync("admin.pinStatus"))!["configured"]!.GetValue<bool>());
        // A two-digit PIN is rejected with InvalidParams.
        Assert.Equal(RpcError.InvalidParams, await Code(() => app.InvokeAsync("admin.setPin", new { newPin = "12" })));
        await app.InvokeAsync("admin.setPin", new { newPin = "1234" });
        Assert.True((await app.InvokeAsync("admin.pinStatus"))!["configured"]!.GetValue<bool>());
        // Changing an existing PIN needs the current one; a wrong one gives 4001.
        Assert.Equal(4001, await Code(() => app.InvokeAsync("admin.setPin", new { newPin = "5678", currentPin = "0000" })));
        await app.InvokeAsync("admin.setPin", new { newPin = "5678", currentPin = "1234" });
        // The admin file does not hold the new PIN in clear.
        Assert.DoesNotContain("5678", File.ReadAllText(HostPaths.Admin));
        Assert.True((await app.InvokeAsync("admin.verifyPin", new { pin = "5678" }))!.GetValue<bool>());

        // Each of the five wrong codes returns false instead of throwing.
        for (var i = 0; i < 5; i++)
            Assert.False((await app.InvokeAsync("admin.verifyPin", new { pin = "0000" }))!.GetValue<bool>());
        // After five failures even the right PIN is refused: the check is locked.
        Assert.False((await app.InvokeAsync("admin.verifyPin", new { pin = "5678" }))!.GetValue<bool>());
    }

    [Fact]
    public async Task Settings_and_relay_are_changed_with_the_pin_and_saved()
    {
        await using var agent = await AgentRun.StartAsync();
        var app = await agent.ConnectAsync("app");
        // Changing settings without the PIN is refused with 4001.
        Assert.Equal(4001, await Code(() => app.InvokeAsync("settings.set", new { serverUrl = "https://a.example" })));
        // This localUrl is rejected with InvalidParams, while the loopback address below is
        // accepted.
        Assert.Equal(RpcError.InvalidParams, await Code(() => app.InvokeAsync("settings.set", new { localUrl = "http://a.example", pin = Pin })));
        await app.InvokeAsync("settings.set", new { serverUrl = "https://a.example/", localUrl = "http://127.0.0.1:9000", useLocal = true, pin = Pin });
        var saved = JsonNode.Parse(File.ReadAllText(HostPaths.HostConfig))!;
        // The trailing slash given in serverUrl is dropped on save.
        Assert.Equal(("https://a.example", "http://127.0.0.1:9000", true),
            (saved["serverUrl"]!.GetValue<string>(), saved["localUrl"]!.GetValue<string>(), saved["useLocal"]!.GetValue<bool>()));

        Assert.False((await app.InvokeAsync("settings.get"))!["hasDeviceKey"]!.GetValue<bool>());
        // Configuring the relay needs the PIN as well.
        await app.InvokeAsync("relay.configure", new { url = "https://relais.example/hubs/device", deviceId = "pc-test", deviceKey = "clé", pin = Pin });
        var settings = (await app.InvokeAsync("settings.get"))!;
        Assert.True(settings["hasDeviceKey"]!.GetValue<bool>());
        Assert.Equal(("https://relais.example/hubs/device", "pc-test"), (settings["relayUrl"]!.GetValue<string>(), settings["deviceId"]!.GetValue<string>()));
        // The device key file does not hold the key in clear.
        Assert.DoesNotContain("clé", File.ReadAllText(HostPaths.DeviceKey));
    }

    [Fact]
    public async Task A_second_agent_on_the_same_pipe_stops()
    {
        await using var agent = await AgentRun.StartAsync(withPin: false);
        var cli = await agent.ConnectAsync("cli");
        using var second = SolreRa.Agent.Program.BuildHost([]);
        // The second host, built in the same home, finishes on its own within 30 s instead of
        // taking the pipe; the first agent still answers afterwards.
        await second.RunAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.NotNull(await cli.InvokeAsync("status"));
    }

    [Fact]
    public async Task Ide_open_is_handed_to_the_app_when_the_agent_delegates()
    {
        // The test home settings set desktopLaunch to "app", so launches are delegated to a
        // connected App.
        await using var agent = await AgentRun.StartAsync(h => h["desktopLaunch"] = "app", withPin: false);
        var mcp = await agent.ConnectAsync("mcp");
        // With no App connected, ide.open answers that the App is not open.
        var none = await mcp.InvokeAsync("tools.call", new { tool = "ide.open" });
        Assert.Contains("n'est pas ouverte", none!["message"]!.GetValue<string>());

        JsonNode? asked = null;
        // An App whose handler answers Launch requests; the agent forwards ide.open to it and
        // returns its reply.
        await agent.ConnectAsync("app", (method, p, ct) =>
        {
            asked = p;
            return Task.FromResult<JsonNode?>(method == AgentMethods.Launch ? "Ouvert par l'App." : null);
        });
        var r = await mcp.InvokeAsync("tools.call", new { tool = "ide.open" });
        Assert.Equal(("ok", "Ouvert par l'App."), (r!["status"]!.GetValue<string>(), r["message"]!.GetValue<string>()));
        // The request names kind "ide", program "code" and the test workspace as its target.
        Assert.Equal(("ide", "code", agent.Home.Workspace),
            (asked!["kind"]!.GetValue<string>(), asked["program"]!.GetValue<string>(), asked["target"]!.GetValue<string>()));
    }

    [Fact]
    public async Task Mcp_stdio_lists_and_calls_tools_through_the_running_agent()
    {
        await using var agent = await AgentRun.StartAsync(withPin: false);
        // The MCP stdio client reaches tools through the agent started above.
        await using var client = await McpTests.Stdio();
        Assert.Contains(await client.ListToolsAsync(), t => t.Name == "files.list");
        var r = await client.CallToolAsync("files.write", new Dictionary<string, object?> { ["path"] = "par-mcp.txt", ["content"] = "ok" });
        Assert.NotEqual(true, r.IsError);
        // The file is written inside the test home's workspace.
        Assert.True(File.Exists(Path.Combine(agent.Home.Workspace, "par-mcp.txt")));
        var status = await (await agent.ConnectAsync("cli")).InvokeAsync("status");
        // The stdio server appears in status as exactly one "mcp" client.
        Assert.Equal(1, status!["clients"]!["mcp"]!.GetValue<int>());
    }
}
