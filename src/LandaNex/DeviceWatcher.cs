using System.Management;

namespace LandaNex;

/// <summary>
/// Watches for the device's PID on the USB bus, then scans for it at fixed intervals
/// until it shows up whole or the scan window runs out.
/// </summary>
internal sealed class DeviceWatcher : IDisposable
{
    private ManagementEventWatcher? _arrival;
    private ManagementEventWatcher? _removal;

    /// <summary>
    /// Locates the device. The bool is <c>final</c> — only the last scan of a session is
    /// allowed to log identification failures.
    /// </summary>
    private readonly Func<bool, DeviceInfo?> _locate;
    private readonly TimeSpan _settle;
    private readonly TimeSpan _interval;
    private readonly TimeSpan _window;

    /// <summary>The armed one-shot: the settle delay after an arrival, then each interval.</summary>
    private System.Threading.Timer? _scanTimer;

    /// <summary>
    /// Invalidates a pending/in-flight scan whenever it is advanced.
    /// </summary>
    private int _armId;

    /// <summary>
    /// When the current attempt's arrival was seen — <c>null</c> while no attempt is pending.
    /// The deadline check measures the window from this moment.
    /// </summary>
    private DateTime? _scanStarted;

    /// <summary>
    /// Advanced by every <see cref="NotifyRemoval"/>. A scan or connection started before a
    /// removal is not reported after it.
    /// </summary>
    private int _generation;

    /// <summary><c>true</c> from a connection being reported until it is lost.</summary>
    private bool _sessionActive;

    private readonly object _lock = new();

    public event EventHandler<DeviceInfo>? DeviceConnected;
    public event EventHandler? DeviceDisconnected;

    public DeviceWatcher() : this(
        locate: final => IxritixDeviceLocator.Locate(final: final),
        settle: TimeSpan.FromSeconds(8),
        interval: TimeSpan.FromSeconds(2),
        window: TimeSpan.FromSeconds(30))
    {
    }

    /// <summary>
    /// Test seam. <paramref name="locate"/> replaces the WMI scan; the timings are
    /// injectable so a test can walk an arrival–scan–lose–re-arrive sequence in
    /// milliseconds instead of minutes.
    /// </summary>
    internal DeviceWatcher(Func<bool, DeviceInfo?> locate,
        TimeSpan settle, TimeSpan interval, TimeSpan window)
    {
        _locate = locate;
        _settle = settle;
        _interval = interval;
        _window = window;
    }

    /// <summary>
    /// The fragment may sit anywhere in PNPDeviceID, so every PnP entity of the box raises an
    /// event, not only its serial port.
    /// </summary>
    private static string DeviceFilter =>
        $"TargetInstance ISA 'Win32_PnPEntity' AND TargetInstance.PNPDeviceID LIKE '%{AppConfig.UsbHardwareIdFragment}%'";

    public void Start()
    {
        _arrival = Watch("__InstanceCreationEvent", OnArrival);
        _removal = Watch("__InstanceDeletionEvent", OnRemoval);
    }

    private static ManagementEventWatcher Watch(string eventClass, EventArrivedEventHandler handler)
    {
        // WITHIN 2 makes WMI poll for changes every 2 seconds, so an event can lag the plug or
        // unplug by up to that long.
        var query = new WqlEventQuery(
            $"SELECT * FROM {eventClass} WITHIN 2 WHERE {DeviceFilter}");
        var watcher = new ManagementEventWatcher(query);
        watcher.EventArrived += handler;
        watcher.Start();
        return watcher;
    }

    private void OnArrival(object? sender, EventArrivedEventArgs e) => NotifyArrival();
    private void OnRemoval(object? sender, EventArrivedEventArgs e) => NotifyRemoval();

    /// <summary>
    /// Arms the first scan one settle delay from now. An arrival landing while a session is
    /// active or an attempt is already underway is ignored.
    /// </summary>
    internal void NotifyArrival()
    {
        lock (_lock)
        {
            // A burst of arrival events for one plug-in collapses into a single attempt, because
            // _scanStarted stays set until that attempt stops.
            if (_sessionActive || _scanStarted is not null)
                return;

            _scanStarted = DateTime.UtcNow;
            ArmLocked(_settle);
        }
        AppLogger.LogInfo(
            $"Ixritix USB arrival: first look in {_settle.TotalSeconds:0.#} s, " +
            $"then every {_interval.TotalSeconds:0.#} s until {_window.TotalSeconds:0.#} s after the arrival.");
    }

