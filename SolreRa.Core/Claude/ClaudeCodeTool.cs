using System.Text.Json;
using System.Text.Json.Nodes;
using SolreRa.Core.Tools;

namespace SolreRa.Core.Claude;

public sealed class ClaudeCodeTool : ITool
{
    public string Name => "claude.code";
    public string Description => "Demande à Claude Code de créer ou modifier un projet dans l'atelier (jeu, script Roblox, Python, page web…). Claude lit et écrit seulement les fichiers du projet, sans commande shell. Coûte du budget mensuel : décris précisément ce qu'il faut faire.";
    public RiskLevel Risk => RiskLevel.Medium;

    public JsonElement InputSchema { get; } = Args.Schema("""
        {"type":"object","required":["prompt"],"properties":{
          "prompt":{"type":"string","description":"Ce que Claude doit faire, en français (ex. « crée un jeu de serpent en Python avec pygame »)"},
          "project":{"type":"string","description":"Dossier du projet dans l'atelier (ex. « jeux/serpent »). Créé s'il n'existe pas.","default":"projets"}},
          "additionalProperties":false}
        """);

    public async Task<ToolResult> ExecuteAsync(JsonObject args, ToolContext context, CancellationToken ct)
    {
        var runner = context.Claude
            ?? throw new ToolArgumentException("Claude Code n'est pas disponible sur ce PC.");
        var prompt = Args.RequireString(args, "prompt");
        if (prompt.Length > 4000) throw new ToolArgumentException("Demande trop longue (4000 caractères maximum).");

        var dir = context.Workspace.Resolve(Args.OptionalString(args, "project") ?? "projets");
        Directory.CreateDirectory(dir);

        var r = await runner.RunOnceAsync(dir, prompt, context.Profile, ct);
        var content = new JsonObject
        {
            ["project"] = context.Workspace.Relative(dir),
            ["costUsd"] = r.CostUsd,
            ["changedFiles"] = new JsonArray(r.ChangedFiles.Select(f => (JsonNode?)f).ToArray()),
        };
        var summary = r.Text + (r.ChangedFiles.Count > 0 ? "\n\nFichiers modifiés : " + string.Join(", ", r.ChangedFiles) : "");
        return r.Success ? ToolResult.Ok(summary, content) : ToolResult.Fail(r.Error ?? summary);
    }
}
