/*
 * Turns one approval-queue JSON node into a bindable row. Fixed fields are read once in the
 * constructor. Remaining is a countdown string that Tick recomputes from the current UTC time, and
 * the constructor calls Tick so the row has a value before first display.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolreRa.App.Admin;

/// <summary>
/// Vue d'une ligne de la file d'approbation, avec le décompte recalculé à
/// chaque appel de <see cref="Tick"/>.
/// </summary>
public sealed partial class ApprovalItem : ObservableObject
{
    public ApprovalItem(JsonNode n)
    {
        // Only id and expiresAt are dereferenced with !, so a node missing either throws; Summary
        // falls back to Tool.
        Id = n["id"]!.GetValue<string>();
        Tool = n["tool"]?.GetValue<string>() ?? "?";
        Summary = n["summary"]?.GetValue<string>() ?? Tool;
        Profile = n["profile"]?.GetValue<string>() ?? "?";
        Origin = n["origin"]?.GetValue<string>() ?? "?";
        ExpiresAt = n["expiresAt"]!.GetValue<DateTimeOffset>();
        Arguments = n["arguments"]?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? "{}";
        Tick();
    }

    public string Id { get; }
    public string Tool { get; }
    public string Summary { get; }
    public string Profile { get; }
    public string Origin { get; }
    public string Arguments { get; }
    public DateTimeOffset ExpiresAt { get; }
    public string Glyph => Brushes.ToolGlyph(Tool);
    [ObservableProperty] private string remaining = "";

    public void Tick()
    {
        var left = ExpiresAt - DateTimeOffset.UtcNow;
        // Example: 125.4 s left gives "2 min 05 s", 45 s gives "45 s", and zero or negative gives
        // "expirée".
        Remaining = left <= TimeSpan.Zero ? "expirée" : left.TotalMinutes >= 1
            ? $"{(int)left.TotalMinutes} min {left.Seconds:00} s"
            : $"{left.Seconds} s";
    }
}
