/*
 * Flattens one audit JSON node into display-ready strings, all computed once in the constructor.
 * Meta, DetailVisibility and DecisionBrush are evaluated on each read. Missing fields become "?"
 * or empty defaults, so a sparse node still builds a row.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace SolreRa.App.Admin;

/// <summary>
/// Vue d'une ligne de l'audit, avec les champs calculés que le template
/// de la liste ne peut pas produire en `x:Bind` XAML pur (format horaire,
/// titre reconstitué, couleur du résultat, visibilité du détail).
/// </summary>
public sealed class AuditRow
{
    public AuditRow(JsonNode n)
    {
        // Without a timestamp, DateTimeOffset.MinValue is used before the conversion to local
        // time.
        var timestamp = n["timestamp"]?.GetValue<DateTimeOffset>() ?? DateTimeOffset.MinValue;
        Time = timestamp.ToLocalTime().ToString("dd/MM HH:mm:ss");
        Tool = n["tool"]?.GetValue<string>() ?? "?";
        Decision = n["decision"]?.GetValue<string>() ?? "?";
        Origin = n["origin"]?.GetValue<string>() ?? "?";
        Profile = n["profile"]?.GetValue<string>() ?? "?";
        Duration = $"{n["durationMs"]?.GetValue<long>() ?? 0} ms";
        var code = n["exitCode"]?.GetValue<int?>();
        // An absent or null exit code leaves ExitCode empty, which also drops its segment from
        // Meta.
        ExitCode = code is null ? "" : $"code {code}";
        Detail = n["detail"]?.GetValue<string>() ?? "";
        Arguments = n["arguments"]?.ToJsonString() ?? "";
        // Arguments are appended only when they have content. Past 120 characters (for example
        // 300), they are cut to the first 120 plus an ellipsis.
        Title = Tool + (Arguments is "" or "{}" or "null" ? ""
            : "  " + (Arguments.Length > 120 ? Arguments[..120] + "…" : Arguments));
    }

    public string Time { get; }
    public string Tool { get; }
    public string Decision { get; }
    public string Origin { get; }
    public string Profile { get; }
    public string Duration { get; }
    public string ExitCode { get; }
    public string Detail { get; }
    public string Arguments { get; }
    public string Title { get; }
    public string Meta => $"{Origin} · {Profile} · {Duration}{(ExitCode.Length > 0 ? " · " + ExitCode : "")}";
    public Visibility DetailVisibility => Detail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Prefixes are tested in order: "refus" gives red, "erreur" or "annul" gives yellow, and
    /// anything else, including "?", gives green.
    /// </summary>
    public Brush DecisionBrush => Decision switch
    {
        var d when d.StartsWith("refus") => Brushes.Get("MhRedBrush"),
        var d when d.StartsWith("erreur") || d.StartsWith("annul") => Brushes.Get("MhYellowBrush"),
        _ => Brushes.Get("MhGreenBrush"),
    };
}
