// Stand-in for LibreHardwareMonitorLib on non-Windows builds: only the members HardwareSensorsTool
// calls. Temperatures and fans come from /sys/class/hwmon, CPU load from /proc/stat, memory load
// from /proc/meminfo. The Is*Enabled flags pick the sources: CPU = CPU load and the CPU's hwmon
// chips, Memory = memory load, Gpu / Storage / Battery = those hwmon chips, Motherboard = the
// other hwmon chips, as sub-hardware of the board.

using System.Globalization;
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// This stub's SensorType has only seven members, in an order of its own, so its numeric values
/// differ from LibreHardwareMonitor's, whose enum also holds types such as Current, Frequency and
/// Flow.
/// </summary>
public enum SensorType
{
    Voltage,
    Clock,
    Temperature,
    Load,
    Fan,
    Power,
    Data
}

/// <summary>
/// ISensor and IHardware here carry only these members; LibreHardwareMonitor's interfaces have
/// more, such as Identifier, Min and Max on a sensor.
/// </summary>
public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    string Name { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }

    /// <summary>Reads this hardware's sensors again (not those of its sub-hardware).</summary>
    void Update();
}

public partial class Computer
{
    private readonly List<IHardware> _hardware = [];

    /// <summary>
    /// Changing these flags after Open has no effect here until Open runs again, whereas
    /// LibreHardwareMonitor's Computer adds or removes that hardware at once while it is open.
    /// </summary>
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware.AsReadOnly();

    public void Open()
    {
        _hardware.Clear();
        var chips = HwmonChips();

        if (IsCpuEnabled)
        {
            var sensors = new List<Sensor> { new("CPU Total", SensorType.Load, CpuLoad()) };
            foreach (var chip in chips.Where(c => c.Kind == ChipKind.Cpu))
                sensors.AddRange(chip.Sensors);
            _hardware.Add(new Hardware(CpuName(), [.. sensors], []));
        }
        if (IsMemoryEnabled)
            _hardware.Add(new Hardware("Memory", [new("Memory", SensorType.Load, MemoryLoad)], []));
        if (IsGpuEnabled)
            AddChips(chips, ChipKind.Gpu);
        if (IsStorageEnabled)
            AddChips(chips, ChipKind.Storage);
        if (IsBatteryEnabled)
            AddChips(chips, ChipKind.Battery);
        if (IsMotherboardEnabled)
        {
            IHardware[] sub = [.. chips.Where(c => c.Kind == ChipKind.Other).Select(c => new Hardware(c.Name, c.Sensors, []))];
            _hardware.Add(new Hardware(Read("/sys/class/dmi/id/board_name") ?? "Motherboard", [], sub));
        }
    }

    public void Close() => _hardware.Clear();

    private void AddChips(List<Chip> chips, ChipKind kind)
    {
        foreach (var chip in chips.Where(c => c.Kind == kind))
            _hardware.Add(new Hardware(chip.Name, chip.Sensors, []));
    }

    // ------------------------------------------------------------ hwmon

    private enum ChipKind { Cpu, Gpu, Storage, Battery, Other }

    private sealed record Chip(string Name, ChipKind Kind, Sensor[] Sensors);

