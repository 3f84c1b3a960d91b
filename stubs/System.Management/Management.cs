// Stand-in for System.Management (WMI) on non-Windows builds: ManagementObjectSearcher runs a
// minimal WQL query (SELECT a, b | * FROM Class) against the classes the tools query, answered
// from Linux sources by LinuxClasses.cs. An unknown class or property, or any other query form,
// throws ManagementException, as WMI does for an invalid query.

using System.Collections;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementException : Exception
{
    public ManagementException(string message) : base(message) { }
}

public class EnumerationOptions
{
    // Kept for the callers' initializers; the Linux sources answer at once.
    public TimeSpan Timeout { get; set; } = TimeSpan.MaxValue;
}

public class ManagementBaseObject : IDisposable
{
    private readonly Dictionary<string, object?> _properties;

    internal ManagementBaseObject(Dictionary<string, object?> properties) => _properties = properties;

    public object? this[string propertyName]
        => _properties.TryGetValue(propertyName, out var value)
            ? value
            : throw new ManagementException("Not found");

    public void Dispose() { }
}

public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
{
    private readonly List<ManagementBaseObject> _objects;

    internal ManagementObjectCollection(List<ManagementBaseObject> objects) => _objects = objects;

    public IEnumerator<ManagementBaseObject> GetEnumerator() => _objects.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose() { }
}

public partial class ManagementObjectSearcher : IDisposable
{
    private readonly string _query;

    public ManagementObjectSearcher(string queryString) => _query = queryString;

    public EnumerationOptions Options { get; set; } = new();

    public ManagementObjectCollection Get()
    {
        var match = Wql().Match(_query);
        if (!match.Success)
            throw new ManagementException("Invalid query");

        string className = match.Groups["class"].Value;
        if (!LinuxClasses.All.TryGetValue(className, out var wmiClass))
            throw new ManagementException("Invalid class");

        // The selected names, spelled as the class spells them; an unknown one is an invalid query.
        string selection = match.Groups["props"].Value.Trim();
        List<string> selected;
        if (selection == "*")
        {
            selected = [.. wmiClass.Properties];
        }
        else
        {
            selected = [];
            foreach (var name in selection.Split(',', StringSplitOptions.TrimEntries))
            {
                string? known = wmiClass.Properties.FirstOrDefault(p => p.Equals(name, StringComparison.OrdinalIgnoreCase));
                selected.Add(known ?? throw new ManagementException("Invalid query"));
            }
        }

        var objects = new List<ManagementBaseObject>();
        foreach (var row in wmiClass.Rows())
        {
            var properties = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in selected)
                properties[name] = row.GetValueOrDefault(name);
            objects.Add(new ManagementBaseObject(properties));
        }
        return new ManagementObjectCollection(objects);
    }

    public void Dispose() { }

    [GeneratedRegex(@"^\s*SELECT\s+(?<props>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<class>\w+)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Wql();
}
