/*
 * Wraps the Supabase HTTP API: a health ping, reading and writing a storage manifest, and
 * edge-function calls. Every request except TUS uploads goes through SendAsync, which sets the
 * Bearer header to the anon key or, once SetAccessToken has run, to the user's token.
 * EdgeFunctions forwards each call to InvokeAsync and sends device verification and user
 * resolution with the anon key. CreateTusUploader hands the same HttpClient to a TusUploader that
 * sets its own headers, so disposing this client leaves such uploaders unable to send.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace LandaNex;

/// <summary>Releases a removable volume after the upload.</summary>
internal interface IVolumeReleaser
{
    Task<VolumeRelease> ReleaseAsync(string drivePath, CancellationToken ct = default);
}

/// <summary>Keeps the machine awake while held.</summary>
internal interface IKeepAwake
{
    /// <summary>Holds the machine awake until the returned object is disposed.</summary>
    IDisposable Hold();
}

/// <summary>
/// The Supabase backend over one <see cref="HttpClient"/> whose base address is the project URL;
/// every request carries the anon key, and the user's access token once it is set, except the
/// calls made before a run has resolved its user.
/// </summary>
internal sealed class SupabaseClient : ISupabaseClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, shared by manifest and
    /// edge-function bodies.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _anonKey;
    /// <summary>
    /// Null until SetAccessToken runs, and SendAsync then falls back to the anon key; volatile so
    /// each request reads the latest token written by another thread.
    /// </summary>
    private volatile string? _accessToken;

    public SupabaseClient(string url, string anonKey)
    {
        _anonKey = anonKey;
        _http = new HttpClient { BaseAddress = new Uri(url) };
        // A default header, so it also rides on TUS requests sent through this same client.
        _http.DefaultRequestHeaders.Add("apikey", anonKey);
    }

    public async Task<PingResult> PingAsync(CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage resp = await SendAsync(new HttpRequestMessage(HttpMethod.Get, "/auth/v1/health"), ct);
            // The body is read only for a failed status, to carry the server's explanation.
            return new PingResult(resp.IsSuccessStatusCode, (int)resp.StatusCode,
                resp.IsSuccessStatusCode ? null : await resp.Content.ReadAsStringAsync(ct));
        }
        catch (HttpRequestException ex)
        {
            // Status 0 marks that no HTTP response arrived at all.
            return new PingResult(false, 0, ex.Message);
        }
    }

    /// <summary>
    /// Later requests use this token, except InvokeAsync calls made with anon: true.
    /// </summary>
    public void SetAccessToken(string accessToken) => _accessToken = accessToken;

    public IEdgeFunctions CreateEdgeFunctions() => new EdgeFunctions(this);

    /// <summary>
    /// The uploader sends on the raw HttpClient with its own token, bypassing SendAsync.
    /// </summary>
    public TusUploader CreateTusUploader(string bucketPath, string accessToken, IUploadPathBuilder pathBuilder) =>
        new(_http, bucketPath, accessToken, pathBuilder);

    /// <returns>The device's manifest, or <c>null</c> when it has none yet.</returns>
    public async Task<UploadManifest> DownloadManifestAsync(string bucketPath, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await SendAsync(
            new HttpRequestMessage(HttpMethod.Get, ManifestPath(bucketPath)), ct);
        // 404 means the device has no manifest yet; null is returned despite the non-nullable
        // type, so callers must check it.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null!;
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<UploadManifest>(Json, ct))!;
    }

    public async Task UploadManifestAsync(string bucketPath, UploadManifest manifest, CancellationToken ct = default)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, ManifestPath(bucketPath))
        {
            Content = JsonContent.Create(manifest, options: Json),
        };
        // Lets the POST overwrite an existing manifest object instead of failing.
        request.Headers.Add("x-upsert", "true");
        using HttpResponseMessage resp = await SendAsync(request, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>POSTs a JSON body to an edge function and reads its JSON answer; <paramref name="anon"/> sends the anon key instead of the access token.</summary>
    internal async Task<T> InvokeAsync<T>(string context, string function, object body, CancellationToken ct, bool anon = false)
    {
        using HttpResponseMessage resp = await SendAsync(new HttpRequestMessage(HttpMethod.Post, "/functions/v1/" + function)
        {
            Content = JsonContent.Create(body, options: Json),
        }, ct, anon);
        // Throws EdgeFunctionException with the context, status and body, so deserialization only
        // runs on success.
        await ThrowIfFailedAsync(resp, context, ct);
        return (await resp.Content.ReadFromJsonAsync<T>(Json, ct))!;
    }

    /// <summary>
    /// Trailing slashes are trimmed so "uploads/dev1/" gives
    /// "/storage/v1/object/uploads/dev1/manifest.json" with no double slash.
    /// </summary>
    private static string ManifestPath(string bucketPath) => $"/storage/v1/object/{bucketPath.TrimEnd('/')}/manifest.json";

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct, bool anon = false)
    {
        // Disposes the request after sending; the returned response is the caller's to dispose.
        using (request)
        {
            // anon forces the anon key; otherwise the access token, or the anon key while none is
            // set.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", anon ? _anonKey : _accessToken ?? _anonKey);
            return await _http.SendAsync(request, ct);
        }
    }

    private static async Task ThrowIfFailedAsync(HttpResponseMessage resp, string context, CancellationToken ct)
    {
        if (!resp.IsSuccessStatusCode)
            throw new EdgeFunctionException(context, (int)resp.StatusCode, await resp.Content.ReadAsStringAsync(ct));
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>The edge functions, called through the Supabase client.</summary>
internal sealed class EdgeFunctions : IEdgeFunctions
{
    private readonly SupabaseClient _client;

    public EdgeFunctions(SupabaseClient client) => _client = client;

    /// <summary>
    /// Phase 1 returns the nonce; phase 2 sends the same serial number with that nonce and a tag to
    /// obtain the device pass.
    /// </summary>
    public async Task<string> RequestNonceAsync(string serialNumber, CancellationToken ct = default) =>
        (await _client.InvokeAsync<NonceReply>("verify-device phase 1", "verify-device",
            new { phase = 1, serialNumber }, ct, anon: true)).Nonce;

    public async Task<string> VerifyDeviceAsync(string serialNumber, string nonce, string tag, CancellationToken ct = default) =>
        (await _client.InvokeAsync<DevicePassReply>("verify-device phase 2", "verify-device",
            new { phase = 2, serialNumber, nonce, tag }, ct, anon: true)).DevicePass;

    public Task<AuthResult> ResolveUserAsync(string devicePass, string email, CancellationToken ct = default) =>
        _client.InvokeAsync<AuthResult>("resolve-user", "resolve-user", new { devicePass, email }, ct, anon: true);

    /// <summary>
    /// The reply is parsed and discarded, so only a failed status matters; this call sends the
    /// access token once it is set.
    /// </summary>
    public Task NotifyUploadCompleteAsync(string email, IReadOnlyList<UploadNotifyFile> files, CancellationToken ct = default) =>
        _client.InvokeAsync<JsonElement>("notify-upload-complete", "notify-upload-complete", new { email, files }, ct);

    private sealed record NonceReply(string Nonce);
    private sealed record DevicePassReply(string DevicePass);
}
