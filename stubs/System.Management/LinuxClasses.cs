// Stand-in for System.Management (WMI) on non-Windows builds: the WMI classes the tools query
// (Win32_OperatingSystem, Win32_Processor, Win32_VideoController, Win32_PnPEntity), with the
// properties they read, answered from /proc, /etc/os-release and /sys.

using System.Globalization;

namespace System.Management;

internal sealed record WmiClass(string[] Properties, Func<IEnumerable<Dictionary<string, object?>>> Rows);

internal static class LinuxClasses
{
    /// <summary>
    /// Only these four classes, each with just the listed properties, are answered here, whereas
    /// WMI exposes many more classes and more properties on each.
    /// </summary>
    public static readonly Dictionary<string, WmiClass> All = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Win32_OperatingSystem"] = new(["Caption", "Version", "BuildNumber", "TotalVisibleMemorySize", "FreePhysicalMemory"], OperatingSystemRows),
        ["Win32_Processor"] = new(["Name", "NumberOfCores", "NumberOfLogicalProcessors", "MaxClockSpeed"], ProcessorRows),
        ["Win32_VideoController"] = new(["Name", "AdapterRAM", "DriverVersion"], VideoControllerRows),
        ["Win32_PnPEntity"] = new(["Name", "PNPClass", "Manufacturer", "Status"], PnPEntityRows),
    };

    // ------------------------------------------------------------ Win32_OperatingSystem

    private static IEnumerable<Dictionary<string, object?>> OperatingSystemRows()
    {
        var release = new Dictionary<string, string>();
        string? osRelease = Read("/etc/os-release") ?? Read("/usr/lib/os-release");
        foreach (var line in (osRelease ?? "").Split('\n'))
        {
            int eq = line.IndexOf('=');
            if (eq > 0)
                release[line[..eq].Trim()] = line[(eq + 1)..].Trim().Trim('"', '\'');
        }
        var mem = MemInfo();
        // "#1 SMP PREEMPT_DYNAMIC ..." : the kernel's build counter.
        string? build = Read("/proc/sys/kernel/version")?.Split(' ')[0].TrimStart('#');

        // Version here is the Linux kernel release string, not a Windows version number as WMI
        // gives.
        yield return new()
        {
            ["Caption"] = release.GetValueOrDefault("PRETTY_NAME") ?? release.GetValueOrDefault("NAME") ?? "Linux",
            ["Version"] = Read("/proc/sys/kernel/osrelease"),
            ["BuildNumber"] = build,
            ["TotalVisibleMemorySize"] = mem.TryGetValue("MemTotal", out var total) ? total : null,
            ["FreePhysicalMemory"] = mem.TryGetValue("MemAvailable", out var free) ? free : null,
        };
    }

    /// <summary>/proc/meminfo values, in kB.</summary>
    internal static Dictionary<string, ulong> MemInfo()
    {
        var values = new Dictionary<string, ulong>();
        foreach (var line in (Read("/proc/meminfo") ?? "").Split('\n'))
        {
            var parts = line.Split(':', 2);
            if (parts.Length == 2 && ulong.TryParse(parts[1].Trim().Split(' ')[0], out var kb))
                values[parts[0].Trim()] = kb;
        }
        return values;
    }

    // ------------------------------------------------------------ Win32_Processor

    private static IEnumerable<Dictionary<string, object?>> ProcessorRows()
    {
        // One block of "key : value" lines per logical processor.
        var logical = new List<(string Package, string Core, Dictionary<string, string> Info, int Number)>();
        foreach (var block in (Read("/proc/cpuinfo") ?? "").Split("\n\n"))
        {
            var info = new Dictionary<string, string>();
            foreach (var line in block.Split('\n'))
            {
                var parts = line.Split(':', 2);
                if (parts.Length == 2)
                    info[parts[0].Trim()] = parts[1].Trim();
            }
            if (!info.TryGetValue("processor", out var p) || !int.TryParse(p, out int n))
                continue;
            string topology = $"/sys/devices/system/cpu/cpu{n}/topology/";
            string package = Read(topology + "physical_package_id") ?? info.GetValueOrDefault("physical id") ?? "0";
            string core = Read(topology + "core_id") ?? info.GetValueOrDefault("core id") ?? p;
            logical.Add((package, core, info, n));
        }

        foreach (var group in logical.GroupBy(l => l.Package))
        {
            var first = group.First();
            uint? maxMhz = null;
            // Without a cpufreq maximum, the fallback takes cpuinfo's "cpu MHz", the current clock
            // of the first logical processor, so MaxClockSpeed can be lower than the rated maximum
            // WMI reports.
            if (ulong.TryParse(Read($"/sys/devices/system/cpu/cpu{first.Number}/cpufreq/cpuinfo_max_freq"), out var khz))
                maxMhz = (uint)(khz / 1000);
            else if (double.TryParse(first.Info.GetValueOrDefault("cpu MHz"), NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz))
                maxMhz = (uint)Math.Round(mhz);

            yield return new()
            {
                ["Name"] = first.Info.GetValueOrDefault("model name"),
                ["NumberOfCores"] = (uint)group.Select(l => l.Core).Distinct().Count(),
                ["NumberOfLogicalProcessors"] = (uint)group.Count(),
                ["MaxClockSpeed"] = maxMhz,
            };
        }
    }

    // ------------------------------------------------------------ Win32_VideoController

    private static IEnumerable<Dictionary<string, object?>> VideoControllerRows()
    {
        foreach (var card in Entries("/sys/class/drm"))
        {
            // card0, card1... (card0-HDMI-A-1 and the like are connectors).
            string name = Path.GetFileName(card);
            if (!name.StartsWith("card", StringComparison.Ordinal) || !name[4..].All(char.IsAsciiDigit) || name.Length == 4)
                continue;
            string device = card + "/device";
            string? vendorId = Read(device + "/vendor");
            string? deviceId = Read(device + "/device");
            string? driver = LinkName(device + "/driver");

            uint? ram = null;
            if (ulong.TryParse(Read(device + "/mem_info_vram_total"), out var vram)) // amdgpu
                ram = (uint)Math.Min(vram, uint.MaxValue); // uint32 in WMI, capped at 4 GB as there
            // Drivers built into the kernel carry the kernel's version.
            string? version = driver is null ? null
                : $"{driver} {Read($"/sys/module/{driver}/version") ?? Read("/proc/sys/kernel/osrelease")}";

            // DriverVersion here is the driver's name followed by its module or kernel version,
            // where WMI gives a bare dotted version number.
            yield return new()
            {
                ["Name"] = PciIds.Device(vendorId, deviceId)
                           ?? (vendorId is null ? driver ?? name : $"Display adapter [{Hex(vendorId)}:{Hex(deviceId)}]"),
                ["AdapterRAM"] = ram,
                ["DriverVersion"] = version,
            };
        }
    }

    // ------------------------------------------------------------ Win32_PnPEntity

    private static IEnumerable<Dictionary<string, object?>> PnPEntityRows()
    {
        // Status is always "OK" here, whereas WMI reports each device's actual state, such as
        // "Error" or "Degraded".
        static Dictionary<string, object?> Row(string? name, string pnpClass, string? manufacturer) => new()
        {
            ["Name"] = name,
            ["PNPClass"] = pnpClass,
            ["Manufacturer"] = manufacturer,
            ["Status"] = "OK",
        };

        foreach (var dev in Entries("/sys/bus/pci/devices"))
        {
            string? vendorId = Read(dev + "/vendor");
            string? deviceId = Read(dev + "/device");
            string pnpClass = PciClass(Read(dev + "/class"));
            yield return Row(PciIds.Device(vendorId, deviceId) ?? $"PCI {pnpClass} device [{Hex(vendorId)}:{Hex(deviceId)}]",
                             pnpClass, PciIds.Vendor(vendorId) ?? Hex(vendorId));
        }

        foreach (var dev in Entries("/sys/bus/usb/devices"))
        {
            // "1-1:1.0" and the like are interfaces of a device already listed.
            if (Path.GetFileName(dev).Contains(':'))
                continue;
            string? vendorId = Read(dev + "/idVendor");
            yield return Row(Read(dev + "/product") ?? $"USB device [{vendorId}:{Read(dev + "/idProduct")}]",
                             "USB", Read(dev + "/manufacturer") ?? vendorId);
        }

        foreach (var dev in Entries("/sys/class/input"))
        {
            // input0, input1... (event0, mouse0, js0 are their handlers).
            if (!Path.GetFileName(dev).StartsWith("input", StringComparison.Ordinal))
                continue;
            string pnpClass;
            if (Entries(dev).Any(e => Path.GetFileName(e).StartsWith("mouse", StringComparison.Ordinal)))
                pnpClass = "Mouse";
            else if (ulong.TryParse(Read(dev + "/capabilities/ev")?.Split(' ')[^1], NumberStyles.HexNumber, null, out var ev)
                     && (ev & (1UL << 0x14)) != 0) // EV_REP: key auto-repeat, which keyboards have
                pnpClass = "Keyboard";
            else
                pnpClass = "HIDClass";
            yield return Row(Read(dev + "/name"), pnpClass, null);
        }

        foreach (var block in Entries("/sys/block"))
        {
            // Disks have a device behind them; loop, ram and zram devices do not.
            if (!Directory.Exists(block + "/device"))
                continue;
            string? vendor = Read(block + "/device/vendor"); // "ATA", or a PCI vendor id for virtio and NVMe
            yield return Row(Read(block + "/device/model") ?? Path.GetFileName(block), "DiskDrive", PciIds.Vendor(vendor) ?? Hex(vendor));
        }

        foreach (var net in Entries("/sys/class/net"))
        {
            string name = Path.GetFileName(net);
            if (name == "lo")
                continue;
            // Name is the interface name and Manufacturer the driver name here, where WMI gives
            // the adapter's product and maker names.
            yield return Row(name, "Net", LinkName(net + "/device/driver"));
        }
    }

    /// <summary>The device class of a PCI class code ("0x030000": base class, subclass, interface).</summary>
    private static string PciClass(string? classCode)
    {
        if (classCode is null || !int.TryParse(classCode.Replace("0x", ""), NumberStyles.HexNumber, null, out int code))
            return "System";
        int baseClass = code >> 16, subClass = (code >> 8) & 0xff;
        return (baseClass, subClass) switch
        {
            (0x01, 0x01 or 0x06) => "HDC",   // IDE, SATA
            (0x01, _) => "SCSIAdapter",      // SCSI, RAID, NVMe and other storage
            (0x02, _) => "Net",
            (0x03, _) => "Display",
            (0x04, _) => "MEDIA",
            (0x0b, _) => "Processor",
            (0x0c, 0x00) => "1394",
            (0x0c, 0x03) => "USB",
            (0x0d, 0x11) => "Bluetooth",
            _ => "System",                   // bridges, memory controllers, SMBus, unassigned
        };
    }

    // ------------------------------------------------------------ helpers

    /// <summary>The trimmed content of a file, or null when it is missing or unreadable.</summary>
    internal static string? Read(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static IEnumerable<string> Entries(string dir)
        => Directory.Exists(dir) ? Directory.EnumerateFileSystemEntries(dir).Order(StringComparer.Ordinal) : [];

    /// <summary>The last segment of a symbolic link's target (e.g. the driver name), or null.</summary>
    private static string? LinkName(string link)
        => new FileInfo(link).LinkTarget is { } target ? Path.GetFileName(target) : null;

    private static string? Hex(string? id) => id?.Replace("0x", "");
}

