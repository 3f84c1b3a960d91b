/*
 * Two tools start external applications through context.Launcher, each sending a LaunchRequest
 * that names a kind, a program and a target path. The editor tool checks the editor name and that
 * the resolved path exists as a file or folder before launching. The sandbox tool first checks
 * that WindowsSandbox.exe is in the system folder. It then writes a .wsb configuration that maps
 * the workspace root read-only and disables clipboard, printer, audio and video redirection, and
 * launches that file.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SolreRa.Core.Configuration;
using SolreRa.Core.Execution;
using SolreRa.Core.Security;

namespace SolreRa.Core.Tools;

public sealed class IdeOpenTool : ITool
{
    public string Name => "ide.open";
    public string Description => "Ouvre un fichier ou un dossier de l'atelier dans VS Code (code) ou Cursor (cursor).";
    public RiskLevel Risk => RiskLevel.Low;
    public JsonElement InputSchema { get; } = Args.Schema("""
{"type":"object","properties":{
  "path":{"type":"string","description":"Fichier ou dossier relatif à l'atelier (défaut : l'atelier)","default":"."},
  "editor":{"type":"string","enum":["code","cursor"],"default":"code"}},"additionalProperties":false}
""");

    public async Task<ToolResult> ExecuteAsync(JsonObject args, ToolContext context, CancellationToken ct)
    {
        string editor = Args.OptionalString(args, "editor") ?? "code";
        // This check applies whatever the schema says, so a value outside the enum throws even if
        // schema validation was skipped.
        if (editor is not ("code" or "cursor")) throw new ToolArgumentException("Éditeur : « code » ou « cursor ».");

        string path = context.Workspace.Resolve(Args.OptionalString(args, "path"));
        if (!File.Exists(path) && !Directory.Exists(path))
            return ToolResult.Fail("Ce fichier n'existe pas dans l'atelier.");

        string message = await context.Launcher.LaunchAsync(new LaunchRequest("ide", editor, path), ct);
        return ToolResult.Ok(message);
    }
}

public sealed class SandboxLaunchTool : ITool
{
    public string Name => "sandbox.launch";
    public string Description =>
        "Démarre Windows Sandbox (machine jetable) avec l'atelier monté en LECTURE SEULE, pour les exercices " +
        "de hack éthique. Tout est effacé à la fermeture.";
    public RiskLevel Risk => RiskLevel.Medium;
    public JsonElement InputSchema { get; } = Args.Schema("""
{"type":"object","properties":{},"additionalProperties":false}
""");

    public async Task<ToolResult> ExecuteAsync(JsonObject args, ToolContext context, CancellationToken ct)
    {
        // The presence of the executable in the system folder is used as the test for whether the
        // Windows feature is enabled.
        string sandboxExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsSandbox.exe");
        if (!File.Exists(sandboxExe))
            return ToolResult.Fail("Windows Sandbox n'est pas activé sur ce PC (fonctionnalité Windows à activer par un adulte).");

        // Networking in the sandbox follows the SandboxNetworking option; everything else in the
        // configuration is fixed.
        string wsb = WriteConfig(context.Workspace.Root, context.Options.SandboxNetworking);
        string message = await context.Launcher.LaunchAsync(new LaunchRequest("sandbox", "WindowsSandbox", wsb), ct);
        return ToolResult.Ok(message + " L'atelier est sur le bureau de la sandbox, en lecture seule.", new JsonObject { ["config"] = wsb });
    }

    /// <summary>
    /// Each call overwrites the same file name in the target folder, which defaults to
    /// HostPaths.Sandbox when no folder is given.
    /// </summary>
    public static string WriteConfig(string workspace, bool networking, string? folder = null)
    {
        folder ??= HostPaths.Sandbox;
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "torlafen-atelier.wsb");
        // SecurityElement.Escape replaces XML special characters such as & and < in the host path
        // so the document stays well-formed.
        string xml = $"""
<Configuration>
  <VGpu>Disable</VGpu>
  <Networking>{(networking ? "Default" : "Disable")}</Networking>
  <MappedFolders>
    <MappedFolder>
      <HostFolder>{System.Security.SecurityElement.Escape(workspace)}</HostFolder>
      <SandboxFolder>C:\Users\WDAGUtilityAccount\Desktop\Atelier</SandboxFolder>
      <ReadOnly>true</ReadOnly>
    </MappedFolder>
  </MappedFolders>
  <ClipboardRedirection>Disable</ClipboardRedirection>
  <PrinterRedirection>Disable</PrinterRedirection>
  <AudioInput>Disable</AudioInput>
  <VideoInput>Disable</VideoInput>
  <ProtectedClient>Enable</ProtectedClient>
  <MemoryInMB>4096</MemoryInMB>
</Configuration>
""";
        // The file is written without a byte-order mark.
        File.WriteAllText(path, xml, new UTF8Encoding(false));
        return path;
    }
}
