// Stand-in for WMI (System.Management) where Windows is not: the members that LandaNex's
// DeviceWatcher and IxritixDeviceLocator use, answering the WQL forms they send from an
// inventory file (JSON) instead of the machine's devices. The file's path comes from the
// environment variable LANDANEX_WMI_INVENTORY, by default wmi-inventory.json in the working folder:
//   { "instances":    [ { "class": "Win32_PnPEntity", "properties": { "Name": "...", ... },
//                         "deviceProperties": { "DEVPKEY_Device_ContainerId": "{...}" } } ],
//     "associations": [ { "class": "Win32_DiskDriveToDiskPartition",
//                         "ends": [ "Win32_DiskDrive.DeviceID='...'", "Win32_DiskPartition.DeviceID='...'" ] } ] }
using System.Collections;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

/// <summary>A WMI instance, or a method's parameters or result: named values.</summary>
public class ManagementBaseObject : IDisposable
{
    private readonly Dictionary<string, object?> _values;

    internal ManagementBaseObject(Dictionary<string, object?> values) => _values = values;

    public object? this[string propertyName]
    {
        // A name the object doesn't hold reads as null here, unlike System.Management, whose
        // indexer throws a ManagementException (Not found).
        get => _values.TryGetValue(propertyName, out object? value) ? value : null;
        set => _values[propertyName] = value;
    }

    public void Dispose() { }
}

/// <summary>An instance of a WMI class.</summary>
public class ManagementObject : ManagementBaseObject
{
    private readonly Dictionary<string, string> _deviceProperties;

    internal ManagementObject(Dictionary<string, object?> values, Dictionary<string, string> deviceProperties)
        : base(values) => _deviceProperties = deviceProperties;

    /// <summary>
    /// Only GetDeviceProperties exists here, and it gets an empty parameter object for the caller
    /// to fill. System.Management builds the parameters from the class's method definition and
    /// reports an unknown method with a ManagementException rather than NotSupportedException.
    /// </summary>
    public ManagementBaseObject GetMethodParameters(string methodName) =>
        methodName == "GetDeviceProperties"
            ? new ManagementBaseObject(new Dictionary<string, object?>())
            : throw new NotSupportedException($"WMI stand-in: no method {methodName}");

    /// <summary>GetDeviceProperties: a row (KeyName, Data) for each requested key the device has.</summary>
    public ManagementBaseObject? InvokeMethod(string methodName, ManagementBaseObject inParameters, object? options)
    {
        GetMethodParameters(methodName);
        var keys = inParameters["devicePropertyKeys"] as string[] ?? Array.Empty<string>();
        ManagementBaseObject[] rows = keys
            .Where(_deviceProperties.ContainsKey)
            .Select(k => new ManagementBaseObject(new Dictionary<string, object?> { ["KeyName"] = k, ["Data"] = _deviceProperties[k] }))
            .ToArray();
        return new ManagementBaseObject(new Dictionary<string, object?> { ["deviceProperties"] = rows });
    }
}