/// <summary>Vendor and device names from the pci.ids database, when the machine has one.</summary>
internal static class PciIds
{
    private static readonly Lazy<Dictionary<string, (string Name, Dictionary<string, string> Devices)>> Table = new(Load);

    public static string? Vendor(string? vendorId)
        => vendorId is not null && Table.Value.TryGetValue(Key(vendorId), out var v) ? v.Name : null;

    public static string? Device(string? vendorId, string? deviceId)
        => vendorId is not null && deviceId is not null && Table.Value.TryGetValue(Key(vendorId), out var v)
           && v.Devices.TryGetValue(Key(deviceId), out var name) ? name : null;

    private static string Key(string id) => id.Replace("0x", "").ToLowerInvariant();

    private static Dictionary<string, (string, Dictionary<string, string>)> Load()
    {
        var table = new Dictionary<string, (string, Dictionary<string, string>)>();
        string? path = new[] { "/usr/share/misc/pci.ids", "/usr/share/hwdata/pci.ids", "/usr/share/pci.ids" }.FirstOrDefault(File.Exists);
        if (path is null)
            return table;
        // "vvvv  Vendor", then "\tdddd  Device" lines, "\t\t" subsystems; the "C " class list ends the ids.
        Dictionary<string, string>? devices = null;
        foreach (var line in File.ReadLines(path))
        {
            if (line.StartsWith("C ", StringComparison.Ordinal))
                break;
            if (line.Length < 6 || line.StartsWith('#') || line.StartsWith("\t\t", StringComparison.Ordinal))
                continue;
            if (line[0] != '\t')
            {
                devices = [];
                table[line[..4].ToLowerInvariant()] = (line[4..].Trim(), devices);
            }
            else if (devices is not null && line.Length > 5)
            {
                devices[line.Substring(1, 4).ToLowerInvariant()] = line[5..].Trim();
            }
        }
        return table;
    }
}
