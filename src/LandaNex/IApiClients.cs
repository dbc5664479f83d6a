namespace LandaNex;

/// <summary>The serial operations the pipeline uses; fakeable in tests.</summary>
internal interface ISerialComms : IDisposable
{
    bool IsOpen { get; }

    /// <summary>Opens the already-detected COM port.</summary>
    void Open(string portName);

    Task<DeviceIdentity> QueryIdentityAsync(CancellationToken ct = default);

    /// <summary>Writes the machine's UTC clock to the device; returns the time written.</summary>
    Task<DateTimeOffset> SetRtcAsync(CancellationToken ct = default);

    Task<string> SignAsync(string nonce, CancellationToken ct = default);
    Task<string> GetDeviceIdAsync(CancellationToken ct = default);

    /// <summary>Reads the device's master-email field and returns the raw value.</summary>
    Task<string> GetUserAsync(CancellationToken ct = default);
}

/// <summary>Device authentication and notification edge functions.</summary>
internal interface IEdgeFunctions
{
    Task<string> RequestNonceAsync(string serialNumber, CancellationToken ct = default);
    Task<string> VerifyDeviceAsync(string serialNumber, string nonce, string tag, CancellationToken ct = default);

    /// <summary>Resolves the user for a signed device pass and email.</summary>
    Task<AuthResult> ResolveUserAsync(string devicePass, string email, CancellationToken ct = default);

    /// <summary>"Upload complete" summary notification for the uploaded files.</summary>
    Task NotifyUploadCompleteAsync(string email, IReadOnlyList<UploadNotifyFile> files, CancellationToken ct = default);
}

/// <summary>Backend client: ping, access token, edge functions, TUS uploads and the upload manifest.</summary>
internal interface ISupabaseClient : IDisposable
{
    Task<PingResult> PingAsync(CancellationToken ct = default);

    void SetAccessToken(string accessToken);
    IEdgeFunctions CreateEdgeFunctions();
    /// <summary>
    /// The access token is passed in explicitly rather than taken from SetAccessToken. Objects are
    /// placed under bucketPath through the path builder.
    /// </summary>
    TusUploader CreateTusUploader(string bucketPath, string accessToken, IUploadPathBuilder pathBuilder);

    /// <summary>
    /// The manifest lists what is already stored under bucketPath. Its entries match on session,
    /// file name and size, as UploadManifestTests shows.
    /// </summary>
    Task<UploadManifest> DownloadManifestAsync(string bucketPath, CancellationToken ct = default);
    Task UploadManifestAsync(string bucketPath, UploadManifest manifest, CancellationToken ct = default);
}
