/*
 * Exercises the relay end to end. A real relay runs as a child `dotnet` process on a loopback
 * port, with one device registered under a random key. An Agent is then pointed at it through
 * `relay.configure`. Each test checks both sides: the Agent's JSON-RPC `status` and the relay's
 * HTTP device API. Connections and heartbeats arrive asynchronously, so every check polls through
 * `Until`. xUnit builds a fresh instance per test, so `InitializeAsync` gives each test its own
 * relay, port and key, and `DisposeAsync` kills that relay.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using SolreRa.Core.Rpc;
using Xunit;

namespace SolreRa.Tests;

/// <summary>Le relais remplaçant (stubs/Relay) en processus, et l'Agent qui s'y connecte.</summary>
public sealed class RelayTests : IAsyncLifetime
{
    private const string Pin = AgentRun.Pin;
    private const string Device = "pc-test";
    private readonly string _key = Guid.NewGuid().ToString("n");
    private readonly int _port = McpTests.FreePort();
    private readonly HttpClient _http = new();
    private Process? _relay;

    private string Hub => $"http://127.0.0.1:{_port}/hubs/device";
    private string Api => $"http://127.0.0.1:{_port}/api/devices/{Device}";

    private async Task StartRelayAsync()
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The relay gets the device as `name=key`, which is the same pair that `Configure` later
        // sends from the Agent side.
        foreach (var a in new[] { Path.Combine(TestHome.Installed("Relay"), "SolreRa.Relay.dll"), "--urls", $"http://127.0.0.1:{_port}", "--devices", $"{Device}={_key}" })
            psi.ArgumentList.Add(a);
        _relay = Process.Start(psi)!;
        // Reading both redirected streams keeps the child process from stalling once its output
        // pipes fill up.
        _relay.BeginOutputReadLine();
        _relay.BeginErrorReadLine();
        // This makes up to 100 attempts, 100 ms apart, so about 10 s in all. Any HTTP response
        // counts as "up", even an error status, because only a connection failure throws. After
        // the last attempt the method returns anyway.
        for (var i = 0; i < 100; i++)
        {
            try { await _http.GetAsync(Api); return; } catch (HttpRequestException) { await Task.Delay(100); }
        }
    }

    private async Task<JsonNode> Device_() => JsonNode.Parse(await _http.GetStringAsync(Api))!;

    /// <summary>
    /// Reads `status.relay.state`; a missing field throws on the `!` access rather than returning
    /// null.
    /// </summary>
    private static async Task<string> RelayState(JsonRpcConnection c) => (await c.InvokeAsync("status"))!["relay"]!["state"]!.GetValue<string>();

    private static async Task Until(Func<Task<bool>> condition, int seconds = 20)
    {
        // Polls every 100 ms, so 20 seconds means up to 200 checks. The condition is evaluated
        // once more for the assertion.
        for (var i = 0; i < seconds * 10 && !await condition(); i++) await Task.Delay(100);
        Assert.True(await condition(), "la condition attendue n'est pas arrivée à temps");
    }

    /// <summary>
    /// Without arguments this sends the correct hub and key; tests pass another key or URL to
    /// provoke refusals.
    /// </summary>
    private Task Configure(JsonRpcConnection c, string? key = null, string? url = null)
        => c.InvokeAsync("relay.configure", new { url = url ?? Hub, deviceId = Device, deviceKey = key ?? _key, pin = Pin });

    public Task InitializeAsync() => StartRelayAsync();

    [Fact]
    public async Task Heartbeats_and_tool_calls_go_through_the_relay_under_the_cap()
    {
        await using var agent = await AgentRun.StartAsync();
        var app = await agent.ConnectAsync("app");
        await Configure(app);
        await Until(async () => await RelayState(app) == "connecté");
        await Until(async () => (await Device_())["heartbeat"] is JsonObject);
        var beat = (await Device_())["heartbeat"]!;
        // The expected defaults are profile "enfant", no pending approvals, and `sandbox.launch`
        // requiring "approbation".
        Assert.Equal(("enfant", 0), (beat["activeProfile"]!.GetValue<string>(), beat["pendingApprovals"]!.GetValue<int>()));
        Assert.Equal("approbation", beat["tools"]!.AsArray().Single(t => t!["name"]!.GetValue<string>() == "sandbox.launch")!["level"]!.GetValue<string>());

        var doc = (await app.InvokeAsync("policy.get"))!;
        doc["activeProfile"] = "admin";
        await app.InvokeAsync("policy.set", new { document = doc, pin = Pin });
        await Until(async () => (await Device_())["heartbeat"]!["activeProfile"]!.GetValue<string>() == "admin");

        // The call goes through the relay and names profile "admin", which the Agent's policy has
        // just made active.
        var call = await _http.PostAsJsonAsync(Api + "/calls", new { tool = "files.write", arguments = new { path = "relais.txt", content = "x" }, profile = "admin" });
        var result = JsonNode.Parse(await call.Content.ReadAsStringAsync())!;
        Assert.Equal("ok", result["status"]!.GetValue<string>());
        var audit = (await app.InvokeAsync("audit.query", new { pin = Pin, tool = "files.write" }))!.AsArray().Single()!;
        // The audit must record origin "relais" and profile "enfant", not the "admin" named in the
        // request.
        Assert.Equal(("relais", "enfant"), (audit["origin"]!.GetValue<string>(), audit["profile"]!.GetValue<string>()));
    }

    [Fact]
    public async Task Approvals_pending_at_connection_reach_the_relay_and_its_decision_is_applied()
    {
        await using var agent = await AgentRun.StartAsync();
        var app = await agent.ConnectAsync("app");
        // Left unawaited with a 60 s timeout so the call stays blocked on its approval while the
        // test works elsewhere.
        var call = app.InvokeAsync("tools.call", new { tool = "sandbox.launch" }, TimeSpan.FromSeconds(60));
        // Waits on the Agent's in-process state so the request is pending before the relay is
        // configured, which covers approvals that existed prior to connection.
        await TestHome.Until(() => agent.Host.Services.GetService(typeof(SolreRa.Agent.AgentState)) is SolreRa.Agent.AgentState s
            && s.Approvals.PendingRequests.Count == 1);

        await Configure(app);
        await Until(async () => (await Device_())["pendingApprovals"]!.AsArray().Count == 1);
        var id = (await Device_())["pendingApprovals"]![0]!["id"]!.GetValue<string>();
        (await _http.PostAsJsonAsync($"{Api}/approvals/{id}", new { approved = true, decidedBy = "papa" })).EnsureSuccessStatusCode();

        // The approval unblocks the call, yet the launch itself is expected to be refused with
        // this message.
        Assert.Contains("n'est pas activé", (await call)!["message"]!.GetValue<string>());
        await Until(async () => (await Device_())["closedApprovals"]!.AsArray().Any(c => c!["outcome"]!.GetValue<string>() == "approuvée"));
    }

    [Fact]
    public async Task Wrong_keys_plain_http_and_relay_restarts_are_handled_and_decisions_ignored_when_not_allowed()
    {
        await using var agent = await AgentRun.StartAsync(h => h["relayCanApprove"] = false);
        var app = await agent.ConnectAsync("app");
        // A plain-http, non-loopback URL must end in a state starting with "refusé".
        await Configure(app, url: "http://relais.example/hubs/device");
        await Until(async () => (await RelayState(app)).StartsWith("refusé"));

        // A wrong key leaves the Agent retrying, and the relay reports the device as not
        // connected.
        await Configure(app, key: "mauvaise");
        await Until(async () => (await RelayState(app)).StartsWith("reconnexion"));
        Assert.False((await Device_())["connected"]!.GetValue<bool>());
        await Configure(app);
        await Until(async () => await RelayState(app) == "connecté", 5);

        var call = app.InvokeAsync("tools.call", new { tool = "sandbox.launch" }, TimeSpan.FromSeconds(60));
        await Until(async () => (await Device_())["pendingApprovals"]!.AsArray().Count == 1);
        var id = (await Device_())["pendingApprovals"]![0]!["id"]!.GetValue<string>();
        (await _http.PostAsJsonAsync($"{Api}/approvals/{id}", new { approved = true })).EnsureSuccessStatusCode();
        await Task.Delay(500);
        Assert.Single((await app.InvokeAsync("approvals.list"))!.AsArray());
        await app.InvokeAsync("approvals.decide", new { id, approved = false, pin = Pin });
        Assert.Equal("denied", (await call)!["status"]!.GetValue<string>());

        // Kills the relay's process tree. The test allows up to 90 s for the Agent to notice, then
        // restarts the relay on the same port and key.
        _relay!.Kill(true);
        await _relay.WaitForExitAsync();
        await Until(async () => await RelayState(app) != "connecté", 90);
        await StartRelayAsync();
        await Until(async () => await RelayState(app) == "connecté", 30);
    }

    public Task DisposeAsync()
    {
        // Kills without waiting for exit.
        _relay?.Kill(true);
        _http.Dispose();
        return Task.CompletedTask;
    }
}