public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
{
    private readonly List<ManagementObject> _items;

    internal ManagementObjectCollection(List<ManagementObject> items) => _items = items;

    public IEnumerator<ManagementBaseObject> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

/// <summary>Runs a data query: SELECT … FROM … [WHERE …] or ASSOCIATORS OF {…} WHERE AssocClass = ….</summary>
public class ManagementObjectSearcher : IDisposable
{
    private readonly string _query;

    public ManagementObjectSearcher(string queryString) => _query = queryString;

    public ManagementObjectCollection Get() => new(Inventory.Query(_query));

    public void Dispose() { }
}

public class WqlEventQuery
{
    public WqlEventQuery(string queryOrEventClassName) => QueryString = queryOrEventClassName;

    public string QueryString { get; }
}

/// <summary>
/// Carries nothing, unlike System.Management's EventArrivedEventArgs, whose NewEvent holds the
/// event object with its TargetInstance.
/// </summary>
public class EventArrivedEventArgs : EventArgs
{
}

public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

/// <summary>
/// __InstanceCreationEvent / __InstanceDeletionEvent WITHIN n WHERE TargetInstance ISA … AND …:
/// reads the inventory again every n seconds and raises an event for each instance that came or went.
/// </summary>
public class ManagementEventWatcher : IDisposable
{
    private static readonly Regex EventQuery = new(
        @"^\s*SELECT\s+\*\s+FROM\s+__Instance(Creation|Deletion)Event\s+WITHIN\s+(\d+(?:\.\d+)?)\s+WHERE\s+TargetInstance\s+ISA\s+'(\w+)'(?:\s+AND\s+(.+))?$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    private readonly bool _creation;
    private readonly TimeSpan _within;
    private readonly string _select;
    private readonly object _lock = new();
    private HashSet<string>? _seen;
    private Timer? _timer;

    public ManagementEventWatcher(WqlEventQuery query)
    {
        Match m = EventQuery.Match(query.QueryString);
        if (!m.Success)
            throw new NotSupportedException("WMI stand-in: unsupported event query: " + query.QueryString);
        _creation = m.Groups[1].Value.Equals("Creation", StringComparison.OrdinalIgnoreCase);
        _within = TimeSpan.FromSeconds(double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
        _select = $"SELECT * FROM {m.Groups[3].Value}" +
                  (m.Groups[4].Success ? " WHERE " + Regex.Replace(m.Groups[4].Value, @"TargetInstance\.", "", RegexOptions.IgnoreCase) : "");
        Inventory.Query(_select);   // a malformed condition fails here, as WMI fails at Start
    }

    public event EventArrivedEventHandler? EventArrived;

    public void Start()
    {
        lock (_lock)
        {
            _seen = Snapshot();
            _timer = new Timer(_ => Poll(), null, _within, _within);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    private HashSet<string> Snapshot() => new(Inventory.Query(_select).Select(Inventory.Identity));

    private void Poll()
    {
        int events;
        lock (_lock)
        {
            if (_timer is null || _seen is null) return;
            HashSet<string> now;
            try { now = Snapshot(); }
            catch (Exception) { return; }   // a half-written inventory is read again next time
            events = (_creation ? now.Except(_seen) : _seen.Except(now)).Count();
            _seen = now;
        }
        for (int i = 0; i < events; i++)
            EventArrived?.Invoke(this, new EventArrivedEventArgs());
    }
}

/// <summary>The inventory file and the WQL evaluation over it.</summary>
internal static class Inventory
{
    private static readonly Regex Select = new(
        @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex Associators = new(
        @"^\s*ASSOCIATORS\s+OF\s+\{(\w+)\.(\w+)='(.*)'\}\s+WHERE\s+AssocClass\s*=\s*(\w+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex Condition = new(
        @"^\s*(\w+)\s*(=|LIKE)\s*(?:'([^']*)'|([^\s']+))\s*$", RegexOptions.IgnoreCase);
    private static readonly Regex ObjectPath = new(@"^(\w+)\.(\w+)='(.*)'$");

    private static string FilePath =>
        Environment.GetEnvironmentVariable("LANDANEX_WMI_INVENTORY") is { Length: > 0 } path ? path : "wmi-inventory.json";

    public static List<ManagementObject> Query(string wql)
    {
        Match select = Select.Match(wql);
        if (select.Success)
        {
            var conditions = select.Groups[3].Success
                ? Regex.Split(select.Groups[3].Value, @"\s+AND\s+(?=(?:[^']*'[^']*')*[^']*$)", RegexOptions.IgnoreCase).Select(ParseCondition).ToList()
                : new List<Func<JsonElement, bool>>();
            string[] columns = select.Groups[1].Value.Split(',').Select(c => c.Trim()).ToArray();
            return Instances(select.Groups[2].Value)
                .Where(i => conditions.All(c => c(i.GetProperty("properties"))))
                .Select(i => ToObject(i, columns))
                .ToList();
        }

        Match assoc = Associators.Match(wql);
        if (assoc.Success)
        {
            string from = $"{assoc.Groups[1].Value}.{assoc.Groups[2].Value}='{assoc.Groups[3].Value}'";
            var found = new List<ManagementObject>();
            foreach (JsonElement link in Items(Load(), "associations"))
            {
                if (!link.GetProperty("class").GetString()!.Equals(assoc.Groups[4].Value, StringComparison.OrdinalIgnoreCase))
                    continue;
                string[] ends = link.GetProperty("ends").EnumerateArray().Select(e => e.GetString()!).ToArray();
                int at = Array.FindIndex(ends, e => e.Equals(from, StringComparison.OrdinalIgnoreCase));
                if (at < 0) continue;
                foreach (string other in ends.Where((_, i) => i != at))
                {
                    Match path = ObjectPath.Match(other);
                    found.AddRange(Instances(path.Groups[1].Value)
                        .Where(i => Equal(Property(i.GetProperty("properties"), path.Groups[2].Value), path.Groups[3].Value))
                        .Select(i => ToObject(i, new[] { "*" })));
                }
            }
            return found;
        }

        throw new NotSupportedException("WMI stand-in: unsupported query: " + wql);
    }

    /// <summary>What tells one instance from another when the inventory is read again.</summary>
    public static string Identity(ManagementObject o) =>
        $"{o["__CLASS"]}|{o["DeviceID"]}|{o["PNPDeviceID"]}";

    private static Func<JsonElement, bool> ParseCondition(string text)
    {
        // Each condition is a single = or LIKE test, and conditions can be joined only by AND; OR,
        // NOT, <>, ordering comparisons and IS NULL, all valid WQL, throw NotSupportedException
        // here.
        Match m = Condition.Match(text);
        if (!m.Success)
            throw new NotSupportedException("WMI stand-in: unsupported condition: " + text);
        string name = m.Groups[1].Value;
        string value = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
        if (m.Groups[2].Value == "=")
            return props => Equal(Property(props, name), value);
        // Only % and _ act as wildcards; the [ ] sets and ^ that WQL's LIKE also allows are
        // matched literally here.
        var like = new Regex("^" + Regex.Escape(value).Replace("%", ".*").Replace("_", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return props => Property(props, name) is { } actual && like.IsMatch(actual);
    }

    private static bool Equal(string? actual, string expected) =>
        actual is not null && actual.Equals(expected, StringComparison.OrdinalIgnoreCase);

    private static string? Property(JsonElement props, string name) =>
        props.TryGetProperty(name, out JsonElement v) && v.ValueKind != JsonValueKind.Null
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText())
            : null;

    private static IEnumerable<JsonElement> Instances(string wmiClass) =>
        Items(Load(), "instances").Where(i => i.GetProperty("class").GetString()!.Equals(wmiClass, StringComparison.OrdinalIgnoreCase));

    private static ManagementObject ToObject(JsonElement instance, string[] columns)
    {
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["__CLASS"] = instance.GetProperty("class").GetString() };
        foreach (JsonProperty p in instance.GetProperty("properties").EnumerateObject())
        {
            if (columns.Contains("*") || columns.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                values[p.Name] = p.Value.ValueKind switch
                {
                    JsonValueKind.String => p.Value.GetString(),
                    JsonValueKind.Number => p.Value.GetInt64(),
                    JsonValueKind.Null => null,
                    _ => p.Value.GetRawText(),
                };
        }
        var deviceProperties = new Dictionary<string, string>();
        if (instance.TryGetProperty("deviceProperties", out JsonElement dp))
            foreach (JsonProperty p in dp.EnumerateObject())
                deviceProperties[p.Name] = p.Value.GetString()!;
        return new ManagementObject(values, deviceProperties);
    }

    private static IEnumerable<JsonElement> Items(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement items) ? items.EnumerateArray() : Enumerable.Empty<JsonElement>();

    private static JsonElement Load()
    {
        if (!File.Exists(FilePath))
            return JsonDocument.Parse("{}").RootElement;
        using var document = JsonDocument.Parse(File.ReadAllText(FilePath));
        return document.RootElement.Clone();
    }
}
