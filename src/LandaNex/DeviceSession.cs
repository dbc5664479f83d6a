namespace LandaNex;

/// <summary>
/// Owns one pipeline run at a time and fixes the ordering between connect, disconnect, cancel and
/// shutdown. Closes three seams that were free-threaded across the background runs, the
/// hotplug timer and the UI thread: the bookkeeping behind <see cref="OnConnected"/>,
/// the cancellation token captured at dispatch, and the serial port teardown.
/// Everything mutated on a device event is taken under <see cref="_deviceLock"/>; the pipelines
/// themselves run outside it, since a run takes seconds and an unplug must still be able to
/// fire while one is in flight.
/// </summary>
internal sealed class DeviceSession
{
    private readonly Func<ISerialComms> _openSerial;
    private readonly ISupabaseClient _supabase;
    private readonly IVolumeReleaser _volume;
    private readonly IKeepAwake _keepAwake;
    private readonly IToastService _toast;
    private readonly IUploadPathBuilder _pathBuilder;
    private readonly bool _sendEmail;
    private readonly TrayIndicator _indicator = new();

    /// <summary>
    /// Raised with the tray glyph whenever the state or the run outcome changes. Invoked off the
    /// UI thread, like the state.
    /// </summary>
    public event Action<TrayLook>? LookChanged;

    // Guards every read and write of the mutable device bookkeeping below. Never held across an
    // await or handed to Task.Run, so a pipeline run cannot wait on it.
    private readonly object _deviceLock = new();
    private ISerialComms? _serial;
    private CancellationTokenSource? _connectCts;
    private VolumeRelease? _heldDrive;
    /// <summary>
    /// Starts true so a disconnect before any connect neither marks the tray interrupted nor shows
    /// the disconnect toast.
    /// </summary>
    private bool _runFinished = true;

    public AppState State { get; } = new();

    /// <summary>
    /// Whether a pipeline run is still in flight. Internal and not a property of the
    /// interface; tests await this instead of sleeping against wall-clock timing.
    /// </summary>
    internal Task CurrentRun { get; private set; } = Task.CompletedTask;

    public DeviceSession(
        Func<ISerialComms> openSerial,
        ISupabaseClient supabase,
        IVolumeReleaser volume,
        IKeepAwake keepAwake,
        IToastService toast,
        IUploadPathBuilder pathBuilder,
        bool sendEmail = true)
    {
        _openSerial = openSerial;
        _supabase = supabase;
        _volume = volume;
        _keepAwake = keepAwake;
        _toast = toast;
        _pathBuilder = pathBuilder;
        _sendEmail = sendEmail;

        // The runs report failure through the state mid-way and return without an exception, so the
        // exception path below cannot be the only route to it; changing the state here covers both.
        State.StateChanged += (_, state) => LookChanged?.Invoke(_indicator.Update(state));
    }

    /// <summary>
    /// Each connect supersedes the previous run. Its token is cancelled, its held drive is
    /// released, and the run is marked unfinished, so from now on a disconnect counts as an
    /// interruption.
    /// </summary>
    public void OnConnected(DeviceInfo info)
    {
        CancellationToken ct;
        VolumeRelease? previous;
        lock (_deviceLock)
        {
            // Supersede any run still in flight for a device this session no longer tracks.
            _connectCts?.Cancel();
            // The superseded run keeps its own copy of the token, which already reads as
            // cancelled.
            _connectCts?.Dispose();
            _connectCts = new CancellationTokenSource();
            ct = _connectCts.Token;

            previous = _heldDrive;
            _heldDrive = null;
            _runFinished = false;
        }
        // Released after the lock is dropped, so closing the handle does not hold up a device
        // event waiting on the lock.
        previous?.Dispose();
        // A reconnected device starts clean; the outcome persists for the session only while
        // nothing has happened to push it off.
        _indicator.ForgetOutcome();

        // Run in background so the UI thread is not blocked during HTTP and volume release.
        CurrentRun = Task.Run(() => ConnectAsync(info, ct));
    }

