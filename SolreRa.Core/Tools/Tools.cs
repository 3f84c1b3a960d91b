/*
 * Exposes typed JSON argument readers, the shared result and context types, and four read-only
 * tools that inspect the machine: general system facts, hardware sensors, running processes and
 * plug-and-play devices. Each tool reads any arguments it takes through Args. It gathers raw
 * values synchronously from WMI via Wmi.Query, from LibreHardwareMonitor or from the Process API.
 * It then returns a ToolResult.Ok holding both a JsonNode payload and a short French text summary
 * built from the same values. Blocking work is wrapped in Task.Run, except in ProcessListTool,
 * which runs inline and returns a completed task. Bad input surfaces as ToolArgumentException with
 * a user-facing message.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using LibreHardwareMonitor.Hardware;
using SolreRa.Core.Claude;
using SolreRa.Core.Configuration;
using SolreRa.Core.Execution;
using SolreRa.Core.Security;

namespace SolreRa.Core.Tools;

/// <summary>Résultat brut d'un outil, avant habillage pour le chat ou le MCP.</summary>
public sealed record ToolResult(bool Success, string Text, JsonNode? Data = null, int? ExitCode = null)
{
    /// <summary>
    /// Success factory; the exit code is optional and Data may carry the structured payload
    /// alongside the text.
    /// </summary>
    public static ToolResult Ok(string text, JsonNode? data = null, int? exitCode = null)
        => new(true, text, data, exitCode);
    /// <summary>
    /// ExitCode is passed by name so Data keeps its default null: a failure never carries a
    /// payload.
    /// </summary>
    public static ToolResult Fail(string text, int? exitCode = null)
        => new(false, text, ExitCode: exitCode);
}

/// <summary>
/// Bundle of services handed to every ExecuteAsync; all members are required at construction except
/// Claude, which may be absent. None of the tools below read it.
/// </summary>
public sealed class ToolContext
{
    public required string Profile { get; init; }
    public required HostSettings Options { get; init; }
    public required WorkspaceGuard Workspace { get; init; }
    public required ProcessRunner Runner { get; init; }
    public required IDesktopLauncher Launcher { get; init; }
    public IClaudeRunner? Claude { get; init; }
}

/// <summary>Erreur de paramètre côté appel : message rendu à l'utilisateur, pas une panne.</summary>
public sealed class ToolArgumentException(string message) : Exception(message);

/// <summary>Accès typés aux arguments JSON, avec des messages d'erreur lisibles.</summary>
public static class Args
{
    /// <summary>
    /// Missing, JSON null, empty or whitespace-only values all throw the same "required" message. A
    /// non-string value throws the type message from OptionalString instead.
    /// </summary>
    public static string RequireString(JsonObject a, string name)
        => OptionalString(a, name) is { } v && !string.IsNullOrWhiteSpace(v)
            ? v
            : throw new ToolArgumentException($"L'argument « {name} » est obligatoire.");

    /// <summary>
    /// Missing or JSON null yields null rather than an error. Any other non-string node throws; for
    /// example {"x":5} gives "doit être un texte".
    /// </summary>
    public static string? OptionalString(JsonObject a, string name)
    {
        if (!a.TryGetPropertyValue(name, out var node) || node is null)
            return null;
        return node is JsonValue v && v.TryGetValue<string>(out var s)
            ? s
            : throw new ToolArgumentException($"L'argument « {name} » doit être un texte.");
    }

    /// <summary>
    /// Same contract as OptionalString: absent or null falls back, and a string such as "true" is
    /// rejected rather than parsed.
    /// </summary>
    public static bool OptionalBool(JsonObject a, string name, bool fallback)
    {
        if (!a.TryGetPropertyValue(name, out var node) || node is null)
            return fallback;
        return node is JsonValue v && v.TryGetValue<bool>(out var b)
            ? b
            : throw new ToolArgumentException($"L'argument « {name} » doit être vrai ou faux.");
    }

    /// <summary>
    /// Tries int, then long, then double, and clamps into [min, max] before narrowing. For example,
    /// 5000000000 fails int but succeeds as long and clamps to max. A value of 2.7 reaches the
    /// double branch, is clamped, and the cast truncates it to 2. Numeric strings such as "5" and
    /// arrays fall through to the throw.
    /// </summary>
    public static int OptionalInt(JsonObject a, string name, int fallback, int min, int max)
    {
        if (!a.TryGetPropertyValue(name, out var node) || node is null)
            return fallback;
        if (node is JsonValue v)
        {
            if (v.TryGetValue<int>(out var i))
                return Math.Clamp(i, min, max);
            if (v.TryGetValue<long>(out var l))
                return (int)Math.Clamp(l, min, max);
            if (v.TryGetValue<double>(out var d))
                return (int)Math.Clamp(d, min, max);
        }
        throw new ToolArgumentException($"L'argument « {name} » doit être un nombre entier.");
    }

    /// <summary>
    /// Absent or null gives an empty list; a non-array throws. Every element must be a string, so a
    /// null element or a number inside the array rejects the whole argument.
    /// </summary>
    public static IReadOnlyList<string> StringArray(JsonObject a, string name)
    {
        if (!a.TryGetPropertyValue(name, out var node) || node is null)
            return [];
        if (node is not JsonArray arr)
            throw new ToolArgumentException($"L'argument « {name} » doit être un tableau de textes.");
        var list = new List<string>(arr.Count);
        foreach (var item in arr)
        {
            if (item is JsonValue v && v.TryGetValue<string>(out var s))
                list.Add(s);
            else
                throw new ToolArgumentException($"« {name} » ne doit contenir que des textes.");
        }
        return list;
    }

    /// <summary>
    /// Clone copies the root element out of the parsed document so the returned element stays
    /// usable on its own; malformed JSON throws here at construction time.
    /// </summary>
    public static System.Text.Json.JsonElement Schema(string json)
        => System.Text.Json.JsonDocument.Parse(json).RootElement.Clone();
}

/// <summary>Helpers WMI synchrones — appelés via Task.Run pour ne jamais bloquer la file MCP.</summary>
internal static class Wmi
{
    /// <summary>
    /// Returns one dictionary per WMI object, always holding a key for every requested property, so
    /// callers can index rows without checking. A property that cannot be read becomes null. A
    /// failure of the whole query returns the rows gathered so far, possibly none. The search is
    /// bounded by a 10-second timeout.
    /// </summary>
    public static List<Dictionary<string, object?>> Query(string wql, params string[] props)
    {
        var list = new List<Dictionary<string, object?>>();
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(wql)
            {
                Options = { Timeout = TimeSpan.FromSeconds(10) }
            };
            foreach (System.Management.ManagementBaseObject obj in searcher.Get())
            {
                // Disposes each management object once its properties have been copied into the
                // row.
                using var _ = obj;
                var row = new Dictionary<string, object?>();
                foreach (var p in props)
                {
                    try { row[p] = obj[p]; }
                    catch (System.Management.ManagementException) { row[p] = null; }
                }
                list.Add(row);
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or COMException or UnauthorizedAccessException)
        {
            // Une machine exotique sans WMI : on renvoie ce qu'on a.
        }
        return list;
    }

    /// <summary>
    /// Turns raw WMI values into JSON: strings are trimmed, integer types are widened to long, and
    /// anything else becomes its ToString text. Null stays null, which callers use to test for
    /// absence.
    /// </summary>
    public static JsonNode? Node(object? v) => v switch
    {
        null => null,
        string s => s.Trim(),
        bool b => b,
        uint or int or ushort or short or byte => Convert.ToInt64(v),
        ulong or long => Convert.ToInt64(v),
        _ => v.ToString()
    };
}

// ---------------------------------------------------------------- capteurs

/// <summary>Vue d'ensemble de la machine : OS, CPU, RAM, disques, GPU.</summary>
public sealed class SystemInfoTool : ITool
{
    public string Name => "system.info";
    public string Description => "Infos sur l'ordinateur : système, processeur, mémoire, disques, carte graphique.";
    public RiskLevel Risk => RiskLevel.Low;

    public Task<ToolResult> ExecuteAsync(JsonObject args, ToolContext context, CancellationToken ct)
        => Task.Run(() =>
        {
            // Only the first OS row is used; an empty result becomes an empty dictionary so
            // GetValueOrDefault yields null below.
            var os = Wmi.Query("SELECT Caption, Version, BuildNumber, TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem",
                               "Caption", "Version", "BuildNumber", "TotalVisibleMemorySize", "FreePhysicalMemory").FirstOrDefault()
                     ?? new Dictionary<string, object?>();
            var cpus = Wmi.Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor",
                                 "Name", "NumberOfCores", "NumberOfLogicalProcessors", "MaxClockSpeed");
            var gpus = Wmi.Query("SELECT Name, AdapterRAM, DriverVersion FROM Win32_VideoController",
                                 "Name", "AdapterRAM", "DriverVersion");
            // WMI reports memory in kilobytes; missing values become 0. For example, 16777216 KB
            // divided by 1_048_576 gives 16.0 GB.
            double totalKb = Convert.ToDouble(os.GetValueOrDefault("TotalVisibleMemorySize") ?? 0);
            double freeKb = Convert.ToDouble(os.GetValueOrDefault("FreePhysicalMemory") ?? 0);
            var disks = new JsonArray();
            // Drives that are not ready are skipped because reading their label, format or size
            // throws.
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady))
            {
                // Sizes are bytes divided by 2^30. For example, 536870912000 bytes gives 500.0.
                disks.Add(new JsonObject
                {
                    ["name"] = d.Name,
                    ["label"] = d.VolumeLabel,
                    ["type"] = d.DriveType.ToString(),
                    ["format"] = d.DriveFormat,
                    ["totalGb"] = Math.Round(d.TotalSize / 1_073_741_824.0, 1),
                    ["freeGb"] = Math.Round(d.AvailableFreeSpace / 1_073_741_824.0, 1)
                });
            }
            var r = new JsonObject
            {
                ["machine"] = Environment.MachineName,
                ["os"] = new JsonObject
                {
                    ["name"] = Wmi.Node(os.GetValueOrDefault("Caption")) ?? RuntimeInformation.OSDescription,
                    ["version"] = Wmi.Node(os.GetValueOrDefault("Version")),
                    ["build"] = Wmi.Node(os.GetValueOrDefault("BuildNumber")),
                    ["architecture"] = RuntimeInformation.OSArchitecture.ToString(),
                    ["uptimeHours"] = Math.Round(Environment.TickCount64 / 3_600_000.0, 1)
                },
                ["cpu"] = new JsonArray(cpus.Select(c => (JsonNode?)new JsonObject
                {
                    // Direct indexing is valid because Wmi.Query adds every requested key to each
                    // row.
                    ["name"] = Wmi.Node(c["Name"]),
                    ["cores"] = Wmi.Node(c["NumberOfCores"]),
                    ["threads"] = Wmi.Node(c["NumberOfLogicalProcessors"]),
                    ["maxMhz"] = Wmi.Node(c["MaxClockSpeed"])
                }).ToArray()),
                ["memory"] = new JsonObject { ["totalGb"] = Math.Round(totalKb / 1_048_576.0, 1), ["freeGb"] = Math.Round(freeKb / 1_048_576.0, 1) },
                ["disks"] = disks,
                ["gpu"] = new JsonArray(gpus.Select(g => (JsonNode?)new JsonObject
                {
                    ["name"] = Wmi.Node(g["Name"]),
                    ["driver"] = Wmi.Node(g["DriverVersion"]),
                    ["memoryMb"] = g["AdapterRAM"] is { } ram ? Convert.ToInt64(ram) / 1_048_576 : null
                }).ToArray())
            };

            var sb = new StringBuilder();
            // The text summary reuses the values already placed in r, so text and data agree.
            sb.AppendLine($"{r["os"]!["name"]} ({r["os"]!["architecture"]}), allumé depuis {r["os"]!["uptimeHours"]} h");
            foreach (var c in cpus)
                sb.AppendLine($"Processeur : {Wmi.Node(c["Name"])} — {c["NumberOfCores"]} cœurs / {c["NumberOfLogicalProcessors"]} threads");
            // Uses the same kilobyte values as the memory object, formatted to one decimal.
            sb.AppendLine($"Mémoire : {freeKb / 1_048_576.0:0.0} Go libres sur {totalKb / 1_048_576.0:0.0} Go");
            foreach (var disk in disks)
                sb.AppendLine($"Disque {disk!["name"]} : {disk["freeGb"]} Go libres sur {disk["totalGb"]} Go");
            foreach (var g in gpus)
                sb.AppendLine($"Carte graphique : {Wmi.Node(g["Name"])}");
            return ToolResult.Ok(sb.ToString().TrimEnd(), r);
        }, ct);

    public System.Text.Json.JsonElement InputSchema { get; } =
        Args.Schema("""{"type":"object","properties":{},"additionalProperties":false}""");
}

/// <summary>Températures CPU/GPU/disques et charges, via LibreHardwareMonitor.</summary>
public sealed class HardwareSensorsTool : ITool
{
    public string Name => "hardware.sensors";
    public string Description => "Capteurs : températures, charges (CPU, GPU, mémoire) et ventilateurs. " +
        "Sans droits admin, certaines températures peuvent manquer.";
    public RiskLevel Risk => RiskLevel.Low;

    /// <summary>
    /// The sensor read runs on the thread pool; ct only cancels it before it starts, since the work
    /// itself never checks the token.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonObject args, ToolContext context, CancellationToken ct)
    {
        var work = Task.Run(() =>
        {
            // Enables every hardware group that Collect may walk; the list stays empty for groups
            // the library cannot reach.
            var computer = new Computer
            {
                IsCpuEnabled = true, IsGpuEnabled = true, IsMemoryEnabled = true,
                IsMotherboardEnabled = true, IsStorageEnabled = true, IsBatteryEnabled = true
            };
            var list = new JsonArray();
            try
            {
                // Open must succeed before Hardware is enumerated. Close in finally runs even if
                // Open or a read throws, and that exception then surfaces when work is awaited.
                computer.Open();
                foreach (var hw in computer.Hardware)
                    Collect(hw, list);
            }
            finally
            {
                computer.Close(); // libère la couche kernel système
            }
            return list;
        }, ct);

        // Plafond de 20 s : un pilote capricieux ne doit pas geler l'outil.
        if (await Task.WhenAny(work, Task.Delay(TimeSpan.FromSeconds(20), ct)) != work)
            return ToolResult.Fail("Les capteurs ne répondent pas.");

        // After the timeout check, work has already completed, so this await returns its list or
        // rethrows its exception. If ct fires first, the cancelled delay wins WhenAny and the same
        // failure message is returned. Work abandoned by the timeout keeps running until it
        // finishes.
        var list = await work;
        // An empty list is still reported as success, with an explanatory message.
        if (list.Count == 0)
            return ToolResult.Ok("Aucun capteur lisible sans droits administrateur.", list);

        var sb = new StringBuilder();
        // The text shows at most 40 readings, while the returned data keeps all of them.
        foreach (var item in list.Take(40))
            sb.AppendLine($"{item!["hardware"]} · {item["name"]} : {item["value"]} {item["unit"]}");
        return ToolResult.Ok(sb.ToString().TrimEnd(), list);
    }

    /// <summary>
    /// Depth-first walk: Update refreshes this node's readings before they are read. Sensors with
    /// no value, or of a type other than temperature, load or fan, are dropped. Each sub-hardware
    /// node is then visited the same way.
    /// </summary>
    private static void Collect(IHardware hw, JsonArray list)
    {
        hw.Update();
        foreach (var sensor in hw.Sensors)
        {
            if (sensor.Value is not { } v)
                continue;
            string? unit = sensor.SensorType switch
            {
                SensorType.Temperature => "°C",
                SensorType.Load => "%",
                SensorType.Fan => "tr/min",
                _ => null
            };
            if (unit is null)
                continue;
            list.Add(new JsonObject
            {
                ["hardware"] = hw.Name,
                ["type"] = sensor.SensorType.ToString().ToLowerInvariant(),
                ["name"] = sensor.Name,
                ["value"] = Math.Round(v, 1),
                ["unit"] = unit
            });
        }
        foreach (var sub in hw.SubHardware)
            Collect(sub, list);
    }

    public System.Text.Json.JsonElement InputSchema { get; } =
        Args.Schema("""{"type":"object","properties":{},"additionalProperties":false}""");
}

/// <summary>Processus en cours, triés par mémoire — utile pour « pourquoi ramer ? ».</summary>
public sealed class ProcessListTool : ITool
{
    public string Name => "process.list";
    public string Description => "Liste des programmes en cours (nom, PID, mémoire), les plus gourmands d'abord.";
    public RiskLevel Risk => RiskLevel.Low;

    public Task<ToolResult> ExecuteAsync(JsonObject args, ToolContext context, CancellationToken ct)
    {
        // Defaults to 40 and is clamped to 1..300, matching the schema below.
        int limit = Args.OptionalInt(args, "limit", 40, 1, 300);
        var rows = new List<(string Name, int Id, long Mem)>();
        foreach (var p in Process.GetProcesses())
        {
            // Each Process handle is disposed whether or not its properties could be read.
            using (p)
            {
                try
                {
                    // Reading the name or working set throws if the process has exited or access
                    // is denied; such processes are left out of the count.
                    rows.Add((p.ProcessName, p.Id, p.WorkingSet64));
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                {
                    // Processus tué entre la liste et la lecture, ou droits insuffisants.
                }
            }
        }
        // Sorted by working set, largest first, then cut to the requested limit.
        var top = rows.OrderByDescending(r => r.Mem).Take(limit).ToList();
        var data = new JsonArray(top.Select(r => (JsonNode?)new JsonObject
        {
            ["name"] = r.Name,
            ["pid"] = r.Id,
            ["memoryMb"] = Math.Round(r.Mem / 1_048_576.0, 1)
        }).ToArray());
        // The count covers every readable process, while the text lists at most 15 of the top
        // entries.
        var text = $"{rows.Count} processus. Les plus gourmands :\n" +
            string.Join('\n', top.Take(15).Select(r => $"{r.Name} (PID {r.Id}) — {r.Mem / 1_048_576.0:0} Mo"));
        return Task.FromResult(ToolResult.Ok(text, data));
    }

    public System.Text.Json.JsonElement InputSchema { get; } =
        Args.Schema("""
            {"type":"object","properties":{"limit":{"type":"integer","minimum":1,"maximum":300,"default":40,
             "description":"Nombre maximum de processus"}},"additionalProperties":false}
            """);
}

/// <summary>Appareils branchés sur le PC (clavier, souris, USB, son…), groupés par type.</summary>
public sealed class DevicesListTool : ITool
{
    public string Name => "devices.list";
    public string Description => "Appareils branchés sur l'ordinateur (clavier, souris, clés USB, son, écrans…), groupés par type.";
    public RiskLevel Risk => RiskLevel.Low;

    public Task<ToolResult> ExecuteAsync(JsonObject args, ToolContext context, CancellationToken ct)
        => Task.Run(() =>
        {
            // Rows whose name is null are dropped; an empty name, once trimmed, is still kept.
            var rows = Wmi.Query("SELECT Name, PNPClass, Manufacturer, Status FROM Win32_PnPEntity",
                                 "Name", "PNPClass", "Manufacturer", "Status")
                .Where(r => Wmi.Node(r["Name"]) is not null)
                .ToList();
            // Data keeps every named device, with no cap, while the text below is summarised per
            // class.
            var data = new JsonArray(rows.Select(r => (JsonNode?)new JsonObject
            {
                ["name"] = Wmi.Node(r["Name"]),
                ["class"] = Wmi.Node(r["PNPClass"]),
                ["manufacturer"] = Wmi.Node(r["Manufacturer"]),
                ["status"] = Wmi.Node(r["Status"])
            }).ToArray());

            var sb = new StringBuilder($"{rows.Count} appareils.\n");
            // Un appareil sans classe est rangé dans « Autre » ; les groupes les plus fournis d'abord.
            foreach (var g in rows.GroupBy(r => Wmi.Node(r["PNPClass"])?.ToString() ?? "Autre").OrderByDescending(g => g.Count()))
                sb.AppendLine($"{g.Key} ({g.Count()}) : {string.Join(", ", g.Select(r => Wmi.Node(r["Name"])).Distinct().Take(10))}");
            return ToolResult.Ok(sb.ToString().TrimEnd(), data);
        }, ct);

    public System.Text.Json.JsonElement InputSchema { get; } =
        Args.Schema("""{"type":"object","properties":{},"additionalProperties":false}""");
}