    private static List<Chip> HwmonChips()
    {
        var chips = new List<Chip>();
        const string root = "/sys/class/hwmon";
        if (!Directory.Exists(root))
            return chips;
        foreach (var dir in Directory.EnumerateDirectories(root).Order(StringComparer.Ordinal))
        {
            string chip = Read(dir + "/name") ?? Path.GetFileName(dir);
            ChipKind kind = chip switch
            {
                "coretemp" or "k10temp" or "zenpower" or "cpu_thermal" => ChipKind.Cpu,
                "amdgpu" or "radeon" or "nouveau" or "i915" or "xe" => ChipKind.Gpu,
                "nvme" or "drivetemp" => ChipKind.Storage,
                _ when chip.StartsWith("BAT", StringComparison.OrdinalIgnoreCase) || chip == "battery" => ChipKind.Battery,
                _ => ChipKind.Other
            };

            var sensors = new List<(int Index, Sensor Sensor)>();
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                var m = SensorFile().Match(Path.GetFileName(file));
                if (!m.Success)
                    continue;
                int index = int.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture);
                string prefix = $"{dir}/{m.Groups["kind"].Value}{index}";
                Sensor sensor = m.Groups["kind"].Value == "temp"
                    ? new(Read(prefix + "_label") ?? $"Temperature #{index}", SensorType.Temperature,
                          () => ReadNumber(file) / 1000f) // millidegrees
                    : new(Read(prefix + "_label") ?? $"Fan #{index}", SensorType.Fan,
                          () => ReadNumber(file));         // rpm
                sensors.Add((index, sensor));
            }
            // A disk's or card's model says more than the driver's chip name.
            string name = Read(dir + "/device/model") ?? chip;
            chips.Add(new Chip(name, kind, [.. sensors.OrderBy(s => s.Sensor.SensorType).ThenBy(s => s.Index).Select(s => s.Sensor)]));
        }
        return chips;
    }

    [GeneratedRegex(@"^(?<kind>temp|fan)(?<n>\d+)_input$")]
    private static partial Regex SensorFile();

    // ------------------------------------------------------------ CPU and memory

    private static string CpuName()
    {
        foreach (var line in (Read("/proc/cpuinfo") ?? "").Split('\n'))
        {
            var parts = line.Split(':', 2);
            if (parts.Length == 2 && parts[0].Trim() == "model name")
                return parts[1].Trim();
        }
        return "CPU";
    }

    /// <summary>
    /// Busy share of CPU time between two updates, from the "cpu" line of /proc/stat; the first
    /// update measures since boot.
    /// </summary>
    private static Func<float?> CpuLoad()
    {
        long lastIdle = 0, lastTotal = 0;
        float? last = null;
        return () =>
        {
            string? line = (Read("/proc/stat") ?? "").Split('\n').FirstOrDefault(l => l.StartsWith("cpu ", StringComparison.Ordinal));
            if (line is null)
                return null;
            // user nice system idle iowait irq softirq steal (guest time is already counted in user).
            long[] ticks = [.. line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8)
                                   .Select(t => long.Parse(t, CultureInfo.InvariantCulture))];
            long idle = ticks[3] + (ticks.Length > 4 ? ticks[4] : 0);
            long total = ticks.Sum();
            long dIdle = idle - lastIdle, dTotal = total - lastTotal;
            lastIdle = idle;
            lastTotal = total;
            // Two updates within one clock tick: keep the previous reading.
            if (dTotal > 0)
                last = (float)Math.Clamp(100.0 * (dTotal - dIdle) / dTotal, 0, 100);
            return last;
        };
    }

    private static float? MemoryLoad()
    {
        double? total = null, available = null;
        foreach (var line in (Read("/proc/meminfo") ?? "").Split('\n'))
        {
            var parts = line.Split(':', 2);
            if (parts.Length != 2 || !double.TryParse(parts[1].Trim().Split(' ')[0], CultureInfo.InvariantCulture, out var kb))
                continue;
            if (parts[0] == "MemTotal") total = kb;
            else if (parts[0] == "MemAvailable") available = kb;
        }
        return total > 0 && available is not null ? (float)(100 * (1 - available.Value / total.Value)) : null;
    }

    // ------------------------------------------------------------ helpers

    private static string? Read(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null; // some sensors answer EIO or ENODATA when they have no reading
        }
    }

    private static float? ReadNumber(string path)
        => long.TryParse(Read(path), CultureInfo.InvariantCulture, out var v) ? v : null;
}

internal sealed class Sensor(string name, SensorType type, Func<float?> read) : ISensor
{
    public string Name => name;
    public SensorType SensorType => type;
    public float? Value { get; private set; }

    internal void Update() => Value = read();
}

internal sealed class Hardware(string name, Sensor[] sensors, IHardware[] subHardware) : IHardware
{
    public string Name => name;
    public ISensor[] Sensors => [.. sensors];
    public IHardware[] SubHardware => subHardware;

    public void Update()
    {
        foreach (var sensor in sensors)
            sensor.Update();
    }
}
