namespace LandaNex;

using System.IO.Ports;
using System.Text.RegularExpressions;

/// <summary>Hardware identity reported by the device.</summary>
internal readonly record struct DeviceIdentity(string SerialNumber, string FirmwareRev, string DeviceUuid = "");

/// <summary>
/// Per-connection serial client. One instance wraps one open port.
/// </summary>
internal sealed class SerialComms : ISerialComms
{
    private SerialPort? _port;

    public bool IsOpen => _port?.IsOpen ?? false;

    public void Open(string portName)
    {
        // NewLine makes every WriteLine end a command with CR LF.
        _port = new SerialPort(portName, 115200)
        {
            ReadTimeout  = 5000,
            WriteTimeout = 2000,
            NewLine      = "\r\n",
        };
        _port.Open();
    }

    public async Task<DeviceIdentity> QueryIdentityAsync(CancellationToken ct = default)
    {
        EnsureOpen();
        _port!.WriteLine("?");
        return SerialResponseParser.ParseIdentity(await ReadResponseAsync(ct));
    }

    public async Task<DateTimeOffset> SetRtcAsync(CancellationToken ct = default)
    {
        EnsureOpen();
        // Captured once, so the returned time is exactly the one sent.
        DateTimeOffset now = DateTimeOffset.Now;
        // Sends local wall time as seconds: at UTC+02:00 the value is the Unix time plus 7200, and
        // at UTC-05:00 it is minus 18000.
        _port!.WriteLine($"SET RTC {RtcSecondsFor(now)}");
        string raw = await ReadResponseAsync(ct);
        SerialResponseParser.ParseRtcResponse(LastNonEmptyLine(raw), raw);
        return now;
    }

    /// <summary>
    /// <see cref="DateTimeOffset.ToUnixTimeSeconds"/> is already epoch-UTC, so the bare value is
    /// correct only in a UTC zone. The device stores <c>epoch + tz_offset_seconds</c> as local
    /// time, so adding the zone offset is what makes its clock read the real time in an ordinary
    /// timezone. Negative offsets reduce the value.
    /// </summary>
    internal static long RtcSecondsFor(DateTimeOffset now) =>
        now.ToUnixTimeSeconds() + (long)now.Offset.TotalSeconds;

    public async Task<string> SignAsync(string nonce, CancellationToken ct = default)
    {
        EnsureOpen();
        _port!.WriteLine("SIGN " + nonce);
        return SerialResponseParser.ParseSignResponse(LastNonEmptyLine(await ReadResponseAsync(ct)));
    }

    public async Task<string> GetDeviceIdAsync(CancellationToken ct = default)
    {
        EnsureOpen();
        _port!.WriteLine("GET ID");
        return SerialResponseParser.ParseGetIdResponse(LastNonEmptyLine(await ReadResponseAsync(ct)));
    }

    public async Task<string?> GetUserAsync(CancellationToken ct = default)
    {
        EnsureOpen();
        _port!.WriteLine("GET USER");
        return SerialResponseParser.ParseGetUserResponse(LastNonEmptyLine(await ReadResponseAsync(ct)));
    }

    private void EnsureOpen()
    {
        if (_port is null || !_port.IsOpen)
            throw new InvalidOperationException("Serial port is not open.");
    }

    /// <summary>
    /// Give the device 500 ms to respond, then drain whatever arrived. Stays within the
    /// firmware's 1000 ms command_wait timeout.
    /// </summary>
    private async Task<string> ReadResponseAsync(CancellationToken ct)
    {
        // Replies are not framed. Whatever the port buffered after 500 ms is taken as the reply,
        // and bytes arriving later stay buffered for the next read.
        await Task.Delay(500, ct);
        // The token only stops the read from starting. Once running, ReadExisting returns what is
        // buffered without waiting.
        string raw = await Task.Run(() => _port!.ReadExisting(), ct);
        ct.ThrowIfCancellationRequested();
        return raw;
    }

    /// <summary>
    /// Parsers see only the last non-empty trimmed line, so earlier lines are ignored. An empty
    /// reply yields "", which every parser rejects.
    /// </summary>
    private static string LastNonEmptyLine(string raw) =>
        raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? string.Empty;

    public void Dispose()
    {
        // Cleared before disposal, so IsOpen reads false and every later command throws from
        // EnsureOpen.
        SerialPort? port = _port;
        _port = null;
        try { port?.Dispose(); } catch { /* best effort */ }
    }
}

/// <summary>Stateless parsing of device response text, kept separate from I/O for direct testing.</summary>
internal static class SerialResponseParser
{
    /// <summary>Parses a "?" response into the hardware identity fields.</summary>
    internal static DeviceIdentity ParseIdentity(string raw)
    {
        // The firmware revision is optional and falls back to "unknown". A missing hex serial
        // number rejects the reply. DeviceUuid keeps its empty default.
        Match firmwareRev = Regex.Match(raw, @"Firmware Rev:\s*(.+)");
        Match serial      = Regex.Match(raw, @"Serial #:\s*([0-9a-fA-F]+)");
        if (!serial.Success)
            throw new InvalidDataException("Serial number not found in device response:\n" + raw);
        return new DeviceIdentity(serial.Groups[1].Value.Trim(),
                          firmwareRev.Success ? firmwareRev.Groups[1].Value.Trim() : "unknown");
    }

    internal static string ParseSignResponse(string line)
    {
        const string Prefix = "OK: ";
        if (!line.StartsWith(Prefix, StringComparison.Ordinal))
            throw new InvalidDataException($"SIGN unexpected response: '{line}'");
        return line[Prefix.Length..];
    }

    internal static string ParseGetIdResponse(string line)
    {
        // Exactly eight hex digits, returned as sent with case unchanged.
        if (!Regex.IsMatch(line, @"^[0-9A-Fa-f]{8}$"))
            throw new InvalidDataException($"GET ID unexpected response: '{line}'");
        return line;
    }

    internal static string? ParseGetUserResponse(string line)
    {
        // "NONE" means no user is set. Any other reply must contain '@'.
        if (line == "NONE") return null;
        if (line.Length == 0 || !line.Contains('@'))
            throw new InvalidDataException($"GET USER unexpected response: '{line}'");
        return line;
    }

    internal static void ParseRtcResponse(string lastLine, string raw)
    {
        // The message quotes the whole reply, not just the last line.
        if (lastLine != "OK") throw new InvalidOperationException($"SET RTC unexpected response: '{raw.Trim()}'");
    }
}