    /// <summary>
    /// Ends the session at once and cancels any pending scan.
    /// </summary>
    internal void NotifyRemoval()
    {
        bool wasActive;
        lock (_lock)
        {
            wasActive = _sessionActive;
            _sessionActive = false;
            // Bumping the generation makes any scan or TryDetectExisting still in progress drop
            // its result.
            _generation++;
            StopScanLocked();
        }
        // Raised outside the lock, and only when a connection had been reported; a removal with no
        // session stays silent.
        if (wasActive) DeviceDisconnected?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Caller holds <see cref="_lock"/>.</summary>
    private void ArmLocked(TimeSpan delay)
    {
        // Disposing the old timer does not stop a callback already queued; the id bump below
        // strands it.
        _scanTimer?.Dispose();
        int id = ++_armId;
        // One-shot: the next scan is armed only after this one finishes, so scans never overlap.
        _scanTimer = new System.Threading.Timer(_ => OnScanDue(id), null, delay, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Caller holds <see cref="_lock"/>.</summary>
    private void StopScanLocked()
    {
        _scanStarted = null;
        _armId++;   // strands a timer already in flight
        _scanTimer?.Dispose();
        _scanTimer = null;
    }

    private void OnScanDue(int armId)
    {
        int generation;
        bool final;
        DateTime started;

        lock (_lock)
        {
            if (armId != _armId || _scanStarted is not { } s)
                return;   // superseded or stopped

            started = s;
            generation = _generation;
            // One more interval after this one would take us past the window, so this is
            // the last scan the attempt gets; only it logs identification failures.
            final = DateTime.UtcNow + _interval - started > _window;
        }

        // The scan never holds the lock — a connect/disconnect thread needs it to cancel.
        var info = _locate(final);
        bool found = info is { DrivePath.Length: > 0 };

        // Decided under the lock: stand down, or try again.
        lock (_lock)
        {
            // Either a removal happened during the scan or the attempt was stopped or re-armed
            // meanwhile, so the result is dropped.
            if (generation != _generation || armId != _armId)
                return;

            // TryDetectExisting reported the device while this scan ran, so the attempt ends
            // without reporting it twice.
            if (_sessionActive)
            {
                StopScanLocked();
                return;
            }

            // A port without a drive counts as not found here. With the defaults, a scan at 28 s
            // is not final (28 + 2 = 30, not more than 30); the one near 30 s is.
            if (!found && !final)
            {
                ArmLocked(_interval);
                return;
            }
            // Clearing _scanStarted lets the next arrival start a fresh attempt.
            StopScanLocked();
        }

        double seconds = (DateTime.UtcNow - started).TotalSeconds;
        // On the final scan a port whose drive was not identified is still reported, with an empty
        // DrivePath.
        if (info is { } located)
        {
            AppLogger.LogInfo(
                $"Ixritix located {seconds:0.0} s after its USB arrival: {located.ComPort}, " +
                $"drive {(found ? located.DrivePath : "not identified")}.");
            // The generation is checked again inside, because a removal may land after the lock
            // above was released.
            TryRaiseConnected(located, generation);
        }
        else
        {
            AppLogger.LogWarning(
                $"Ixritix USB device arrived, but no serial port appeared within {seconds:0} s. " +
                "Nothing was started; unplugging and replugging the box tries again.");
        }
    }

    /// <returns><c>false</c> while a session is already going or the device is gone.</returns>
    private bool TryRaiseConnected(DeviceInfo info, int generation)
    {
        lock (_lock)
        {
            // Keeps it to one DeviceConnected per session, whether the timer or TryDetectExisting
            // gets there first.
            if (_sessionActive || generation != _generation)
                return false;

            _sessionActive = true;
        }
        DeviceConnected?.Invoke(this, info);
        return true;
    }

    /// <summary>
    /// Full immediate check, for the initial scan and manual refreshes. Does not arm
    /// the scan window.
    /// </summary>
    public bool TryDetectExisting()
    {
        int generation;
        // Taken before the locate, so a removal during it discards the result.
        lock (_lock) generation = _generation;

        // Always final, so every identification failure is logged.
        var info = _locate(true);
        return info is { } detected && TryRaiseConnected(detected, generation);
    }

    public void Dispose()
    {
        _arrival?.Dispose();
        _removal?.Dispose();
        // Any timer callback already queued finds its arm id stale and returns.
        lock (_lock) StopScanLocked();
    }
}
