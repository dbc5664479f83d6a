namespace LandaNex;

/// <summary>
/// The session's state and what the run learnt about the device. Written from the pipeline
/// thread and read from the UI thread, so every access takes the lock; <see cref="StateChanged"/>
/// is raised outside it, on the writing thread, for every state set.
/// </summary>
internal sealed class AppState
{
    private readonly object _lock = new();
    private SessionState _state = SessionState.Idle;
    private DeviceIdentity? _identity;
    private StorageSummary? _storage;
    private string? _deviceEmail;
    private string? _accessToken;
    private string? _bucketPath;
    private UploadResults? _upload;

    public event EventHandler<SessionState>? StateChanged;

    public SessionState State { get { lock (_lock) return _state; } }
    public DeviceIdentity? Identity { get { lock (_lock) return _identity; } }
    public StorageSummary? Storage { get { lock (_lock) return _storage; } }
    public string? DeviceEmail { get { lock (_lock) return _deviceEmail; } }
    public string? AccessToken { get { lock (_lock) return _accessToken; } }
    public string? BucketPath { get { lock (_lock) return _bucketPath; } }
    public UploadResults? Upload { get { lock (_lock) return _upload; } }

    public void SetDeviceDetected(DeviceInfo device, DeviceIdentity identity, StorageSummary? storage, string? email) =>
        Set(SessionState.DeviceDetected, () =>
        {
            _identity = identity;
            _storage = storage;
            _deviceEmail = email;
        });

    public void SetAuthenticating() => Set(SessionState.Authenticating);

    public void SetAuthenticated(string accessToken, string bucketPath, string email)
    {
        lock (_lock)
        {
            _accessToken = accessToken;
            _bucketPath = bucketPath;
            _deviceEmail = email;
        }
    }

    public void SetUploading() => Set(SessionState.Uploading);

    public void SetUploadResults(UploadResults results) => RefreshUpload(results);

    public void RefreshUpload(UploadResults results)
    {
        lock (_lock) _upload = results;
    }

    public void SetComplete() => Set(SessionState.Complete);

    /// <summary>A run that had nothing to send ends Complete.</summary>
    public void SetNothingToUpload() => Set(SessionState.Complete);

    public void SetUnlinked() => Set(SessionState.Unlinked);

    public void SetFailed() => Set(SessionState.Failed);

    /// <summary>Back to Idle with every piece of run data cleared.</summary>
    public void Reset() => Set(SessionState.Idle, () =>
    {
        _identity = null;
        _storage = null;
        _deviceEmail = null;
        _accessToken = null;
        _bucketPath = null;
        _upload = null;
    });

    private void Set(SessionState state, Action? update = null)
    {
        lock (_lock)
        {
            update?.Invoke();
            _state = state;
        }
        StateChanged?.Invoke(this, state);
    }
}
