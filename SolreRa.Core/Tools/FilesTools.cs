/*
 * Three workspace file tools (listing, reading and writing) each pass the caller's path through
 * WorkspaceGuard.Resolve first and report paths back through Relative. Listing walks a folder
 * lazily and stops at a fixed number of entries. Reading fills a buffer no larger than the
 * requested byte limit and refuses content containing a NUL byte. Writing creates missing parent
 * folders, resolves the path again, then either replaces the file or appends to it in UTF-8
 * without a byte-order mark.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SolreRa.Core.Security;

namespace SolreRa.Core.Tools;

public sealed class FilesListTool : ITool
{
    public string Name => "files.list";
    public string Description => "Liste les fichiers et dossiers de l'atelier (chemins relatifs à l'atelier).";
    public RiskLevel Risk => RiskLevel.Low;
    public JsonElement InputSchema { get; } = Args.Schema("""
{"type":"object","properties":{
  "path":{"type":"string","description":"Dossier relatif à l'atelier (défaut : racine)","default":"."},
  "recursive":{"type":"boolean","default":false}},"additionalProperties":false}
""");

    public Task<ToolResult> ExecuteAsync(JsonObject args, ToolContext context, CancellationToken ct)
    {
        WorkspaceGuard workspace = context.Workspace;
        string path = workspace.Resolve(Args.OptionalString(args, "path"));
        if (!Directory.Exists(path))
            return Task.FromResult(ToolResult.Fail($"Le dossier « {workspace.Relative(path)} » n'existe pas."));

        bool recursive = Args.OptionalBool(args, "recursive", false);
        // System files and reparse points are skipped, unreadable entries are ignored instead of
        // throwing, and recursion stops at depth 8.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = recursive, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
            IgnoreInaccessible = true, MaxRecursionDepth = 8
        };
        var entries = new JsonArray();
        var text = new StringBuilder();
        // Enumeration is lazy, so Take(500) stops the walk after 500 entries even in a large tree.
        foreach (FileSystemInfo entry in new DirectoryInfo(path).EnumerateFileSystemInfos("*", options).Take(500))
        {
            bool isDir = entry is DirectoryInfo;
            // Directories get a null size, which is written as a JSON null.
            long? size = (entry as FileInfo)?.Length;
            string relative = workspace.Relative(entry.FullName);
            entries.Add(new JsonObject
            {
                ["path"] = relative, ["type"] = isDir ? "dossier" : "fichier",
                ["size"] = size, ["modified"] = entry.LastWriteTimeUtc.ToString("O")
            });
            text.AppendLine(isDir ? $"📁 {relative}/" : $"📄 {relative} ({size} o)");
        }
        return Task.FromResult(ToolResult.Ok(entries.Count == 0 ? "Dossier vide." : text.ToString().TrimEnd(), entries));
    }
}

public sealed class FilesReadTool : ITool
{
    /// <summary>
    /// 256 × 1024 = 262144, the same value as the schema's maximum for maxBytes.
    /// </summary>
    private const int HardLimit = 256 * 1024;
    public string Name => "files.read";
    public string Description => "Lit un fichier texte de l'atelier (256 Ko maximum).";
    public RiskLevel Risk => RiskLevel.Low;
    public JsonElement InputSchema { get; } = Args.Schema("""
{"type":"object","required":["path"],"properties":{
  "path":{"type":"string","description":"Fichier relatif à l'atelier"},
  "maxBytes":{"type":"integer","minimum":1,"maximum":262144,"default":65536}},"additionalProperties":false}
""");

    public async Task<ToolResult> ExecuteAsync(JsonObject args, ToolContext context, CancellationToken ct)
    {
        string path = context.Workspace.Resolve(Args.RequireString(args, "path"));
        if (!File.Exists(path))
            return ToolResult.Fail($"Le fichier « {context.Workspace.Relative(path)} » n'existe pas.");

        int maxBytes = Args.OptionalInt(args, "maxBytes", 64 * 1024, 1, HardLimit);
        // FileShare.ReadWrite lets the read succeed while another process has the file open for
        // writing.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // For example, a 10-byte file read with maxBytes 65536 gets a 10-byte buffer; an empty
        // file gets a zero-length buffer and returns empty text.
        var buffer = new byte[Math.Min(maxBytes, stream.Length)];
        // With throwOnEndOfStream false, a file that shrank after Length was taken yields fewer
        // bytes instead of an exception.
        int read = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, ct);
        // Only the bytes actually read are checked, so a NUL byte past the limit goes unnoticed.
        if (buffer.AsSpan(0, read).Contains((byte)0))
            return ToolResult.Fail("C'est un fichier binaire : lecture texte impossible.");

        string text = Encoding.UTF8.GetString(buffer, 0, read);
        // For example, a 300000-byte file read with the 65536 default reads 65536 bytes and notes
        // 234464 unread bytes.
        bool truncated = stream.Length > read;
        return ToolResult.Ok(truncated ? $"{text}\n[… {stream.Length - read} octets non lus]" : text, new JsonObject
        {
            ["path"] = context.Workspace.Relative(path), ["size"] = stream.Length, ["truncated"] = truncated
        });
    }
}

public sealed class FilesWriteTool : ITool
{
    /// <summary>
    /// The limit is counted in UTF-8 bytes, not characters.
    /// </summary>
    private const int MaxContent = 1024 * 1024;
    public string Name => "files.write";
    public string Description => "Écrit (ou complète) un fichier texte dans l'atelier. Crée les dossiers manquants.";
    public RiskLevel Risk => RiskLevel.Medium;
    public JsonElement InputSchema { get; } = Args.Schema("""
{"type":"object","required":["path","content"],"properties":{
  "path":{"type":"string","description":"Fichier relatif à l'atelier"},
  "content":{"type":"string","description":"Texte à écrire (UTF-8, 1 Mo maximum)"},
  "append":{"type":"boolean","default":false}},"additionalProperties":false}
""");

    public async Task<ToolResult> ExecuteAsync(JsonObject args, ToolContext context, CancellationToken ct)
    {
        WorkspaceGuard workspace = context.Workspace;
        string path = workspace.Resolve(Args.RequireString(args, "path"));
        // The root comparison ignores case, and any existing directory is rejected before content
        // is checked.
        if (path.Equals(workspace.Root, StringComparison.OrdinalIgnoreCase) || Directory.Exists(path))
            return ToolResult.Fail("Ce chemin est un dossier, pas un fichier.");

        // An empty string passes this check; only a missing value throws.
        string content = Args.OptionalString(args, "content") ?? throw new ToolArgumentException("L'argument « content » est obligatoire.");
        if (Encoding.UTF8.GetByteCount(content) > MaxContent)
            return ToolResult.Fail("Contenu trop gros (1 Mo maximum).");

        bool append = Args.OptionalBool(args, "append", false);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        workspace.Resolve(workspace.Relative(path)); // Re-vérifie après création des dossiers.
        // FileMode.Create truncates an existing file, while Append keeps it and adds to the end;
        // other processes may still read but not write while it is open.
        await using var stream = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
        // UTF8Encoding(false) writes no byte-order mark, so appending never puts a mark in the
        // middle of a file.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        await writer.WriteAsync(content.AsMemory(), ct);
        return ToolResult.Ok($"{(append ? "Complété" : "Écrit")} : {workspace.Relative(path)} ({Encoding.UTF8.GetByteCount(content)} octets).",
            new JsonObject { ["path"] = workspace.Relative(path), ["bytes"] = Encoding.UTF8.GetByteCount(content) });
    }
}
