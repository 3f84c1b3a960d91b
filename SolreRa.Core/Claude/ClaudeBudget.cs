using System.Text.Json;
using SolreRa.Core.Configuration;

namespace SolreRa.Core.Claude;

public sealed record ClaudeSpend(DateTimeOffset At, string Source, decimal CostUsd, string Summary);

public sealed class ClaudeLedger
{
    public string Month { get; set; } = "";
    public decimal SpentUsd { get; set; }
    public List<ClaudeSpend> Entries { get; set; } = new();
}

public sealed record ClaudeBudgetStatus(string Month, decimal SpentEur, decimal LimitEur, decimal RemainingEur,
    int Percent, bool Exhausted, string Label);

/// <summary>Monthly spend meter for Claude Code with a hard EUR ceiling. Convert with the
/// rate in settings; month rolls over automatically.</summary>
public sealed class ClaudeBudget
{
    private readonly string _path;
    private readonly Func<HostSettings> _settings;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();

    public ClaudeBudget(Func<HostSettings> settings, string? path = null, Func<DateTimeOffset>? now = null)
    {
        _settings = settings;
        _path = path ?? HostPaths.ClaudeUsage;
        _now = now ?? (() => DateTimeOffset.Now);
    }

    private string CurrentMonth => _now().ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    private ClaudeLedger Load()
    {
        ClaudeLedger? l = null;
        if (File.Exists(_path))
        {
            try { l = JsonSerializer.Deserialize<ClaudeLedger>(File.ReadAllText(_path), Json.Options); }
            catch (JsonException) { /* corrupt ⇒ fresh */ }
        }
        l ??= new ClaudeLedger();
        if (l.Month != CurrentMonth) l = new ClaudeLedger { Month = CurrentMonth };
        return l;
    }

    private decimal Rate => _settings().UsdPerEur > 0 ? _settings().UsdPerEur : 1.08m;
    public decimal LimitUsd => _settings().ClaudeMonthlyLimitEur * Rate;

    public decimal RemainingUsd()
    {
        lock (_gate) return Math.Max(0, LimitUsd - Load().SpentUsd);
    }

    /// <summary>True if a new task may start. `minimumUsd` is a floor a caller wants available
    /// before starting.</summary>
    public bool CanSpend(decimal minimumUsd = 0.02m) => RemainingUsd() >= minimumUsd;

    public void Record(decimal costUsd, string source, string summary)
    {
        if (costUsd <= 0) return;
        lock (_gate)
        {
            var l = Load();
            l.SpentUsd += costUsd;
            l.Entries.Add(new ClaudeSpend(_now(), source, Math.Round(costUsd, 4),
                summary.Length > 120 ? summary[..120] + "…" : summary));
            if (l.Entries.Count > 300) l.Entries.RemoveRange(0, l.Entries.Count - 300);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(l, Json.Options));
            File.Move(tmp, _path, true);
        }
    }

    public IReadOnlyList<ClaudeSpend> Recent(int count = 20)
    {
        lock (_gate) return Load().Entries.AsEnumerable().Reverse().Take(count).ToList();
    }

    public ClaudeBudgetStatus Status()
    {
        lock (_gate)
        {
            var l = Load();
            var s = _settings();
            var spentEur = Math.Round(l.SpentUsd / Rate, 2);
            var limit = s.ClaudeMonthlyLimitEur;
            var remaining = Math.Max(0, Math.Round(limit - spentEur, 2));
            var pct = limit <= 0 ? 100 : (int)Math.Min(100, Math.Round(spentEur / limit * 100));
            var fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
            var label = $"{spentEur.ToString("0.00", fr)} € utilisés sur {limit.ToString("0", fr)} € ce mois-ci";
            return new ClaudeBudgetStatus(l.Month, spentEur, limit, remaining, pct, remaining <= 0.02m, label);
        }
    }
}
