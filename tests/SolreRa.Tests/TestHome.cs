using System.Text.Json.Nodes;
using SolreRa.Core.Approvals;
using SolreRa.Core.Audit;
using SolreRa.Core.Configuration;
using SolreRa.Core.Execution;
using SolreRa.Core.Policy;
using SolreRa.Core.Tools;

// SOLRERA_HOME est propre au processus : les classes de test passent l'une après l'autre.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SolreRa.Tests;

/// <summary>Un SOLRERA_HOME, un atelier et un nom de pipe à usage unique ; host.json écrit.</summary>
public sealed class TestHome : IDisposable
{
    public string Home { get; } = Directory.CreateTempSubdirectory("solrera-").FullName;
    public string Workspace => Path.Combine(Home, "atelier");
    public string Pipe { get; } = "solrera-t-" + Guid.NewGuid().ToString("n")[..10];

    public TestHome(Action<JsonObject>? settings = null)
    {
        Environment.SetEnvironmentVariable("SOLRERA_HOME", Home);
        var host = new JsonObject { ["workspace"] = Workspace, ["pipeName"] = Pipe, ["desktopLaunch"] = "direct" };
        settings?.Invoke(host);
        File.WriteAllText(HostPaths.HostConfig, host.ToJsonString());
        Directory.CreateDirectory(Workspace);
    }

    /// <summary>Un dossier de l'installation posée par la compilation des tests (Mcp/, Relay/).</summary>
    public static string Installed(string part) => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", part));

    /// <summary>Le dossier stubs/ du dépôt.</summary>
    public static string Stubs => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));

    /// <summary>Une passerelle montée comme l'Agent la monte.</summary>
    public (ToolGateway Gateway, PolicyStore Policy, ApprovalBroker Broker, AuditLog Audit) Gateway()
    {
        var options = HostSettings.Load();
        var policy = new PolicyStore(watch: false);
        var broker = new ApprovalBroker();
        var audit = new AuditLog();
        return (new ToolGateway(ToolCatalog.All(), policy, broker, audit, () => options, new DirectLauncher()), policy, broker, audit);
    }

    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        for (var i = 0; i < seconds * 20 && !condition(); i++) await Task.Delay(50);
        Xunit.Assert.True(condition(), "la condition attendue n'est pas arrivée à temps");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SOLRERA_HOME", null);
        try { Directory.Delete(Home, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