    private async Task ConnectAsync(DeviceInfo info, CancellationToken ct)
    {
        // The keep-awake hold spans the whole run, including the fallback release on the error
        // path.
        using var hold = _keepAwake.Hold();
        try
        {
            var serial = _openSerial();
            ISerialComms? replaced;
            lock (_deviceLock)
            {
                // A run superseded before it got here leaves the live run's port alone.
                if (ct.IsCancellationRequested)
                {
                    replaced = serial;
                }
                else
                {
                    replaced = _serial;
                    _serial = serial;
                }
            }
            // Disposed outside the lock. For a live run this is the port left by the previous run.
            replaced?.Dispose();

            // Throws only after the disposal above, so a superseded run never opens a port it has
            // already disposed.
            ct.ThrowIfCancellationRequested();
            serial.Open(info.ComPort);

            PipelineContext ctx = BuildContext(info, serial, ct);
            await UploadPipeline.RunConnectAsync(ctx);
            _toast.Show(new ToastMessage(UiStrings.DeviceConnectedToast, ToastLevel.Info));
            HoldUntilUnplug(await UploadPipeline.RunAutomaticUploadAsync(ctx), ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            AppLogger.LogInfo($"ConnectAsync cancelled for {info.ComPort}");
        }
        catch (Exception ex)
        {
            // When the device is pulled mid-run the win32 dismount finds no disk and throws.
            // That is not a failure; the outcome stays "in progress" rather than firing an error
            // toast the user did not cause.
            if (ct.IsCancellationRequested)
            {
                AppLogger.LogInfo($"ConnectAsync aborted by device disconnect on {info.ComPort}: {ex.GetType().Name} {ex.Message}");
                return;
            }

            AppLogger.LogError("ConnectAsync failed on " + info.ComPort, ex);
            // Released without a token, so the drive is let go even if a disconnect lands
            // mid-release. TryFinishRun then decides whether it is kept.
            VolumeRelease fallback = await UploadPipeline.ReleaseDriveAsync(_volume, info.DrivePath, CancellationToken.None);
            // Recorded under the lock, so only one of this failure verdict and a disconnect's
            // interruption reaches the tray.
            if (!TryFinishRun(() => State.SetFailed(), ct))
            {
                fallback.Dispose();   // a disconnect already landed; there is nothing left to hold
                return;
            }
            _toast.Show(new ToastMessage(ErrorMessages.ForPipeline(ex), ToastLevel.Error, 8000, true));
            HoldUntilUnplug(fallback, ct);
        }
    }

    /// <summary>
    /// Accounts for a run that ended on its own, under the lock so a disconnect cannot
    /// interleave. Returns <c>false</c> when the run was cancelled while it ended, in which
    /// case neither the verdict nor the flag is written and the caller must release its own
    /// drive.
    /// </summary>
    private bool TryFinishRun(Action? setState, CancellationToken ct)
    {
        lock (_deviceLock)
        {
            if (ct.IsCancellationRequested)
                return false;
            setState?.Invoke();
            _runFinished = true;
            return true;
        }
    }

    /// <summary>
    /// Keeps the dismounted volume open until the device is unplugged, so that reading its FAT
    /// cannot race device firmware recycling block buffers. Date rewrites mutate the FAT in
    /// place, and RAM pressure during that window would throw read errors Windows caches as
    /// corruption, hiding the device. Unplugging ends the session and lets Windows remount.
    /// </summary>
    /// <remarks>
    /// The flag flips before the cancellation branch, which releases the hold and returns.
    /// </remarks>
    private void HoldUntilUnplug(VolumeRelease release, CancellationToken ct)
    {
        lock (_deviceLock)
        {
            _runFinished = true;
            if (!ct.IsCancellationRequested)
            {
                // The device may already have been unplugged during our work; drop any handle it
                // left behind rather than leaving the volume locked shut.
                _heldDrive?.Dispose();
                _heldDrive = release;
                return;
            }
        }
        release.Dispose();
    }

    /// <summary>
    /// Cancels the run but keeps the token source, which the next OnConnected or Shutdown disposes.
    /// The running flag is read and cleared under the lock, so only one of a run's own finish and
    /// this disconnect reports the outcome.
    /// </summary>
    public void OnDisconnected()
    {
        ISerialComms? serial;
        VolumeRelease? drive;
        bool wasRunning;
        lock (_deviceLock)
        {
            _connectCts?.Cancel();
            serial = _serial;
            _serial = null;
            drive = _heldDrive;
            _heldDrive = null;
            wasRunning = !_runFinished;
            _runFinished = true;
        }
        serial?.Dispose();
        drive?.Dispose();
        // Reset raises StateChanged, which pushes a fresh glyph. The interrupted glyph is raised
        // after it so the reset cannot overwrite it.
        State.Reset();
        if (wasRunning)
            LookChanged?.Invoke(_indicator.MarkInterrupted());

        // Shows only when the device left mid-run. An unplug that ends the held-drive wait after a
        // finished run stays silent.
        if (wasRunning)
            _toast.Show(new ToastMessage(
                UiStrings.DeviceDisconnectedToast,
                ToastLevel.Error, 8000, true));
    }

    /// <summary>
    /// Tears down handles only; the state is not reset and no glyph is raised.
    /// </summary>
    public void Shutdown()
    {
        ISerialComms? serial;
        VolumeRelease? drive;
        lock (_deviceLock)
        {
            _connectCts?.Cancel();
            _connectCts?.Dispose();
            _connectCts = null;
            serial = _serial;
            _serial = null;
            drive = _heldDrive;
            _heldDrive = null;
        }
        drive?.Dispose();
        serial?.Dispose();
    }

    /// <summary>
    /// The finish callback is bound to this run's token, so a pipeline ending after it was
    /// superseded cannot write its verdict.
    /// </summary>
    private PipelineContext BuildContext(DeviceInfo info, ISerialComms serial, CancellationToken ct) =>
        new(info, serial, _supabase, State, _toast, _pathBuilder, _volume, ct,
            setState => TryFinishRun(setState, ct),
            _sendEmail);
}
