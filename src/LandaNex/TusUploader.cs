/*
 * Uploads audio files to Supabase Storage over the TUS resumable protocol and records each file's
 * outcome. UploadAllAsync runs at most three files at once through UploadFileAsync: one POST
 * creates the upload and yields its Location, then the file is read in 6 MiB chunks and PATCHed at
 * the server's offset. A failed PATCH gets up to three attempts, re-reading the offset with HEAD
 * so bytes the server already holds are not sent again. Outcomes go into the lock-guarded
 * UploadResults, and successful files can trigger a callback. UploadManifest keeps uploaded files
 * by (session, name, size) for skip checks.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace LandaNex;

/// <summary>
/// Raised for any non-success TUS response; Operation is "create", "head" or "patch".
/// </summary>
internal sealed class TusException : Exception
{
    internal int StatusCode { get; }
    internal string Operation { get; }
    internal TusException(string operation, int statusCode, string body) : base($"TUS {operation} failed ({statusCode}): {body}")
    {
        Operation = operation;
        StatusCode = statusCode;
    }
}

internal sealed class UploadManifest
{
    public int Version { get; init; } = 1;
    public List<ManifestEntry> Files { get; init; } = new();

    /// <summary>(session, name, size) identity set for skip checks.</summary>
    public HashSet<(string Session, string Name, long Size)> ToIdentitySet()
    {
        // Duplicate entries collapse; string parts compare ordinally and case-sensitively.
        var set = new HashSet<(string, string, long)>();
        foreach (var entry in Files)
            set.Add((entry.Session, entry.Name, entry.Size));
        return set;
    }

    /// <summary>
    /// Builds a new manifest from a copied list, so the original's Files stay unchanged; added
    /// entries are not deduplicated.
    /// </summary>
    public UploadManifest With(IEnumerable<ManifestEntry> added) => new()
    {
        Version = Version,
        Files = new List<ManifestEntry>(Files).Concat(added).ToList()
    };
}

internal sealed record ManifestEntry(string Name, string Session, long Size);

internal sealed class UploadResults
{
    public DateTime StartedAt { get; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; private set; }

    /// <summary>
    /// While CompletedAt is unset, the span runs up to the current time.
    /// </summary>
    public TimeSpan Duration => (CompletedAt ?? DateTime.UtcNow) - StartedAt;

    // Every access site locks: upload workers call AddResult concurrently while readers poll.
    // Enumerable snapshots are copied inside the lock.
    private readonly object _lock = new();
    private readonly List<FileUploadResult> _files = new();
    public IReadOnlyList<FileUploadResult> Files { get { lock (_lock) return _files.ToArray(); } }

    /// <summary>
    /// Counts every result, failed ones included.
    /// </summary>
    public long TotalBytes { get { lock (_lock) return _files.Sum(f => f.SizeBytes); } }
    /// <summary>
    /// Only Ok counts: with 10 MB Ok and 5 MB Failed, TotalBytes is 15 MB and UploadedBytes is 10
    /// MB.
    /// </summary>
    public long UploadedBytes { get { lock (_lock) return _files.Where(f => f.Status == UploadStatus.Ok).Sum(f => f.SizeBytes); } }
    /// <summary>
    /// False for an empty run; Skipped and Resumed count as success.
    /// </summary>
    public bool AllSucceeded { get { lock (_lock) return _files.Count > 0 && _files.All(f => f.Status is UploadStatus.Ok or UploadStatus.Skipped or UploadStatus.Resumed); } }

    public void AddResult(FileUploadResult result) { lock (_lock) _files.Add(result); }
    public void Complete() => CompletedAt = DateTime.UtcNow;
}

internal sealed record FileUploadResult(string FileName, long SizeBytes, UploadStatus Status, string? ErrorMessage = null, string SessionFolderName = "");

internal interface IUploadPathBuilder
{
    string BuildObjectKey(string sessionFolder, string filename);
}

/// <summary>Object keys relative to the authenticated bucket-path prefix: flat into session folders.</summary>
internal sealed class DefaultUploadPathBuilder : IUploadPathBuilder
{
    /// <summary>
    /// ("S1", "a.wav") gives "S1/a.wav"; an empty folder gives "a.wav".
    /// </summary>
    public string BuildObjectKey(string sessionFolder, string filename)
        => string.IsNullOrEmpty(sessionFolder) ? filename : $"{sessionFolder}/{filename}";
}

internal sealed class TusUploader
{
    private const string TusVersion = "1.0.0";
    /// <summary>
    /// 6,291,456 bytes, used as the read buffer, the FileStream buffer and the largest PATCH body.
    /// </summary>
    private const int ChunkSize = 6 * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly string _objectPrefix;
    private readonly IUploadPathBuilder _pathBuilder;
    private readonly string _accessToken;

    internal TusUploader(HttpClient http, string bucketPath, string accessToken, IUploadPathBuilder pathBuilder)
    {
        _http = http;
        _accessToken = accessToken;
        _pathBuilder = pathBuilder;
        // The bucket name travels in metadata, so a leading "uploads/" is stripped
        // case-insensitively: "uploads/dev1/" becomes "dev1/".
        const string prefix = "uploads/";
        _objectPrefix = bucketPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? bucketPath[prefix.Length..]
            : bucketPath;
    }

    // Up to 3 files upload concurrently.
    internal async Task UploadAllAsync(IReadOnlyList<AudioFile> files, UploadResults results, Func<FileUploadResult, CancellationToken, Task>? onFileUploaded = null, CancellationToken ct = default)
    {
        using SemaphoreSlim semaphore = new(3, 3);
        // ToList starts every file's task at once; the semaphore limits how many run past
        // WaitAsync.
        var tasks = files.Select(async file =>
        {
            // Sits outside the try, so a cancelled wait never reaches the finally and releases no
            // slot it did not take.
            await semaphore.WaitAsync(ct);
            try
            {
                ct.ThrowIfCancellationRequested();
                string? error = null;
                UploadStatus status;
                try
                {
                    await UploadFileAsync(file, ct);
                    status = UploadStatus.Ok;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    status = UploadStatus.Failed;
                    AppLogger.LogError($"Upload failed for {file.FileName}", ex);
                    error = ErrorMessages.ForFileUpload(ex);
                }
                var result = new FileUploadResult(file.FileName, file.SizeBytes, status, error, file.SessionFolderName);
                // Recorded before the callback runs, so a throwing callback still leaves the
                // result in place.
                results.AddResult(result);
                if (status == UploadStatus.Ok && onFileUploaded != null)
                {
                    await onFileUploaded(result, ct);
                }
            }
            finally
            {
                // Frees the slot even when the upload was cancelled or the callback threw.
                semaphore.Release();
            }
        }).ToList();

        // Waits for every file; an exception from any task surfaces only after all have finished.
        await Task.WhenAll(tasks);
    }

    private async Task UploadFileAsync(AudioFile file, CancellationToken ct)
    {
        // Throwing before any request means no upload is created; UploadAllAsync turns this into a
        // Failed result.
        if (file.SizeBytes == 0)
        {
            AppLogger.LogWarning($"Skipping zero-byte file: {file.FileName} in {file.SessionFolderName}");
            throw new InvalidOperationException($"File '{file.FileName}' is empty (0 bytes) and cannot be uploaded.");
        }

        // Prefix and key join with no separator: "dev1/" plus "S1/a.wav" gives "dev1/S1/a.wav".
        var objectName = _objectPrefix + _pathBuilder.BuildObjectKey(file.SessionFolderName, file.FileName);

        // Create the upload ONCE and keep its location for the whole file. A failed chunk is retried by
        // asking the server for its offset (HEAD) and PATCHing the remaining bytes.
        string location = await CreateUploadAsync(file.SizeBytes, objectName, ct);

        using var stream = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize);
        var buffer = new byte[ChunkSize];
        long readPos = 0;      // next byte to read from disk into buffer
        long serverOffset = 0; // where the server says we are (0 before any successful chunk)

        while (readPos < file.SizeBytes)
        {
            ct.ThrowIfCancellationRequested();
            // A read may return fewer than ChunkSize bytes; that count becomes the chunk's length.
            int n = await stream.ReadAsync(buffer.AsMemory(0, ChunkSize), ct);
            // Zero bytes before the declared size means the file is shorter than SizeBytes.
            if (n == 0) throw new EndOfStreamException($"'{file.FileName}' ended at byte {readPos} of {file.SizeBytes}.");
            long chunkEnd = readPos + n;
            // The buffer holds absolute file bytes [readPos, chunkEnd); the server owns offset serverOffset.
            // Skip (never send) bytes the server already has - that's the resume case after a retry.
            if (chunkEnd > serverOffset)
                serverOffset = await SendChunkWithRetryAsync(location, buffer, readPos, n, serverOffset, ct);
            // Advances by the bytes read whether or not they were sent.
            readPos = chunkEnd;
        }
    }

    /// A failed PATCH is retried against a HEAD-reported offset (the server's authoritative truth), not a guess.
    /// 3 attempts; the fixed wait is skipped when the server reports progress.
    private async Task<long> SendChunkWithRetryAsync(string location, byte[] buffer, long chunkStart, int chunkLen, long serverOffset, CancellationToken ct)
    {
        const int maxRetries = 3;
        long chunkEnd = chunkStart + chunkLen;
        Exception? lastEx = null;

        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                // Example: chunkStart 6,291,456 and serverOffset 7,000,000 give skip 708,544 and
                // send 5,582,912 bytes, ending at 12,582,912.
                int skip = (int)(serverOffset - chunkStart); // ≥0: skip already-uploaded prefix on retry
                var segment = buffer.AsMemory(skip, (int)(chunkEnd - serverOffset));
                return await PatchChunkAsync(location, segment, serverOffset, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                lastEx = ex;
                if (attempt < maxRetries)
                {
                    try
                    {
                        var freshOffset = await GetCurrentOffsetAsync(location, ct);
                        // The server already holds the whole chunk, so its offset is returned
                        // without another PATCH.
                        if (freshOffset >= chunkEnd)
                            return freshOffset;
                        if (freshOffset > serverOffset)
                        {
                            // Progress was made: retry at once from the new offset, skipping the
                            // wait but using up an attempt.
                            serverOffset = freshOffset;
                            continue;
                        }
                    }
                    catch { /* HEAD itself failed: the PATCH was the interesting error - keep it for the message */ }
                    // No progress or a failed HEAD waits before retrying from the same offset; a
                    // cancelled HEAD also ends here, and the delay then throws on ct.
                    await Task.Delay(AppConfig.TusRetryWaitMs, ct);
                }
            }
        }

        // After the third failed attempt, the last PATCH error propagates.
        throw lastEx!;
    }

    /// POST declaring Upload-Length with an empty body; PATCH sends the bytes. Returns the upload's Location.
    private async Task<string> CreateUploadAsync(long fileSize, string objectName, CancellationToken ct)
    {
        // The bucket is always "uploads", which is why the constructor strips that prefix; every
        // file is sent as audio/wav, with cacheControl 3600.
        var metadata = BuildMetadata(("bucketName", "uploads"), ("objectName", objectName), ("contentType", "audio/wav"), ("cacheControl", "3600"));

        using var request = new HttpRequestMessage(HttpMethod.Post, "/storage/v1/upload/resumable");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        request.Headers.Add("Tus-Resumable", TusVersion);
        // Declares the total size up front; the PATCHes must add up to it.
        request.Headers.Add("Upload-Length", fileSize.ToString());
        request.Headers.Add("Upload-Metadata", metadata);
        // Lets a re-upload replace an existing object of the same name.
        request.Headers.Add("x-upsert", "true");
        request.Content = new ByteArrayContent(Array.Empty<byte>());

        using var resp = await _http.SendAsync(request, ct);
        await ThrowIfTusFailedAsync(resp, "create", ct);

        // Used as given for HEAD and PATCH; a relative Location resolves against the HttpClient's
        // base address.
        var location = resp.Headers.Location?.ToString();
        if (location == null) throw new InvalidOperationException("TUS create response missing Location header.");
        return location;
    }

    /// HEAD the upload location: Upload-Offset is where the server currently is.
    private async Task<long> GetCurrentOffsetAsync(string location, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Head, location);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        request.Headers.Add("Tus-Resumable", TusVersion);

        using var resp = await _http.SendAsync(request, ct);
        await ThrowIfTusFailedAsync(resp, "head", ct);
        return ReadUploadOffset(resp.Headers, "TUS HEAD");
    }

    /// PATCH one chunk; returns the server's new Upload-Offset.
    private async Task<long> PatchChunkAsync(string location, Memory<byte> chunk, long offset, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(new HttpMethod("PATCH"), location)
        {
            Content = new ByteArrayContent(chunk.ToArray())
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/offset+octet-stream");
        request.Content.Headers.ContentLength = chunk.Length;
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        request.Headers.Add("Tus-Resumable", TusVersion);
        // The server rejects a PATCH whose offset differs from its own, which is why retries
        // re-read it through HEAD.
        request.Headers.Add("Upload-Offset", offset.ToString());

        using var resp = await _http.SendAsync(request, ct);
        await ThrowIfTusFailedAsync(resp, "patch", ct);
        return ReadUploadOffset(resp.Headers, "TUS PATCH");
    }

    private static async Task ThrowIfTusFailedAsync(HttpResponseMessage resp, string operation, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;
        var body = await resp.Content.ReadAsStringAsync(ct);
        throw new TusException(operation, (int)resp.StatusCode, body);
    }

    private static long ReadUploadOffset(HttpResponseHeaders headers, string context)
    {
        // A missing or non-numeric header throws; inside SendChunkWithRetryAsync that counts as a
        // failed attempt.
        if (!headers.TryGetValues("Upload-Offset", out var values) || !long.TryParse(values.FirstOrDefault(), out var offset))
            throw new InvalidOperationException($"{context} response missing Upload-Offset header.");
        return offset;
    }

    /// Upload-Metadata value: comma-separated "key base64(value)" pairs.
    private static string BuildMetadata(params (string Key, string Value)[] entries)
        => string.Join(",", entries.Select(e => $"{e.Key} {Convert.ToBase64String(Encoding.UTF8.GetBytes(e.Value))}"));
}
